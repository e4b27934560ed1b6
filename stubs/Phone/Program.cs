// Stand-in for the phone: it offers receive-only audio on a CydeDor link (LAN, or internet through
// the pairing service), receives the plain RTP that the SIPSorcery stand-in sends, decodes it, and
// prints the codec, the packet count and the tone's frequency. Usage: Phone <link> [--pcmu]
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Concentus;
using NAudio.Codecs;

var link = new Uri(args[0]);
var origin = link.GetLeftPart(UriPartial.Authority);
using var http = new HttpClient { BaseAddress = new Uri(origin) };

// The media socket binds the local address that routes to the link's host.
IPAddress local;
using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
{
    probe.Connect((await Dns.GetHostAddressesAsync(link.Host))[0], 9);
    local = ((IPEndPoint)probe.LocalEndPoint!).Address;
}
using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
socket.Bind(new IPEndPoint(local, 0));
var port = ((IPEndPoint)socket.LocalEndPoint!).Port;
var candidate = $"candidate:1 1 udp 2130706431 {local} {port} typ host";
string[] formats = args.Contains("--pcmu") ? ["0"] : ["111", "0"];
var offer = string.Join("\r\n", ["v=0", $"o=- 1 1 IN IP4 {local}", "s=-", $"c=IN IP4 {local}", "t=0 0",
    $"m=audio {port} RTP/AVP {string.Join(' ', formats)}", "a=rtpmap:111 opus/48000/2", "a=rtpmap:0 PCMU/8000",
    "a=recvonly"]) + "\r\n";

IPEndPoint? pc = null;
Func<Task<HttpResponseMessage>> hangUp;
if (link.Fragment.Split('.') is [var room, var key] && room.Length > 1)
{
    // Internet: the request carries the candidate as trickle ICE, and the answer and the host's
    // candidates come back through the service.
    http.DefaultRequestHeaders.Authorization = new("Bearer", key);
    var requests = $"rooms/{room[1..]}/requests";
    using var created = await http.PostAsJsonAsync(requests,
        new { sdp = offer, trickle = true, phoneIce = new Ice([candidate], true) });
    created.EnsureSuccessStatusCode();
    var request = $"{requests}/{(await created.Content.ReadFromJsonAsync<Created>())!.Id}";
    for (var tries = 0; pc is null && tries < 100; tries++)
    {
        await Task.Delay(200);
        var reply = await http.GetFromJsonAsync<Reply>(request);
        if (reply?.Answer is not null)
            pc = reply.HostIce?.Candidates.Select(Endpoint).FirstOrDefault(found => found is not null);
    }
    hangUp = () => http.DeleteAsync(request);
}
else
{
    using var page = await http.GetAsync(link);
    if (page.Content.Headers.ContentType?.MediaType != "text/html")
        return Fail($"The link gave {(int)page.StatusCode} {page.Content.Headers.ContentType}, not a page.");
    using var post = new HttpRequestMessage(HttpMethod.Post, link + "/offer")
    { Content = JsonContent.Create(new { type = "offer", sdp = offer + $"a={candidate}\r\n" }) };
    post.Headers.Add("Origin", origin);
    using var response = await http.SendAsync(post);
    if (!response.IsSuccessStatusCode)
        return Fail($"The offer got {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
    var answer = (await response.Content.ReadFromJsonAsync<Answer>())!;
    pc = Regex.Matches(answer.Sdp, "a=(candidate:.*)").Select(match => Endpoint(match.Groups[1].Value))
        .FirstOrDefault(found => found is not null);
    hangUp = () =>
    {
        var stop = new HttpRequestMessage(HttpMethod.Post, $"{link}/stop/{answer.Id}");
        stop.Headers.Add("Origin", origin);
        return http.SendAsync(stop);
    };
}
if (pc is null) return Fail("No candidate of the PC came back.");

// The first datagram stands for the ICE check that makes the PC start sending.
await socket.SendToAsync(new byte[1], pc);
var opus = OpusCodecFactory.CreateDecoder(48_000, 2);
var decoded = new float[5760 * 2];
var buffer = new byte[1500];
List<float> samples = [];
int packets = 0, rate = 0;
using (var listening = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
    try
    {
        while (true)
        {
            var length = await socket.ReceiveAsync(buffer, listening.Token);
            var header = 12 + 4 * (buffer[0] & 0x0f);
            if (length <= header) continue;
            packets++;
            var payload = buffer.AsSpan(header, length - header);
            if ((buffer[1] & 0x7f) == 111)
            {
                rate = 48_000;
                var frames = opus.Decode(payload, decoded, 5760);
                for (var i = 0; i < frames; i++) samples.Add(decoded[2 * i]);
            }
            else
            {
                rate = 8_000;
                foreach (var value in payload) samples.Add(MuLawDecoder.MuLawToLinearSample(value) / 32768f);
            }
        }
    }
    catch (OperationCanceledException) { }
(await hangUp()).Dispose();
if (packets == 0) return Fail("No audio arrived.");

// The frequency comes from the rising zero crossings between the first and the last. A crossing
// counts only after the signal went clearly negative, so codec noise near zero adds none.
List<int> rising = [];
var armed = false;
for (var i = 0; i < samples.Count; i++)
{
    if (samples[i] < -0.02f) armed = true;
    else if (armed && samples[i] >= 0)
    {
        rising.Add(i);
        armed = false;
    }
}
var tone = rising.Count > 1 ? (rising.Count - 1) * (double)rate / (rising[^1] - rising[0]) : 0;
Console.WriteLine($"Codec: {(rate == 48_000 ? "Opus" : "PCMU")}");
Console.WriteLine($"Packets: {packets}");
Console.WriteLine($"Tone: {tone:0} Hz");
return 0;

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 1;
}

// Reads "candidate:<foundation> <component> <transport> <priority> <address> <port> typ ...".
static IPEndPoint? Endpoint(string line) =>
    Regex.Match(line, @"^candidate:\S+ \d+ \S+ \d+ (\S+) (\d+) typ") is { Success: true } match &&
    IPAddress.TryParse(match.Groups[1].Value, out var address)
        ? new(address, int.Parse(match.Groups[2].Value)) : null;

sealed record Ice(string[] Candidates, bool Complete);
sealed record Created(string Id);
sealed record Reply(string? Answer, Ice? HostIce);
sealed record Answer(string Sdp, Guid Id);
