using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using CydeDor.Wifi;

namespace CydeDor.Tests;

// The pairing service is stubs/SignalServer on loopback.
public class InternetTests
{
    [Fact]
    public async Task PhoneHearsTheToneThroughTheServiceUntilCtrlC()
    {
        var signal = LoopbackSignal();
        using var service = await StartService(signal);
        using var program = new Started("src", "--internet", "--signal", signal, "--test-tone");
        var link = await program.Line(@"^http://\S+#\S+$");
        // Fragment[1..] drops the leading '#', so a fragment of '#abc.def' gives the room 'abc'
        // and the key 'def'.
        var fragment = new Uri(link).Fragment[1..].Split('.');
        var (room, key) = (fragment[0], fragment[1]);
        using var http = new HttpClient { BaseAddress = new(signal) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", key);

        // An offer that can't be answered has its request deleted, and the room waits for the
        // next phone.
        using (var created = await http.PostAsJsonAsync($"rooms/{room}/requests", new { sdp = "v=0\r\n", trickle = true }))
        {
            var request = $"rooms/{room}/requests/{(await created.Content.ReadFromJsonAsync<Created>())!.Id}";
            // This loop stops on 404, which the service answers once the request is deleted. The
            // limit is 50 tries 100 ms apart, about five seconds.
            for (var tries = 0; (await http.GetAsync(request)).StatusCode != HttpStatusCode.NotFound; tries++)
            {
                Assert.True(tries < 50, "The unanswerable request was not deleted.");
                await Task.Delay(100);
            }
        }
        using (var phone = new Started("stubs/Phone", link))
        {
            Assert.Equal(0, await phone.Exit());
            Assert.Contains("Tone: 440 Hz", phone.Output);
        }
        await program.Line("^Phone session ended.$");
        program.Interrupt();
        Assert.Equal(0, await program.Exit());
        // After the SIGINT exit the room is expected to be gone from the service, so a new request
        // gets 404 (unknown room) rather than 401 or 409.
        using var late = await http.PostAsJsonAsync($"rooms/{room}/requests", new { sdp = "v=0\r\n", trickle = true });
        Assert.Equal(HttpStatusCode.NotFound, late.StatusCode);
    }

    [Fact]
    public async Task SharingNeedsAnAccountAndAPaidPlan()
    {
        // Inside the namespace the default service can't be reached, so exit 3 also shows that
        // nothing was sent.
        using (var anonymous = new Started("src", "--internet", "--test-tone"))
        {
            Assert.Equal(3, await anonymous.Exit());
            Assert.Contains("Sign in to CydeDor to share over the internet.", anonymous.Output);
        }
        var signal = LoopbackSignal();
        using var service = await StartService(signal);
        // The first token is malformed and is expected to stop the program with exit 3. The second
        // has the expected shape, 32 and 64 characters around a dot, so it is sent to the service.
        // The service answers 402 to any room creation that carries an Authorization header, which
        // leads to exit 4.
        foreach (var (token, exitCode, message) in new[]
        {
            ("not-a-token", 3, "Sign in to CydeDor"),
            (new string('a', 32) + "." + new string('b', 64), 4, "An active paid plan is required")
        })
        {
            using var child = new Started("src", "--internet", "--desktop-child", "--signal", signal, "--test-tone");
            // The token goes in as one line on standard input.
            child.Send(token);
            Assert.Equal(exitCode, await child.Exit());
            Assert.Contains(message, child.Output);
        }
    }

    [Fact]
    public void ServiceAddressesAreHttpsOrLoopbackHttp()
    {
        // Each of these cases must throw: plain http to an address that is not loopback, a query,
        // a fragment, user info, and a path when only an origin is allowed.
        foreach (var (refused, originOnly) in new[] { ("http://192.168.77.1", false), ("https://a.example/?q", false),
            ("https://a.example/#f", false), ("https://user@a.example", false), ("https://a.example/path", true) })
            Assert.Throws<ArgumentException>(() => CloudPairing.WebAddress(refused, originOnly));
        Assert.Equal("/listen", CloudPairing.WebAddress("https://a.example/listen").AbsolutePath);
        Assert.True(CloudPairing.WebAddress("http://127.0.0.1:5000", true).IsLoopback);
    }

    static string LoopbackSignal()
    {
        // Port 0 lets the system choose a free port. The listener is released on dispose, so the
        // service can bind that port afterwards.
        using var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        return $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}";
    }

    static async Task<Started> StartService(string signal)
    {
        var service = new Started("stubs/SignalServer", "--urls", signal);
        await service.Line("Now listening");
        return service;
    }

    sealed record Created(string Id);
}
