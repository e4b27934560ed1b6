// Plain stand-in for the SIPSorcery WebRTC library, which the registry does not serve; only the
// types and members that CydeDor calls. It has no ICE checks, DTLS or SRTP: it offers one host
// candidate and carries audio as plain RTP over UDP, so a browser cannot play from it, while
// stubs/Phone can.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum { audio, other }
/// <summary>
/// Only PCMU is listed here, while the SIPSorcery enum names many more well-known static payload
/// types.
/// </summary>
public enum SDPWellKnownMediaFormatsEnum { PCMU = 0 }
public enum SetDescriptionResultEnum { OK, Error }
public enum RTCSdpType { offer, answer }
/// <summary>
/// This stub has no gathering member, unlike the WebRTC gathering states that SIPSorcery mirrors.
/// The state goes straight from new to complete inside setRemoteDescription.
/// </summary>
public enum RTCIceGatheringState { @new, complete }
/// <summary>
/// This stub has no disconnected member, unlike the WebRTC connection states. Nothing here sets
/// failed, so only new, connecting, connected and closed are ever reached.
/// </summary>
public enum RTCPeerConnectionState { @new, connecting, connected, failed, closed }
public enum RTCIceCandidateType { host, srflx, prflx, relay }

public sealed class RTCIceServer {
    public string? urls, username, credential;
}

public sealed class RTCConfiguration {
    public IPAddress? X_BindAddress;
    public List<RTCIceServer> iceServers = [];
}

public sealed class RTCSessionDescriptionInit {
    public RTCSdpType type;
    public string sdp = "";
}

public sealed class RTCIceCandidateInit {
    public string candidate = "";
    public int sdpMLineIndex;
}

public sealed class RTCIceCandidate(IPEndPoint endPoint, RTCIceCandidateType type) {
    internal IPEndPoint EndPoint { get; } = endPoint;
    public RTCIceCandidateType type { get; } = type;
    // The line as it follows "a=candidate:" in SDP.
    public override string ToString() =>
        $"1 1 udp 2130706431 {EndPoint.Address} {EndPoint.Port} typ {type}";
    // Reads "[candidate:]<foundation> <component> <transport> <priority> <address> <port> typ
    // <type> ..."; null means the line is malformed.
    internal static RTCIceCandidate? TryParse(string line) {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 8 && parts[6] == "typ" && IPAddress.TryParse(parts[4], out var address) &&
            ushort.TryParse(parts[5], out var port) && Enum.TryParse<RTCIceCandidateType>(parts[7], out var kind)
            ? new(new(address, port), kind) : null;
    }
}

public sealed class SDPAudioVideoMediaFormat(int id, string rtpmap) {
    // rtpmap is "<name>/<clock>[/<channels>]".
    public AudioFormat ToAudioFormat() {
        var parts = rtpmap.Split('/');
        var codec = parts[0].ToUpperInvariant() switch {
            "OPUS" => AudioCodecsEnum.OPUS, "PCMU" => AudioCodecsEnum.PCMU, _ => AudioCodecsEnum.Unknown
        };
        int.TryParse(parts.ElementAtOrDefault(1), out var clock);
        return new(codec, id, clock, parts.Length > 2 && int.TryParse(parts[2], out var channels) ? channels : 1, parts[0]);
    }
}

public sealed class SDPMediaAnnouncement(SDPMediaTypesEnum media, int port) {
    public SDPMediaTypesEnum Media { get; } = media;
    public int Port { get; } = port;
    public Dictionary<int, SDPAudioVideoMediaFormat> MediaFormats { get; } = [];
}

public sealed class SDP {
    public List<SDPMediaAnnouncement> Media { get; } = [];
    internal List<RTCIceCandidate> Candidates { get; } = [];
    // Reads m=, a=rtpmap: and a=candidate: lines; every other line, and any that is malformed, is
    // skipped.
    public static SDP ParseSDPDescription(string text) {
        var sdp = new SDP();
        foreach (var line in text.Split('\n').Select(line => line.TrimEnd('\r'))) {
            var parts = line.Split(' ');
            if (line.StartsWith("m=") && parts.Length > 1 && int.TryParse(parts[1], out var port)) {
                var media = new SDPMediaAnnouncement(parts[0] == "m=audio" ? SDPMediaTypesEnum.audio : SDPMediaTypesEnum.other, port);
                foreach (var id in parts.Skip(3))
                    // Static payload 0 is PCMU even without an rtpmap.
                    if (int.TryParse(id, out var pt)) media.MediaFormats[pt] = new(pt, pt == 0 ? "PCMU/8000" : "");
                sdp.Media.Add(media);
            } else if (line.StartsWith("a=rtpmap:") && sdp.Media.Count > 0 && parts.Length > 1 &&
                       int.TryParse(parts[0]["a=rtpmap:".Length..], out var pt) && sdp.Media[^1].MediaFormats.ContainsKey(pt)) {
                sdp.Media[^1].MediaFormats[pt] = new(pt, parts[1]);
            } else if (line.StartsWith("a=candidate:") && RTCIceCandidate.TryParse(line) is { } candidate) {
                sdp.Candidates.Add(candidate);
            }
        }
        return sdp;
    }
}

public sealed class MediaStreamTrack(AudioFormat format, MediaStreamStatusEnum status) {
    internal AudioFormat Format { get; } = format;
    internal MediaStreamStatusEnum Status { get; } = status;
}

public sealed record ChecklistEntry(RTCIceCandidate LocalCandidate, RTCIceCandidate RemoteCandidate);

public sealed class RtpIceChannel {
    public ChecklistEntry? NominatedEntry { get; internal set; }
}

public sealed class RTCPeerConnection : IDisposable {
    readonly Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    readonly RTCIceCandidate local;
    readonly List<RTCIceCandidate> remoteCandidates = [];
    readonly RtpIceChannel channel = new();
    readonly uint ssrc = (uint)Random.Shared.NextInt64(uint.MaxValue);
    AudioFormat format = new(SDPWellKnownMediaFormatsEnum.PCMU);
    IPEndPoint? destination;
    ushort sequence;
    uint timestamp;
    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCIceGatheringState>? onicegatheringstatechange;
    public RTCIceGatheringState iceGatheringState { get; private set; }
    public RTCPeerConnectionState connectionState { get; private set; }
    public RTCPeerConnection(RTCConfiguration configuration) {
        // With no STUN or TURN, an unspecified address has nothing better to advertise than
        // loopback, so it binds that.
        var address = configuration.X_BindAddress ?? IPAddress.Any;
        socket.Bind(new IPEndPoint(address.Equals(IPAddress.Any) ? IPAddress.Loopback : address, 0));
        local = new((IPEndPoint)socket.LocalEndPoint!, RTCIceCandidateType.host);
    }
    public void addTrack(MediaStreamTrack track) => format = track.Format;
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description) {
        var sdp = SDP.ParseSDPDescription(description.sdp);
        if (!sdp.Media.Any(media => media.Media == SDPMediaTypesEnum.audio && media.Port != 0))
            return SetDescriptionResultEnum.Error;
        lock (remoteCandidates) remoteCandidates.AddRange(sdp.Candidates);
        // Gathering: the one host candidate is raised before the state becomes complete.
        onicecandidate?.Invoke(local);
        iceGatheringState = RTCIceGatheringState.complete;
        onicegatheringstatechange?.Invoke(iceGatheringState);
        return SetDescriptionResultEnum.OK;
    }
    public void addIceCandidate(RTCIceCandidateInit init) {
        var candidate = RTCIceCandidate.TryParse(init.candidate) ??
            throw new FormatException("Malformed ICE candidate.");
        lock (remoteCandidates) remoteCandidates.Add(candidate);
    }
    public RTCSessionDescriptionInit createAnswer(object? options) {
        var channels = format.ChannelCount > 1 ? $"/{format.ChannelCount}" : "";
        var candidates = iceGatheringState == RTCIceGatheringState.complete ? [$"a=candidate:{local}"] : Array.Empty<string>();
        string[] lines = ["v=0", $"o=- {ssrc} 1 IN IP4 {local.EndPoint.Address}", "s=-",
            $"c=IN IP4 {local.EndPoint.Address}", "t=0 0", $"m=audio {local.EndPoint.Port} RTP/AVP {format.FormatID}",
            $"a=rtpmap:{format.FormatID} {format.Name}/{format.RtpClockRate}{channels}", "a=sendonly",
            .. candidates, "a=end-of-candidates"];
        return new() { type = RTCSdpType.answer, sdp = string.Join("\r\n", lines) + "\r\n" };
    }
    public Task setLocalDescription(RTCSessionDescriptionInit description) {
        connectionState = RTCPeerConnectionState.connecting;
        _ = ReceiveFirst();
        return Task.CompletedTask;
    }
    // The first datagram stands for a completed ICE check: its sender becomes the media
    // destination.
    async Task ReceiveFirst() {
        try {
            var result = await socket.ReceiveFromAsync(new byte[1500], new IPEndPoint(IPAddress.Any, 0));
            var from = (IPEndPoint)result.RemoteEndPoint;
            RTCIceCandidate remote;
            lock (remoteCandidates)
                remote = remoteCandidates.FirstOrDefault(candidate => candidate.EndPoint.Equals(from)) ??
                    new(from, RTCIceCandidateType.prflx);
            channel.NominatedEntry = new(local, remote);
            destination = from;
            connectionState = RTCPeerConnectionState.connected;
        } catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }
    public RtpIceChannel GetRtpChannel() => channel;
    public void SendAudio(uint durationRtpUnits, byte[] sample) {
        if (connectionState != RTCPeerConnectionState.connected || destination is null) return;
        var packet = new byte[12 + sample.Length];
        packet[0] = 0x80;
        packet[1] = (byte)format.FormatID;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), sequence++);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), ssrc);
        sample.CopyTo(packet, 12);
        timestamp += durationRtpUnits;
        socket.SendTo(packet, destination);
    }
    public void Dispose() {
        connectionState = RTCPeerConnectionState.closed;
        socket.Dispose();
    }
}
