// Stand-in for the SIPSorcery libraries (SIPSorcery.Media): no registry here serves them, and a WebRTC
// stack would outgrow its callers, so only what the voice client calls is here.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

/// <summary>The codecs the encoder offers; this stand-in encodes nothing.</summary>
public class AudioEncoder : IAudioEncoder
{
    public List<AudioFormat> SupportedFormats { get; } = [new(0, "PCMU"), new(8, "PCMA")];
}
