// Plain stand-in for the audio format types of SIPSorceryMedia.Abstractions, which the registry
// does not serve; only what CydeDor calls. Net.cs beside it stands in for the WebRTC part.
using SIPSorcery.Net;

namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum { PCMU, OPUS, Unknown }

public enum MediaStreamStatusEnum { SendOnly }

public sealed class AudioFormat(AudioCodecsEnum codec, int formatId, int clockRate, int channels, string name) {
    public AudioCodecsEnum Codec { get; } = codec;
    public int FormatID { get; } = formatId;
    public int RtpClockRate { get; } = clockRate;
    public int ChannelCount { get; } = channels;
    internal string Name { get; } = name;
    public AudioFormat(SDPWellKnownMediaFormatsEnum format) : this(AudioCodecsEnum.PCMU, (int)format, 8000, 1, "PCMU") { }
}
