/*
 * Parses command-line options, then either shares over the internet through CloudPairing.Share or
 * serves a listening page over plain HTTP on a private LAN address. In LAN mode it picks an
 * eligible adapter address and generates a random secret path. It then hosts the page, an icon, an
 * offer endpoint and a stop endpoint on Kestrel, handing offers to a OneListener. ShowLink prints
 * the link for a person or, in desktop-child mode, as LINK and QR lines, and in that mode a line
 * on standard input ends the session. Exit codes 1, 3 and 4 separate the kinds of failure.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using CydeDor.Wifi;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// Desktop-child mode also changes input handling: in internet mode the first standard-input line
// is the token, and in both modes a later line, or end of input, stops sharing.
var desktopChild = args.Contains("--desktop-child");
// Desktop-child mode writes LINK and QR lines for the parent process; keep Console's
// output encoding at UTF-8 regardless of host locale.
if (desktopChild)
    Console.OutputEncoding = System.Text.Encoding.UTF8;

// Interfaces that could plausibly carry a phone connection: Ethernet and
// Wi-Fi adapters that are up, Wi-Fi first, with private IPv4 addresses.
(string Name, IPAddress Address)[] eligible =
[
    .. NetworkInterface.GetAllNetworkInterfaces()
        .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
            && (adapter.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                or NetworkInterfaceType.Wireless80211))
        .OrderByDescending(adapter =>
            adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
        .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses,
            (adapter, address) => (adapter.Name, address.Address))
        .Where(entry => IsLan(entry.Address))
];

// --help is checked before every other option, so it prints usage and returns before any mode
// starts.
if (args.Contains("--help"))
{
    Console.WriteLine("CydeDor: [--ip <LAN IPv4 address>] [--port <port>] [--test-tone]");
    Console.WriteLine("Internet mode: --internet [--signal <HTTPS URL>] [--receiver <HTTPS URL>]");
    return;
}

var testTone = args.Contains("--test-tone");

if (args.Contains("--receive-phone"))
{
    Console.Error.WriteLine("Phone microphone mode has been removed. Wi-Fi shares PC audio to a phone.");
    Environment.ExitCode = 1;
    return;
}

// Internet mode returns on every path, so none of the LAN setup below runs. Ctrl+C cancels stop
// instead of ending the process, and the handler is removed in finally.
if (args.Contains("--internet"))
{
    using var stop = new CancellationTokenSource();
    ConsoleCancelEventHandler cancel = (_, e) => { e.Cancel = true; stop.Cancel(); };
    Console.CancelKeyPress += cancel;
    try
    {
        // The signal address comes from --signal, then the environment variable, then the built-in
        // default. The receiver defaults to the absolute path /listen resolved against the signal
        // address, which replaces any path the signal address has.
        var signal = CloudPairing.WebAddress(OptionValue("--signal")
            ?? Environment.GetEnvironmentVariable("CYDEDOR_SIGNAL_URL")
            ?? "https://api.cydedor.com", true);
        var receiver = CloudPairing.WebAddress(OptionValue("--receiver")
            ?? Environment.GetEnvironmentVariable("CYDEDOR_RECEIVER_URL")
            ?? new Uri(signal, "/listen").AbsoluteUri, false);
        string? token = null;
        if (desktopChild)
        {
            // End of input exits quietly. A token that is not 32 lowercase hex digits, a dot and
            // 64 lowercase hex digits is treated as a missing sign-in, giving exit code 3.
            token = await Console.In.ReadLineAsync(stop.Token);
            if (token is null) return;
            if (!System.Text.RegularExpressions.Regex.IsMatch(token,
                @"\A[a-f0-9]{32}\.[a-f0-9]{64}\z")) throw new AccountRequiredException();
            // A second line, or end of input, cancels the token passed to Share.
            _ = Task.Run(async () =>
            {
                await Console.In.ReadLineAsync();
                stop.Cancel();
            });
        }
        await CloudPairing.Share(signal, receiver, token, testTone, ShowLink, stop.Token);
        return;
    }
    catch (OperationCanceledException) when (stop.IsCancellationRequested)
    {
        return;
    }
    catch (AccountRequiredException)
    {
        Console.Error.WriteLine("Sign in to CydeDor to share over the internet.");
        Environment.ExitCode = 3;
        return;
    }
    catch (PaidPlanRequiredException)
    {
        Console.Error.WriteLine("An active paid plan is required for internet sharing.");
        Environment.ExitCode = 4;
        return;
    }
    catch (Exception ex) when (ex is HttpRequestException or ArgumentException or IOException
        or TimeoutException or OperationCanceledException or System.Text.Json.JsonException)
    {
        Console.Error.WriteLine("Could not reach the internet pairing service. Check the service is deployed and try again.");
        Environment.ExitCode = 1;
        return;
    }
    finally
    {
        Console.CancelKeyPress -= cancel;
    }
}

var address = OptionValue("--ip");
var portOption = OptionValue("--port");
var bind = address is null ? eligible.FirstOrDefault().Address
    : IPAddress.TryParse(address, out var parsed) ? parsed : null;
// A missing --ip falls back to the first eligible address, Wi-Fi first. With no eligible adapter,
// FirstOrDefault yields a default tuple whose Address is null, so the same check rejects it, as it
// does an --ip that is not an address. An explicit --ip must also be one of the eligible addresses.
if (bind is null || !eligible.Any(entry => entry.Address.Equals(bind)))
{
    Console.Error.WriteLine(
        "Choose a private IPv4 address assigned to the PC's Wi-Fi or Ethernet adapter using --ip.");
    foreach (var entry in eligible)
        Console.Error.WriteLine($"  {entry.Name}: {entry.Address}");
    Environment.ExitCode = 1;
    return;
}

var port = portOption is null ? 0 : int.Parse(portOption);
if (port is < 0 or > UInt16.MaxValue) throw new ArgumentOutOfRangeException(nameof(port));

// 24 random bytes as a secret path.
var secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
// The 48 hex characters make up the only route to the page and its endpoints, so the printed link
// is needed to reach them, and each run produces a new path.
var path = "/listen/" + secret;
// origin and boundPort are filled in after StartAsync, once the real port is known; the Host check
// and SameOrigin read them on each request.
string? origin = null;
var boundPort = port;
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(server =>
{
    // Not advertising the Kestrel version reduces needless ambient disclosure
    // on a listener that is briefly reachable from the LAN.
    server.AddServerHeader = false;
    // Only HTTP/1.1 is offered on the chosen address, and request bodies are capped at 32 KiB,
    // which bounds the size of a posted offer.
    server.Listen(bind, port, listener => listener.Protocols = HttpProtocols.Http1);
    server.Limits.MaxRequestBodySize = 32 * 1024;
});
await using var app = builder.Build();
OneListener? sharing = null;
try
{
    // OneListener gets the application's stopping token, and it is disposed in finally even when
    // startup fails.
    sharing = new OneListener(bind, testTone, app.Lifetime.ApplicationStopping);
    using var reader = new StreamReader(typeof(OneListener).Assembly
        .GetManifestResourceStream("CydeDor.Wifi.Listen.html")!);
    var page = reader.ReadToEnd();

    // This middleware runs before every endpoint, so the three headers are set even on rejected
    // requests.
    app.Use(async (context, next) =>
    {
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers["Referrer-Policy"] = "no-referrer";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        // The listener is plain HTTP on a LAN IP. Requests must name the bound
        // address and port in their Host header.
        if (!string.Equals(context.Request.Host.Host, bind.ToString(), StringComparison.Ordinal)
            || context.Request.Host.Port.GetValueOrDefault(80) != boundPort)
        {
            // A Host without a port counts as 80. With boundPort 8080, a request naming only the
            // bound IP is therefore rejected.
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        await next();
    });

    app.MapGet(path, () => Results.Content(page, "text/html; charset=utf-8"));
    app.MapGet("/cydedor-icon.png", () => Results.File(
        typeof(OneListener).Assembly.GetManifestResourceStream("CydeDor.Wifi.ListenIcon.png")!,
        "image/png"));
    // SameOrigin requires the Origin header to equal the scheme, host and port recorded at
    // startup; a different or absent Origin gets 403.
    app.MapPost(path + "/offer", async (HttpContext context) =>
    {
        if (!SameOrigin(context)) return Results.StatusCode(StatusCodes.Status403Forbidden);
        var offer = await context.Request.ReadFromJsonAsync<Offer>(context.RequestAborted);
        if (offer?.Type != "offer" || String.IsNullOrWhiteSpace(offer.Sdp))
            return Results.Text("Invalid audio offer.", statusCode: StatusCodes.Status400BadRequest);
        try
        {
            // A null answer becomes 409. InvalidDataException becomes 400, and cancellation,
            // including a client abort, becomes 408.
            var answer = await sharing.Answer(offer.Sdp, context.RequestAborted);
            return answer is null
                ? Results.Text("Another phone is connected or connecting.",
                    statusCode: StatusCodes.Status409Conflict)
                : Results.Json(answer);
        }
        catch (InvalidDataException)
        {
            return Results.Text("The browser could not negotiate an audio connection.",
                statusCode: StatusCodes.Status400BadRequest);
        }
        catch (OperationCanceledException)
        {
            return Results.Text("The connection timed out. Try again.",
                statusCode: StatusCodes.Status408RequestTimeout);
        }
    });
    // The guid constraint means a non-GUID segment matches no route; after the origin check, any
    // id gets 204.
    app.MapPost(path + "/stop/{id:guid}", (HttpContext context, Guid id) =>
    {
        if (!SameOrigin(context)) return Results.StatusCode(StatusCodes.Status403Forbidden);
        sharing.Stop(id);
        return Results.NoContent();
    });

    try
    {
        await app.StartAsync();
        // Single holds because one Listen call is configured. With port 0 the URL carries the
        // assigned port, which replaces boundPort so the Host check matches.
        var bound = new Uri(app.Urls.Single());
        boundPort = bound.Port;
        // Authority keeps the port only when it is not the scheme default; on port 80 it omits it,
        // as browsers do in Origin.
        origin = bound.GetLeftPart(UriPartial.Authority);
        ShowLink(origin + path);
        // A line, or end of input, on standard input triggers a graceful stop, which ends
        // WaitForShutdownAsync.
        if (desktopChild)
            _ = Task.Run(async () =>
            {
                await Console.In.ReadLineAsync();
                app.Lifetime.StopApplication();
            });
        await app.WaitForShutdownAsync();
    }
    catch (IOException error) when (error.InnerException is AddressInUseException)
    {
        Console.Error.WriteLine(
            $"Cannot listen on {bind}:{port}. Close the other CydeDor window or select a different port with --port.");
        Environment.ExitCode = 1;
    }
    catch (Exception error) when (error.GetBaseException() is SocketException socket)
    {
        var target = port == 0 ? $"{bind} (automatic port)" : $"{bind}:{port}";
        Console.Error.WriteLine($"Cannot listen on {target} (Windows error {socket.NativeErrorCode}).");
        Console.Error.WriteLine(port == 0
            ? "Check the active network adapter or choose its LAN address using --ip."
            : "Run without --port to let Windows choose an available port.");
        Environment.ExitCode = 1;
    }
    catch (IOException error)
    {
        Console.Error.WriteLine($"Cannot listen on {bind}:{port}. Error: 0x{error.GetBaseException().HResult:X8}.");
        Environment.ExitCode = 1;
    }
}
finally
{
    sharing?.Dispose();
}

// Both modes use this. Desktop-child output is the link plus a base64 PNG QR code at
// error-correction level M with 6 pixels per module.
void ShowLink(string link)
{
    if (desktopChild)
    {
        var qr = QRCoder.PngByteQRCodeHelper.GetQRCode(link, QRCoder.QRCodeGenerator.ECCLevel.M, 6);
        Console.WriteLine("LINK " + link);
        Console.WriteLine("QR " + Convert.ToBase64String(qr));
        return;
    }
    Console.WriteLine("Open this private listening link on your phone:");
    Console.WriteLine(link);
    if (testTone) Console.WriteLine("Test tone is enabled. System audio is not being captured.");
    Console.WriteLine("Press Ctrl+C to stop sharing and invalidate the link.");
}

// Only the first occurrence of an option is read. A following argument that starts with -- counts
// as missing, so "--port --ip" throws ArgumentException.
string? OptionValue(string name)
{
    var index = Array.IndexOf(args, name);
    if (index < 0) return null;
    if (index + 1 == args.Length || args[index + 1].StartsWith("--"))
        throw new ArgumentException($"Supply a value for {name}.");
    return args[index + 1];
}

bool SameOrigin(HttpContext context) =>
    context.Request.Headers.Origin.ToString() == origin;

// RFC 1918 private IPv4 ranges, usable on a home LAN.
static bool IsLan(IPAddress address) =>
    address.AddressFamily == AddressFamily.InterNetwork &&
    address.GetAddressBytes() switch
    {
        [10, ..] or [192, 168, ..] or [172, >= 16 and <= 31, ..] => true,
        _ => false
    };

/// <summary>
/// Offer is bound from the JSON body of the offer endpoint.
/// </summary>
internal sealed record Offer(string Type, string Sdp);
internal sealed record Answer(string Type, string Sdp, Guid Id);
