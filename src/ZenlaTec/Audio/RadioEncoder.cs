using Concentus;
using Concentus.Enums;

namespace ZenlaTec.Audio;

/// <summary>
/// Opus for one 20 ms frame of 16 kHz mono speech, the shape RadioMixer's decoder takes.
/// </summary>
public sealed class RadioEncoder
{
    private readonly IOpusEncoder _encoder = OpusCodecFactory.CreateEncoder(16000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
    private readonly byte[] _packet = new byte[1275];

    public byte[] Encode(float[] pcm) => _packet[.._encoder.Encode(pcm, 320, _packet, _packet.Length)];

    /// <summary>
    /// Drops the codec history so the next transmission starts clean.
    /// </summary>
    public void Reset() => _encoder.ResetState();
}
