/*
 * Declares the per-user radio cue options: whether receive and transmit cues play, which named
 * sound is used, and the volume, with a check against a fixed list of sounds.
 */
namespace ZenlaTec.Audio;

public sealed record RadioCueSettings(bool Receive = true, bool Transmit = true, string Sound = "relay", float Volume = .35f)
{
    /// <summary>
    /// Throws when Sound is not a listed name, or Volume is NaN, infinite or outside 0..1.
    /// </summary>
    public void Validate()
    {
        if (Sound is not ("relay" or "analog" or "tac-ha" or "digital" or "tac-gms" or "tac-ssc" or "tac-ipsn" or "tac-horus")
            || !float.IsFinite(Volume) || Volume is < 0 or > 1) throw new ArgumentException("Choose a valid radio cue.");
    }
}
