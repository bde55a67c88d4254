// Stand-in for the SIPSorcery libraries (SIPSorceryMedia.Windows): no registry here serves them, and a
// WebRTC stack would outgrow its callers. The audio device moves no sound: it keeps its state and formats.
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows;

/// <summary>The microphone and speaker; stopped → started ⇄ paused → closed.</summary>
public class WindowsAudioEndPoint
{
    enum Mic { Stopped, Started, Paused, Closed }
    readonly IAudioEncoder encoder;
    Mic mic;
    AudioFormat? format;
    public WindowsAudioEndPoint(IAudioEncoder audioEncoder) => encoder = audioEncoder;
    /// <summary>Never raised: no device records here.</summary>
    public event EncodedSampleDelegate? OnAudioSourceEncodedSample { add { } remove { } }
    public List<AudioFormat> GetAudioSourceFormats() => [.. encoder.SupportedFormats];
    /// <summary>Takes the negotiated codec, matched by name and clock rate to one the encoder has.</summary>
    public void SetAudioSourceFormat(AudioFormat audioFormat) =>
        format = encoder.SupportedFormats.Any(f => f.FormatName.Equals(audioFormat.FormatName, StringComparison.OrdinalIgnoreCase) && f.ClockRate == audioFormat.ClockRate)
            ? audioFormat : throw new ArgumentException($"Codec {audioFormat.FormatName} is not supported.");
    public Task StartAudio() { if (format is null) throw new InvalidOperationException("No audio format was set."); return Move(Mic.Stopped, Mic.Started); }
    public Task PauseAudio() => Move(Mic.Started, Mic.Paused);
    public Task ResumeAudio() => Move(Mic.Paused, Mic.Started);
    public Task CloseAudio() { mic = Mic.Closed; return Task.CompletedTask; }
    public bool IsAudioSourcePaused() => mic == Mic.Paused;
    Task Move(Mic from, Mic to) { if (mic == from) mic = to; return Task.CompletedTask; }
}
