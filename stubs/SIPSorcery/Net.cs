// Stand-in for the SIPSorcery libraries (SIPSorcery.Net): no registry here serves them, and a WebRTC stack
// would outgrow its callers. The peer connection writes and reads SDP and keeps candidates; no transport
// runs, so it gathers no candidates and sends no media.
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCSdpType { answer, offer, pranswer, rollback }
public enum RTCPeerConnectionState { closed, failed, disconnected, @new, connecting, connected }
public enum SetDescriptionResultEnum { OK, AudioIncompatible, Error }

public class RTCSessionDescriptionInit { public RTCSdpType type { get; set; } public string sdp { get; set; } = ""; }
public class RTCIceCandidateInit { public string candidate { get; set; } = ""; }
public class RTCIceCandidate { public string candidate { get; set; } = ""; }

public class MediaStreamTrack(List<AudioFormat> formats, MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
{
    internal List<AudioFormat> Formats { get; } = formats;
    internal MediaStreamStatusEnum StreamStatus { get; } = streamStatus;
}

public class RTCPeerConnection
{
    readonly List<MediaStreamTrack> tracks = [];
    readonly List<string> remoteCandidates = [];
    RTCSessionDescriptionInit? local, remote;
    RTCPeerConnectionState connectionState = RTCPeerConnectionState.@new;
    public event Action<List<AudioFormat>>? OnAudioFormatsNegotiated;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    /// <summary>Never raised: no transport gathers candidates here.</summary>
    public event Action<RTCIceCandidate>? onicecandidate { add { } remove { } }

    public void addTrack(MediaStreamTrack track) => tracks.Add(track);
    /// <summary>No transport: the samples go nowhere.</summary>
    public void SendAudio(uint durationRtpUnits, byte[] sample) { }

    /// <summary>One audio m-line per track, listing its formats and its direction.</summary>
    public RTCSessionDescriptionInit createOffer()
    {
        var sdp = new StringBuilder($"v=0\r\no=- {Random.Shared.Next()} 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
        foreach (var t in tracks)
        {
            sdp.Append($"m=audio 9 UDP/TLS/RTP/SAVPF {string.Join(' ', t.Formats.Select(f => f.FormatID))}\r\nc=IN IP4 0.0.0.0\r\n");
            foreach (var f in t.Formats) sdp.Append($"a=rtpmap:{f.FormatID} {f.FormatName}/{f.ClockRate}{(f.ChannelCount > 1 ? "/" + f.ChannelCount : "")}\r\n");
            sdp.Append($"a={t.StreamStatus.ToString().ToLowerInvariant()}\r\n");
        }
        return new() { type = RTCSdpType.offer, sdp = sdp.ToString() };
    }

    public Task setLocalDescription(RTCSessionDescriptionInit init) { local = init; Update(); return Task.CompletedTask; }

    /// <summary>
    /// Reads the rtpmaps of the audio m-line. The negotiated formats are the local ones the
    /// remote side also lists (by name and clock rate), under the remote's payload ids.
    /// </summary>
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        var audio = init.sdp.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).SkipWhile(l => !l.StartsWith("m=audio ")).TakeWhile((l, i) => i == 0 || !l.StartsWith("m=")).ToList();
        var offered = audio.Where(l => l.StartsWith("a=rtpmap:")).Select(l => l[9..].Split(' ', '/')).Where(p => p.Length >= 3 && int.TryParse(p[0], out _) && int.TryParse(p[2], out _))
            .Select(p => new AudioFormat(int.Parse(p[0]), p[1], int.Parse(p[2]), p.Length > 3 && int.TryParse(p[3], out var c) ? c : 1));
        var common = offered.Where(r => tracks.SelectMany(t => t.Formats).Any(f => f.FormatName.Equals(r.FormatName, StringComparison.OrdinalIgnoreCase) && f.ClockRate == r.ClockRate)).ToList();
        if (common.Count == 0) return SetDescriptionResultEnum.AudioIncompatible;
        remote = init;
        OnAudioFormatsNegotiated?.Invoke(common);
        Update();
        return SetDescriptionResultEnum.OK;
    }

    public void addIceCandidate(RTCIceCandidateInit candidateInit) { remoteCandidates.Add(candidateInit.candidate); Update(); }

    public void Close(string reason) => Move(RTCPeerConnectionState.closed);

    /// <summary>Both descriptions make it connecting; a remote candidate besides makes it connected.</summary>
    void Update()
    {
        if (local is not null && remote is not null && connectionState is RTCPeerConnectionState.@new or RTCPeerConnectionState.connecting)
            Move(remoteCandidates.Count > 0 ? RTCPeerConnectionState.connected : RTCPeerConnectionState.connecting);
    }
    void Move(RTCPeerConnectionState state) { if (state == connectionState) return; connectionState = state; onconnectionstatechange?.Invoke(state); }
}
