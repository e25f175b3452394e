/*
 * Generates the radio power-on or power-off cue at 16 kHz, one sample per call to Next, until
 * Finished. Both cues open with a 14 ms decaying click. Power-on then plays two 80 ms tones, 780
 * Hz and then 1040 Hz. Power-off plays one falling sweep.
 */
namespace ZenlaTec.Audio;

public sealed class RadioPowerCue(bool on)
{
    public const int SampleRate = 16_000, OnMilliseconds = 240, OffMilliseconds = 180;
    /// <summary>
    /// On gives 16000 × 240 / 1000 = 3840 samples and off gives 2880.
    /// </summary>
    public int Length => SampleRate * (on ? OnMilliseconds : OffMilliseconds) / 1000;
    public bool Finished => _at >= Length;
    int _at;

    public float Next()
    {
        if (Finished) return 0;
        float t = _at++ / (float)SampleRate;
        float click = t < 0.014f ? MathF.Sin(2 * MathF.PI * 1750 * t) * MathF.Exp(-t * 360) * 0.028f : 0;
        float tone = 0;
        // The tones run from 32 to 192 ms, 80 ms each. Time restarts for the second tone, so each
        // gets its own squared-sine fade.
        if (on && t is >= 0.032f and < 0.192f)
        {
            float local = t - 0.032f;
            bool second = local >= 0.08f;
            float time = second ? local - 0.08f : local;
            float fade = MathF.Sin(MathF.PI * time / 0.08f);
            fade *= fade;
            float frequency = second ? 1040 : 780;
            tone = MathF.Sin(2 * MathF.PI * frequency * time) + 0.12f * MathF.Sin(4 * MathF.PI * frequency * time);
            tone *= fade * 0.028f;
        }
        if (!on && t is >= 0.018f and < 0.150f)
        {
            float local = t - 0.018f;
            float fade = MathF.Sin(MathF.PI * local / 0.132f);
            fade *= fade;
            // The sweep's pitch is 680 − 3000 × local Hz, falling through the 132 ms window.
            tone = MathF.Sin(2 * MathF.PI * (680 * local - 1500 * local * local)) * fade * MathF.Exp(-local * 9) * 0.034f;
        }
        return click + tone;
    }
}
