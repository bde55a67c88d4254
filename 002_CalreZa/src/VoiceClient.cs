using System.IO;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace CalreZa;

/// <summary>Voice chat over WebRTC, signalled through the portal's voice socket with the Steam session.</summary>
public sealed class VoiceClient : IAsyncDisposable
{
    readonly ApiService api;
    readonly ClientWebSocket socket = new();
    readonly SemaphoreSlim sending = new(1, 1);
    readonly CancellationTokenSource closing = new();
    readonly TaskCompletionSource answered = new(TaskCreationOptions.RunContinuationsAsynchronously);
    RTCPeerConnection? pc;
    WindowsAudioEndPoint? audio;
    Task? reading;
    bool disposing;

    public VoiceClient(ApiService api) => this.api = api;
    /// <summary>The connection's state as shown on the Voice page.</summary>
    public string State { get; private set; } = "Chưa kết nối";
    /// <summary>The names of the players in the voice room, this one included.</summary>
    public IReadOnlyList<string> Peers { get; private set; } = [];
    /// <summary>Raised on any thread when State or Peers change.</summary>
    public event Action? Changed;
    /// <summary>True while the microphone sends (push-to-talk held).</summary>
    public bool Talking { get; private set; }
    /// <summary>The microphone and speaker, once connected.</summary>
    public WindowsAudioEndPoint? Source { get; private set; }

    /// <summary>
    /// Opens the voice socket with the session cookie (a refused socket throws, e.g. 401 without a
    /// session), sends the offer and returns once the answer is applied, with the microphone paused.
    /// </summary>
    public async Task Connect(CancellationToken ct = default)
    {
        // "http://host" gives "ws://host", "https://host" gives "wss://host".
        var uri = new Uri("ws" + api.Base[4..] + "/app/api/voice");
        if (api.Authenticated) socket.Options.SetRequestHeader("Cookie", api.Cookie);
        await socket.ConnectAsync(uri, ct);
        SetState("Đang kết nối");
        audio = new WindowsAudioEndPoint(new AudioEncoder());
        pc = new RTCPeerConnection();
        pc.addTrack(new MediaStreamTrack(audio.GetAudioSourceFormats(), MediaStreamStatusEnum.SendRecv));
        audio.OnAudioSourceEncodedSample += pc.SendAudio;
        pc.OnAudioFormatsNegotiated += f => audio.SetAudioSourceFormat(f.First());
        pc.onicecandidate += c => _ = Send(new { type = "candidate", candidate = c.candidate });
        pc.onconnectionstatechange += s => SetState(s switch
        {
            RTCPeerConnectionState.connected => "Đã kết nối",
            RTCPeerConnectionState.@new or RTCPeerConnectionState.connecting => "Đang kết nối",
            RTCPeerConnectionState.closed => "Đã ngắt kết nối",
            _ => "Mất kết nối",
        });
        reading = Read();
        var offer = pc.createOffer();
        await pc.setLocalDescription(offer);
        await Send(new { type = "offer", sdp = offer.sdp });
        await answered.Task.WaitAsync(ct);
        // Push-to-talk: the speaker plays from now on, the microphone waits for Talk(true).
        await audio.StartAudio();
        await audio.PauseAudio();
        Source = audio;
    }

    /// <summary>Push-to-talk: resumes the microphone while on, pauses it otherwise.</summary>
    public void Talk(bool on)
    {
        if (Source is null || on == Talking) return;
        Talking = on;
        _ = on ? Source.ResumeAudio() : Source.PauseAudio();
    }

    async Task Send(object message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        await sending.WaitAsync();
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, closing.Token); } finally { sending.Release(); }
    }

    /// <summary>Reads the server's messages until the socket closes; a close before the answer fails Connect.</summary>
    async Task Read()
    {
        var buffer = new byte[16384];
        try
        {
            while (true)
            {
                using var text = new MemoryStream();
                WebSocketReceiveResult r;
                do { r = await socket.ReceiveAsync(buffer, closing.Token); text.Write(buffer, 0, r.Count); } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) break;
                using var doc = JsonDocument.Parse(text.ToArray());
                Handle(doc.RootElement);
            }
        }
        catch (Exception e) { answered.TrySetException(e); }
        answered.TrySetException(new WebSocketException("Máy chủ Voice đã đóng kết nối."));
        if (!disposing) SetState("Mất kết nối");
    }

    void Handle(JsonElement m)
    {
        switch (m.Text("type"))
        {
            case "answer":
                var result = pc!.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = m.Text("sdp") });
                if (result != SetDescriptionResultEnum.OK) throw new InvalidOperationException($"Voice không nhận answer của máy chủ ({result}).");
                answered.TrySetResult();
                break;
            case "candidate":
                pc!.addIceCandidate(new RTCIceCandidateInit { candidate = m.Text("candidate") });
                break;
            case "peers":
                Peers = m.TryGetProperty("peers", out var p) && p.ValueKind == JsonValueKind.Array ? p.EnumerateArray().Select(x => x.ToString()).ToArray() : [];
                Changed?.Invoke();
                break;
        }
    }

    void SetState(string state) { State = state; Changed?.Invoke(); }

    /// <summary>Closes the socket (waiting up to 5 s for the server's close), the peer connection and the audio.</summary>
    public async ValueTask DisposeAsync()
    {
        disposing = true;
        if (socket.State == WebSocketState.Open) try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch (WebSocketException) { }
        closing.CancelAfter(TimeSpan.FromSeconds(5));
        if (reading is not null) await reading;
        pc?.Close("disconnect");
        if (audio is not null) await audio.CloseAudio();
        Source = null; Talking = false;
        socket.Dispose();
    }
}
