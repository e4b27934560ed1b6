using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CydeDor.Tests;

/// <summary>
/// A program that the solution built, started as a user starts it, with its standard output and
/// error collected line by line.
/// </summary>
sealed class Started : IDisposable
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    readonly Process process;
    readonly List<string> lines = [];

    /// <param name="project">The project's folder: src, stubs/Phone or stubs/SignalServer.</param>
    public Started(string project, params string[] args)
    {
        // The tests run from tests/bin/<configuration>/net10.0, and so do the programs.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var name = project == "src" ? "CydeDor" : Path.GetFileName(project);
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(Root, project, "bin", configuration, "net10.0", name + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        process = new Process { StartInfo = start };
        process.OutputDataReceived += Collect;
        process.ErrorDataReceived += Collect;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output
    {
        get { lock (lines) return string.Join('\n', lines); }
    }

    /// <summary>
    /// Waits for a line that matches the pattern and gives its first group, else the match.
    /// </summary>
    public async Task<string> Line(string pattern)
    {
        for (var waited = 0; waited < 300; waited++)
        {
            lock (lines)
                foreach (var line in lines)
                    if (Regex.Match(line, pattern) is { Success: true } match)
                        return match.Groups[match.Groups.Count > 1 ? 1 : 0].Value;
            await Task.Delay(100);
        }
        throw new TimeoutException($"No line matched {pattern}:\n{Output}");
    }

    public async Task<int> Exit()
    {
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
        // This one also waits until the redirected output is read to its end.
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Send(string line) => process.StandardInput.WriteLine(line);

    /// <summary>
    /// Sends SIGINT, as Ctrl+C in a terminal does.
    /// </summary>
    public void Interrupt() => Process.Start("kill", ["-INT", process.Id.ToString()]).WaitForExit();

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }

    void Collect(object sender, DataReceivedEventArgs e)
    {
        if (e.Data is not null) lock (lines) lines.Add(e.Data);
    }

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "CydeDor.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);
}
