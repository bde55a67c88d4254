// Stand-in for the SIPSorcery libraries (SIPSorceryMedia.Abstractions): no registry here serves them, and a
// WebRTC stack would outgrow its callers, so only what the voice client calls is here.
namespace SIPSorceryMedia.Abstractions;

/// <summary>An audio codec as SDP names it: payload id, name, clock rate, channels.</summary>
public readonly record struct AudioFormat(int FormatID, string FormatName, int ClockRate = 8000, int ChannelCount = 1);

public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }

public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);

public interface IAudioEncoder { List<AudioFormat> SupportedFormats { get; } }
