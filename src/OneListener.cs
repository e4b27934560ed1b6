/*
 * Streams one outgoing audio session at a time to a WebRTC peer. It answers an SDP offer, chooses
 * stereo 48 kHz Opus when the offer has it and PCMU otherwise, then sends 20 ms frames of either
 * Windows loopback audio or a 440 Hz test tone. Answer creates the single Session under a lock,
 * Run drives it once connected, and Release clears it from either path. Without remote candidates
 * the answer waits for ICE gathering and carries candidates in its SDP; with them, candidates are
 * stripped and traded afterwards through ExchangeIce by session id.
 */
using Concentus;
using Concentus.Enums;
using NAudio.Codecs;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using System.Net;
using System.Text.RegularExpressions;

sealed class OneListener(IPAddress bindAddress, bool useTestTone, CancellationToken stoppingToken) : IDisposable {
    /// <summary>
    /// At 20 ms a frame holds 48000*20/1000 = 960 samples per channel for Opus, or 160 for PCMU;
    /// 1275 is the largest Opus packet.
    /// </summary>
    const int OpusSampleRate = 48_000, PcmuSampleRate = 8_000, FrameMilliseconds = 20, OpusChannels = 2, MaxOpusPacketBytes = 1275;
    /// <summary>
    /// Guards every read and write of active, so at most one session exists.
    /// </summary>
    readonly object gate = new();
    Session? active;
    /// <summary>
    /// Stop is linked to the service token, so shutdown cancels the session too.
    /// </summary>
    sealed class Session(IPAddress bindAddress, CancellationToken stoppingToken, List<RTCIceServer> iceServers) {
        readonly List<string> localCandidates = [];
        readonly HashSet<string> remoteCandidates = [];
        internal Guid Id { get; } = Guid.NewGuid();
        internal CancellationTokenSource Stop { get; } =
            CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        internal RTCPeerConnection Peer { get; } = new(
            new RTCConfiguration { X_BindAddress = bindAddress, iceServers = iceServers });
        /// <summary>
        /// Keeps local candidates with a "candidate:" prefix, drops duplicates and stops at 32
        /// entries of at most 512 characters each; the lock is shared with LocalIce.
        /// </summary>
        internal void CollectCandidate(RTCIceCandidate? candidate) {
            if (candidate is null) return;
            var value = candidate.ToString();
            if (!value.StartsWith("candidate:", StringComparison.Ordinal))
                value = "candidate:" + value;
            lock (localCandidates)
                if (localCandidates.Count < 32 && value.Length <= 512 &&
                    !localCandidates.Contains(value)) localCandidates.Add(value);
        }
        internal IceCandidates LocalIce() {
            // Completion is read before the copy, so a true flag comes with a list gathered up to
            // that point.
            bool complete = Peer.iceGatheringState == RTCIceGatheringState.complete;
            lock (localCandidates) return new IceCandidates(localCandidates.ToArray(), complete);
        }
        internal void AddRemoteCandidates(IceCandidates ice) {
            foreach (var value in ice.Candidates) {
                if (!remoteCandidates.Add(value)) continue;
                try {
                    Peer.addIceCandidate(new RTCIceCandidateInit {
                        candidate = value, sdpMLineIndex = 0
                    });
                } catch (Exception ex) when (ex is FormatException or ArgumentException) { }
            }
        }
    }
    /// <summary>
    /// Returns null while another session is active; otherwise the caller gets the answer SDP and
    /// the id used by Stop, IsActive and ExchangeIce.
    /// </summary>
    internal async Task<Answer?> Answer(string offer, CancellationToken requestAborted,
        List<RTCIceServer>? iceServers = null, IceCandidates? remoteIce = null) {
        Session session;
        lock (gate) {
            if (active is not null) return null;
            session = active = new(bindAddress, stoppingToken, iceServers ?? []);
        }
        try {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                session.Stop.Token, requestAborted);
            // The 10 second limit covers both the gathering wait and setLocalDescription, and Stop
            // or an aborted request ends them sooner.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var peer = session.Peer;
            // Subscribed before the remote description is set, so candidates gathered from then on
            // reach CollectCandidate.
            if (remoteIce is not null) peer.onicecandidate += session.CollectCandidate;
            var format = SelectAudioFormat(offer);
            // The send-only track must exist before the offer is applied so the answer offers
            // audio in the chosen format.
            peer.addTrack(new MediaStreamTrack(format, MediaStreamStatusEnum.SendOnly));
            if (peer.setRemoteDescription(new RTCSessionDescriptionInit
            { type = RTCSdpType.offer, sdp = offer }) !=
                SetDescriptionResultEnum.OK) throw new InvalidDataException();
            if (remoteIce is null) {
                var iceReady = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // The handler is attached before the state check, so completion between the two
                // cannot be missed.
                peer.onicegatheringstatechange += state => {
                    if (state == RTCIceGatheringState.complete) iceReady.TrySetResult();
                };
                if (peer.iceGatheringState != RTCIceGatheringState.complete)
                    await iceReady.Task.WaitAsync(timeout.Token);
            } else {
                session.AddRemoteCandidates(remoteIce);
            }
            var answer = peer.createAnswer(null);
            await peer.setLocalDescription(answer).WaitAsync(timeout.Token);
            // Candidate and end-of-candidates lines are removed, because those candidates travel
            // through ExchangeIce instead.
            var answerSdp = remoteIce is null ? answer.sdp :
                Regex.Replace(answer.sdp,
                    @"(?m)^a=(?:candidate:[^\r\n]*|end-of-candidates)\r?\n", "");
            // Not awaited; from here Run owns the session and releases it when it ends.
            _ = Run(session, format.Codec == AudioCodecsEnum.OPUS);
            return new Answer("answer", answerSdp, session.Id);
        } catch {
            // Any failure frees the slot so a later offer can be answered.
            Release(session);
            throw;
        }
    }
    static AudioFormat SelectAudioFormat(string offer) {
        // Port 0 marks a rejected media line, so only the first live audio line is used.
        var media = SDP.ParseSDPDescription(offer).Media.FirstOrDefault(media =>
            media.Media == SDPMediaTypesEnum.audio && media.Port != 0);
        if (media is not null)
            foreach (var format in media.MediaFormats.Values) {
                var audio = format.ToAudioFormat();
                if (audio.Codec == AudioCodecsEnum.OPUS &&
                    audio.RtpClockRate == OpusSampleRate && audio.ChannelCount == OpusChannels)
                    return audio;
            }
        return new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU);
    }
    internal void Stop(Guid id) {
        // Only cancels; the Run or Answer that owns the session performs the cleanup.
        lock (gate) if (active?.Id == id) active.Stop.Cancel();
    }
    internal bool IsActive(Guid id) {
        lock (gate) return active?.Id == id;
    }
    internal IceCandidates? ExchangeIce(Guid id, IceCandidates remoteIce) {
        lock (gate) {
            if (active?.Id != id) return null;
            active.AddRemoteCandidates(remoteIce);
            return active.LocalIce();
        }
    }
    private async Task Run(Session session, bool useOpus) {
        var peer = session.Peer;
        var token = session.Stop.Token;
        try {
            using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                connectTimeout.CancelAfter(TimeSpan.FromSeconds(20));
                // Polls every 100 ms for up to 20 s; a timeout throws OperationCanceledException,
                // which ends the session quietly.
                while (peer.connectionState != RTCPeerConnectionState.connected) {
                    if (peer.connectionState is RTCPeerConnectionState.closed or
                        RTCPeerConnectionState.failed) return;
                    await Task.Delay(100, connectTimeout.Token);
                }
            }
            Console.WriteLine("Phone connected.");
            var nominated = peer.GetRtpChannel().NominatedEntry;
            if (nominated is not null) {
                // The path counts as relayed if either end of the nominated pair is a relay
                // candidate.
                bool relay = nominated.LocalCandidate.type ==
                    RTCIceCandidateType.relay || nominated.RemoteCandidate.type ==
                    RTCIceCandidateType.relay;
                Console.WriteLine(relay
                    ? "Media path: TURN relay."
                    : "Media path: direct.");
            }
            int sampleRate = useOpus ? OpusSampleRate : PcmuSampleRate;
            int channels = useOpus ? OpusChannels : 1;
            int samplesPerChannel = sampleRate * FrameMilliseconds / 1000;
            using var input = useTestTone ? null :
                new SystemAudio(sampleRate, channels);
            using var opus = useOpus ? OpusCodecFactory.CreateEncoder(
                sampleRate, channels, OpusApplication.OPUS_APPLICATION_AUDIO) : null;
            if (opus is not null) {
                opus.Bitrate = 128_000;
                opus.ForceChannels = channels;
                opus.UseInbandFEC = true;
                opus.PacketLossPercent = 5;
            }
            Console.WriteLine(useOpus
                ? "Audio: Opus, 48 kHz, stereo."
                : "Audio: PCMU, 8 kHz, mono.");
            var samples = new float[samplesPerChannel * channels];
            // PCMU uses one byte per mono sample, so a packet is 160 bytes.
            var packet = new byte[useOpus ? MaxOpusPacketBytes : samplesPerChannel];
            double phase = 0;
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(FrameMilliseconds));
            // Ends on cancellation, which throws, or once the connection leaves the connected
            // state.
            while (await timer.WaitForNextTickAsync(token) &&
                   peer.connectionState == RTCPeerConnectionState.connected) {
                if (input is null)
                    for (int i = 0; i < samples.Length; i += channels) {
                        samples.AsSpan(i, channels).Fill(
                            (float)(.14 * Math.Sin(phase)));
                        phase += 2 * Math.PI * 440 / sampleRate;
                        if (phase >= 2 * Math.PI) phase -= 2 * Math.PI;
                    }
                else input.Read(samples);
                if (opus is not null) {
                    int length = opus.Encode(samples, samplesPerChannel,
                        packet, packet.Length);
                    // The RTP timestamp advances by 960 for Opus; ToArray copies because packet is
                    // reused every frame.
                    peer.SendAudio((uint)samplesPerChannel,
                        packet.AsSpan(0, length).ToArray());
                } else {
                    // Mono, so samples and packet have the same length; clamping before scaling
                    // keeps the short cast in range, e.g. 0.5 becomes 16383.
                    for (int i = 0; i < packet.Length; i++)
                        packet[i] = MuLawEncoder.LinearToMuLawSample((short)
                            (Math.Clamp(samples[i], -1, 1) * short.MaxValue));
                    peer.SendAudio((uint)samplesPerChannel, packet);
                }
            }
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
            Console.Error.WriteLine("Sharing stopped. Check the Windows audio output " +
                $"and reconnect. Error: 0x{ex.GetBaseException().HResult:X8}.");
        } finally {
            // Runs after any early return, timeout, cancellation or error.
            Release(session);
            Console.WriteLine("Phone session ended.");
        }
    }
    void Release(Session session) {
        lock (gate) {
            // A finished or failed session cannot clear a newer one; the peer is disposed outside
            // the lock.
            if (!ReferenceEquals(active, session)) return;
            active = null;
            session.Stop.Dispose();
        }
        session.Peer.Dispose();
    }
    public void Dispose() {
        // Only cancels; Run's finally then releases the session.
        lock (gate) active?.Stop.Cancel();
    }
}

sealed record IceCandidates(string[] Candidates, bool Complete);

sealed class SystemAudio : IDisposable {
    /// <summary>
    /// Captures the Windows output device, buffers it and converts it to the requested layout.
    /// </summary>
    readonly WasapiRecorder capture;
    readonly BufferedWaveProvider buffer;
    readonly ISampleProvider samples;
    volatile bool stopped;
    internal SystemAudio(int sampleRate, int channels) {
        capture = new WasapiRecorderBuilder().WithLoopbackCapture().Build();
        try {
            // Holds 160 ms of audio and drops new data when full, so a slow reader cannot build up
            // delay.
            buffer = new(capture.WaveFormat, TimeSpan.FromMilliseconds(160))
            { DiscardOnBufferOverflow = true };
            var input = buffer.ToSampleProvider();
            if (input.WaveFormat.Channels is not (1 or 2))
                throw new NotSupportedException(
                    "Select a stereo or mono Windows output device and reconnect.");
            // One or two channels are converted to the encoder's count, then resampled if the rate
            // differs.
            if (input.WaveFormat.Channels != channels)
                input = channels == 2 ? new MonoToStereoSampleProvider(input)
                    : new StereoToMonoSampleProvider(input);
            if (input.WaveFormat.SampleRate != sampleRate)
                input = new WdlResamplingSampleProvider(input, sampleRate);
            samples = input;
            capture.DataAvailable += (bytes, _, _, _) => buffer.AddSamples(bytes);
            // Volatile because the capture callback sets the flag and Read checks it.
            capture.RecordingStopped += (_, _) => stopped = true;
            capture.StartRecording();
        } catch {
            // The caller's using never gets the object, so a failed constructor disposes the
            // capture itself.
            capture.Dispose();
            throw;
        }
    }
    internal void Read(float[] output) {
        if (stopped)
            throw new InvalidOperationException(
                "Windows audio capture stopped. Check the output device and reconnect.");
        int read = samples.Read(output);
        // When the buffer runs short, the rest of the frame is filled with silence.
        Array.Clear(output, read, output.Length - read);
    }
    public void Dispose() => capture.Dispose();
}
