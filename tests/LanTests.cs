/*
 * Starts CydeDor inside the LAN namespace and checks five things: its command-line answers, the
 * listening page and the offer endpoint, a phone hearing the test tone, the desktop-child protocol
 * on standard output and input, and a taken port. Every test waits on printed lines through
 * Started, so the printed text and the shape of the link are part of what is checked.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace CydeDor.Tests;

// These run inside the private LAN namespace of lan.sh, whose veth ends hold 192.168.77.1 and
// 192.168.77.2.
public class LanTests
{
    [Theory]
    [InlineData("--help", 0, "CydeDor: [--ip <LAN IPv4 address>] [--port <port>] [--test-tone]")]
    [InlineData("--receive-phone", 1, "Phone microphone mode has been removed.")]
    [InlineData("--ip 192.168.77.9", 1, "Choose a private IPv4 address", ": 192.168.77.1", ": 192.168.77.2")]
    public async Task StartOptionsAnswerBeforeListening(string args, int exitCode, params string[] expected)
    {
        using var program = new Started("src", args.Split(' '));
        Assert.Equal(exitCode, await program.Exit());
        foreach (var text in expected) Assert.Contains(text, program.Output);
    }

    [Theory]
    [InlineData(false, "Opus")]
    [InlineData(true, "PCMU")]
    public async Task PhoneOnTheLinkHearsTheTestTone(bool pcmu, string codec)
    {
        using var program = new Started("src", "--test-tone");
        // The link must name one of the namespace addresses and a port, followed by /listen/ and
        // 48 lowercase hex digits.
        var link = await program.Line(@"^http://192\.168\.77\.\d:\d+/listen/[0-9a-f]{48}$");
        // Without --pcmu the phone offers Opus (111) before PCMU (0); with it, the phone offers
        // only PCMU. The codec it reports therefore shows which format the program picked.
        using (var phone = new Started("stubs/Phone", pcmu ? [link, "--pcmu"] : [link]))
        {
            Assert.Equal(0, await phone.Exit());
            Assert.Contains($"Codec: {codec}", phone.Output);
            Assert.Contains("Tone: 440 Hz", phone.Output);
        }
        await program.Line("^Phone session ended.$");
    }

    [Fact]
    public async Task ListenerServesOnePhoneAndOnlyItsOwnPage()
    {
        using var program = new Started("src", "--test-tone", "--ip", "192.168.77.1");
        var link = new Uri(await program.Line(@"^http://\S+$"));
        var origin = link.GetLeftPart(UriPartial.Authority);
        using var http = new HttpClient();
        async Task<(HttpStatusCode, string)> Offer(string type, string sdp, string from = "")
        {
            using var offer = new HttpRequestMessage(HttpMethod.Post, link + "/offer")
            { Content = JsonContent.Create(new { type, sdp }) };
            offer.Headers.Add("Origin", from == "" ? origin : from);
            using var response = await http.SendAsync(offer);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }
        const string audio = "v=0\r\nm=audio 9 RTP/AVP 0\r\n";
        // An Origin other than the link's own gets 403, even for an otherwise valid offer.
        Assert.Equal(HttpStatusCode.Forbidden, (await Offer("offer", audio, "http://192.168.77.2")).Item1);
        // A Host header with another address, or with the right address and another port, must get
        // 400. The page answers only under its own name.
        foreach (var host in new[] { $"192.168.77.2:{link.Port}", $"192.168.77.1:{link.Port + 1}" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, link);
            request.Headers.Host = host;
            using var response = await http.SendAsync(request);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
        // Three bad offers are rejected with 400: a type of answer, a blank SDP, and an offer
        // without an audio section. The last one's body names the failed negotiation.
        Assert.Equal(HttpStatusCode.BadRequest, (await Offer("answer", audio)).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await Offer("offer", " ")).Item1);
        var (status, text) = await Offer("offer", "v=0\r\nm=video 9 RTP/AVP 96\r\n");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("could not negotiate", text);
        // The first valid offer takes the single phone slot. A second offer while that slot is
        // held gets 409.
        Assert.Equal(HttpStatusCode.OK, (await Offer("offer", audio)).Item1);
        Assert.Equal(HttpStatusCode.Conflict, (await Offer("offer", audio)).Item1);
        using var icon = await http.GetAsync(new Uri(link, "/cydedor-icon.png"));
        Assert.Equal("image/png", icon.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task DesktopChildPrintsLinkAndQrAndStopsOnALine()
    {
        using var program = new Started("src", "--desktop-child", "--test-tone");
        Assert.StartsWith("http://192.168.77.", await program.Line("^LINK (.+)$"));
        // The QR line is base64 of a PNG, checked here by its first four signature bytes.
        var png = Convert.FromBase64String(await program.Line("^QR (.+)$"));
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
        // A line reading stop on standard input ends the program with exit code 0.
        program.Send("stop");
        Assert.Equal(0, await program.Exit());
    }

    [Fact]
    public async Task PortInUseIsNamed()
    {
        // Holding a TCP port on the same address makes the program's listen fail, and the message
        // must name that address and port.
        using var taken = new TcpListener(IPAddress.Parse("192.168.77.1"), 0);
        taken.Start();
        var port = ((IPEndPoint)taken.LocalEndpoint).Port;
        using var program = new Started("src", "--ip", "192.168.77.1", "--port", port.ToString(), "--test-tone");
        Assert.Equal(1, await program.Exit());
        Assert.Contains($"Cannot listen on 192.168.77.1:{port}.", program.Output);
    }
}
