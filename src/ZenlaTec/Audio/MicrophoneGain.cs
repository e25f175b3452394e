namespace ZenlaTec.Audio;

public static class MicrophoneGain
{
    /// <summary>
    /// Scales in place by percent / 100, turns non-finite samples into silence, clamps to -1..1
    /// and returns the peak after gain.
    /// </summary>
    public static float Apply(Span<float> samples, int percent)
    {
        float gain = percent / 100f, peak = 0;
        foreach (ref var sample in samples)
        {
            sample = float.IsFinite(sample) ? Math.Clamp(sample * gain, -1, 1) : 0;
            peak = Math.Max(peak, Math.Abs(sample));
        }
        return peak;
    }
}
