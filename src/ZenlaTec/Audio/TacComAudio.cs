/*
 * Shapes a mono voice signal at 16000 samples per second into a radio-like sound for one of
 * several profiles. It also decodes effect sounds from embedded PCM resources and provides a gate
 * that decides when transmission is open. TacComProcessor's constructor builds two chains of
 * per-sample stages from the profile. Process runs each sample through both chains, mixes in a
 * profile carrier, blends the chains, removes DC, levels the result and adds looped hiss. Every
 * stage keeps its own state, so each stream needs its own instance fed samples in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace ZenlaTec.Audio;

// Radio voice DSP: each instance owns its own filter, noise and leveling state
internal sealed class TacComProcessor
{
    /// <summary>
    /// Only four names have their own case; "tac-horus", like any other string, takes the default
    /// branch here and in Process.
    /// </summary>
    public static readonly string[] Profiles = { "tac-gms", "tac-ha", "tac-ipsn", "tac-ssc", "tac-horus" };
    private readonly Func<float, float>[] _primary, _parallel;
    private readonly float _mix, _gain, _parallelGain;
    private readonly string _profile;
    private readonly float[] _noise; private int _noiseAt;
    private readonly Filter _dc;
    private readonly Leveler _output;
    private float _phase, _envelope, _pink; private uint _random;
    public TacComProcessor(string profile)
    {
        _profile = profile;
        List<Func<float, float>> primary = [], parallel = [];
        // Each profile models another set: its own band, drive, room and carrier artefacts.
        switch (profile)
        {
            case "tac-gms":
                // The first corner is the high-pass and the second the low-pass, so this passes
                // roughly 300 to 3400 Hz.
                AddFilters(primary, 300, 3400);
                primary.Add(new Saturation(-100, -2, 18, 1600, 2200, 3600).Process);
                AddFilters(parallel, 700, 2400);
                (_mix, _gain, _parallelGain) = (0.75f, 1.2f, 0.8f);
                break;
            case "tac-ha":
                AddFilters(primary, 450, 2800);
                primary.Add(new Saturation(-98, -4, 30, 1400, 1800, 3000).Process);
                primary.Add(new Amplitude().Process);
                // With no second corner, this parallel chain is high-pass only, at 900 Hz.
                AddFilters(parallel, 900);
                (_mix, _gain, _parallelGain) = (0.85f, 1.4f, 0.5f);
                break;
            case "tac-ipsn":
                AddFilters(primary, 250, 3800);
                primary.Add(new Room(120, -14).Process);
                AddFilters(parallel, 400, 3000);
                parallel.Add(new Saturation(-104, 0, 10, 1800, 2600, 3800).Process);
                (_mix, _gain, _parallelGain) = (0.6f, 1.1f, 1);
                break;
            case "tac-ssc":
                AddFilters(primary, 350, 3200);
                primary.Add(new Modulation(60, 0.2f, -3).Process);
                primary.Add(new Saturation(-102, -1, 22, 1500, 2000, 3400).Process);
                AddFilters(parallel, 600, 2600);
                parallel.Add(new Room(80, -18).Process);
                (_mix, _gain, _parallelGain) = (0.7f, 1.3f, 0.7f);
                break;
            default:
                AddFilters(primary, 500, 2600);
                primary.Add(new Modulation(140, 0.3f, 0).Process);
                primary.Add(new Amplitude().Process);
                primary.Add(new Room(200, -10).Process);
                AddFilters(parallel, 800, 2200);
                (_mix, _gain, _parallelGain) = (0.8f, 1.5f, 0.6f);
                break;
        }
        _primary = [.. primary];
        _parallel = [.. parallel];
        // The seed is fixed, so every instance fills the same hiss table.
        _random = 0x2545F491;
        // One second of hiss from the seeded generator, looped by Process.
        _noise = new float[16000];
        for (int i = 0; i < _noise.Length; i++) _noise[i] = Pink();
        _dc = new(30, true);
        _output = new();
    }
    public float Process(float input, float noise, float interference)
    {
        float level = MathF.Abs(input);
        // The envelope rises by 2% of the gap per sample and falls by 0.1%; from 0, a steady 0.5
        // input gives 0.01 after one sample.
        _envelope += (level - _envelope) * (level > _envelope ? 0.02f : 0.001f);
        // Below 0.00002 the chains receive zeros, so idle input is silenced while their filters
        // keep decaying.
        float voice = _envelope < 0.00002f ? 0 : input, primary = voice, parallel = voice;
        foreach (var f in _primary) primary = f(primary);
        foreach (var f in _parallel) parallel = f(parallel);
        // This is the interference carrier. tac-ha uses a triangle running from -1 at phase 0 to 1
        // at 0.5. tac-ipsn uses pink noise, which advances the same generator state as the hiss
        // table. All others use a square wave.
        float src = _profile switch
        {
            "tac-ha" => 1 - 4 * MathF.Abs(_phase - 0.5f),
            "tac-ipsn" => Pink(),
            _ => _phase < 0.5f ? 1 : -1.0f
        };
        float freq = _profile switch { "tac-gms" => 250, "tac-ha" => 550, "tac-ipsn" => 1, "tac-ssc" => 220, _ => 1125 };
        // Each sample adds freq/16000 to the phase; at 250 Hz that is 0.015625, a 64-sample cycle.
        _phase += freq / 16000;
        if (_phase >= 1) _phase--;
        float attenuation = _profile switch { "tac-ha" => 45, "tac-ipsn" => 20, "tac-ssc" => 5, _ => 0 };
        // Positive decibels amplify: 45 gives about 177.8 and 0 gives 1, and the clamp on the next
        // line bounds the product to ±1.
        float generated = Db(attenuation);
        // interference crossfades linearly from the plain primary signal at 0 to the modulated one
        // at 1.
        primary = primary * (1 - interference) + Math.Clamp(primary * src * generated, -1, 1) * interference;
        // For tac-gms with both chains giving x, this yields (x·1.2·0.75 + x·0.8·0.25)·0.5 = 0.55x
        // before the 30 Hz high-pass.
        float output = _dc.Process((primary * _gain * _mix + parallel * _parallelGain * (1 - _mix)) * 0.5f);
        // The loop index advances on every call, even when noise is 0.
        float background = _noise[_noiseAt++];
        if (_noiseAt == _noise.Length) _noiseAt = 0;
        output = _output.Process(output, _envelope);
        // Hiss is added after leveling, so the leveler never boosts it. It fades in with the voice
        // envelope and reaches full level at 0.025.
        if (noise > 0) output += background * noise * 0.08f * Math.Clamp(_envelope * 40, 0, 1);
        // NaN or infinity becomes silence.
        return float.IsFinite(output) ? Math.Clamp(output, -0.98f, 0.98f) : 0;
    }
    private float Pink()
    {
        // A xorshift step; the next line maps it to -1..1 and smooths it with a one-pole
        // coefficient of 0.98.
        _random ^= _random << 13; _random ^= _random >> 17; _random ^= _random << 5;
        _pink = 0.98f * _pink + 0.02f * ((float)_random / uint.MaxValue * 2 - 1);
        return _pink * 6;
    }
    /// <summary>
    /// Converts decibels to linear amplitude: -20 gives 0.1 and 20 gives 10.
    /// </summary>
    private static float Db(float db) => MathF.Pow(10, db / 20);
    /// <summary>
    /// high is the high-pass corner; a low of 0 or less adds no low-pass.
    /// </summary>
    internal static void AddFilters(List<Func<float, float>> chain, float high, float low = 0)
    {
        chain.Add(new Filter(high, true).Process);
        if (low > 0) chain.Add(new Filter(low, false).Process);
    }
    // Long-term output leveling and gating
    private sealed class Leveler
    {
        private float _envelope;
        public float Process(float x, float speech)
        {
            float level = MathF.Abs(x);
            // Attack is fast (0.05) and release slow (0.0005), so gain drops quickly on loud input
            // and recovers slowly.
            _envelope += (level - _envelope) * (level > _envelope ? 0.05f : 0.0005f);
            // Gain pulls the envelope toward 0.12, so an envelope of 0.03 gives a gain of 4. The
            // 0.002 floor would allow 60, so the upper clamp of 8 applies.
            float gain = Math.Clamp(0.12f / Math.Max(_envelope, 0.002f), 0.015f, 8);
            // tanh soft-clips the result. speech is the processor's voice envelope, so output
            // scales up from 0 and passes fully once the envelope reaches 0.001.
            return MathF.Tanh(x * gain) * Math.Clamp(speech * 1000, 0, 1);
        }
    }
    // Filter + tanh distortion stage
    private sealed class Saturation
    {
        private readonly Filter _pre, _high, _low;
        private readonly float _drive, _trim;
        public Saturation(float gain, float offset, float edge, float center, float bandwidth, float cutoff)
        {
            // For tac-gms, a center of 1600 and bandwidth of 2200 give a band from 500 to 2700 Hz.
            // The 60 and 7400 limits keep the corners between 0 and 8000 Hz, half the sample rate.
            _pre = new(Math.Min(cutoff, 7400), false); _high = new(Math.Max(60, center - bandwidth / 2), true); _low = new(Math.Min(7400, center + bandwidth / 2), false);
            // An edge of 18 gives a drive of 3.16. For tac-gms the trim is Db(3·0.08), about
            // 1.028.
            _drive = 1 + edge * 0.12f; _trim = Db((gain + offset + 105) * 0.08f);
        }
        public float Process(float x)
        {
            // Dividing by the square root of the drive offsets the extra level from driving tanh
            // harder. The result blends 65% band-passed with 35% full-band distortion.
            x = _pre.Process(x); x = MathF.Tanh(x * _drive) / MathF.Sqrt(_drive); float band = _low.Process(_high.Process(x));
            return (band * 0.65f + x * 0.35f) * _trim;
        }
    }
    // Simple four-line feedback reverb
    private sealed class Room
    {
        private readonly float _wet;
        private readonly float[][] _lines = { new float[479], new float[613], new float[787], new float[991] };
        private readonly int[] _at = new int[4];
        private readonly float[] _feedback = new float[4];
        public Room(float milliseconds, float mix)
        {
            _wet = Db(mix);
            // At 16 samples per millisecond, each line decays by 60 dB over the given time. For
            // 120 ms, the 479-sample line gets 0.001^(479/1920), about 0.178.
            for (int i = 0; i < 4; i++) _feedback[i] = MathF.Pow(0.001f, _lines[i].Length / (16 * milliseconds));
        }
        public float Process(float x)
        {
            float wet = 0;
            for (int i = 0; i < 4; i++)
            {
                // Reading before writing makes each line delay by its full length.
                float y = _lines[i][_at[i]];
                _lines[i][_at[i]] = x + y * _feedback[i];
                if (++_at[i] == _lines[i].Length) _at[i] = 0;
                wet += y;
            }
            // The wet sum averages the four lines; a mix of -14 dB scales it by about 0.2.
            return x + wet * 0.25f * _wet;
        }
    }
    // Dry/wet square-wave ring modulation
    private sealed class Modulation(float hz, float wet, float gain)
    {
        private float _phase;
        public float Process(float x)
        {
            // The square carrier switches between ±1; at 60 Hz the phase gains 0.00375 per sample.
            int carrier = _phase < 0.5f ? 1 : -1; _phase += hz / 16000; if (_phase >= 1) _phase--;
            return x * (1 - wet) + Math.Clamp(x * carrier * Db(gain), -1, 1) * wet;
        }
    }
    private sealed class Amplitude
    {
        private float _phase;
        public float Process(float x)
        {
            // The net effect is x·(1 + 0.13·sin), a gain swinging between 0.87 and 1.13 at 125 Hz.
            float ring = x * (1 + 1.3f * MathF.Sin(_phase)); _phase += 125 * MathF.Tau / 16000; if (_phase > MathF.Tau) _phase -= MathF.Tau;
            return x * 0.9f + ring * 0.1f;
        }
    }
    /// <summary>
    /// A second-order low- or high-pass with Q of 1/√2, designed for 16000 samples per second.
    /// </summary>
    private sealed class Filter
    {
        private readonly float _b0, _b1, _b2, _a1, _a2; private float _z1, _z2;
        public Filter(float hz, bool high)
        {
            float w = MathF.Tau * hz / 16000, c = MathF.Cos(w), alpha = MathF.Sin(w) / MathF.Sqrt(2), a0 = 1 + alpha;
            _b0 = (high ? 1 + c : 1 - c) / (2 * a0); _b1 = (high ? -(1 + c) : 1 - c) / a0; _b2 = _b0;
            _a1 = -2 * c / a0; _a2 = (1 - alpha) / a0;
        }
        public float Process(float x)
        {
            // _z1 and _z2 carry state between calls, so each instance must filter exactly one
            // signal.
            float y = _b0 * x + _z1; _z1 = _b1 * x - _a1 * y + _z2; _z2 = _b2 * x - _a2 * y; return y;
        }
    }
}
// Effect sounds decoded from embedded 16-bit PCM resources.
internal static class TacComSounds
{
    /// <summary>
    /// The static initializer decodes every resource on first use of the class.
    /// </summary>
    private static readonly Dictionary<string, float[]> Sounds = Load();
    /// <summary>
    /// An unknown name throws KeyNotFoundException.
    /// </summary>
    public static float[] Get(string name) => Sounds[name];
    /// <summary>
    /// Reading Count forces decoding to happen here rather than at the first Get.
    /// </summary>
    public static void Prepare() => _ = Sounds.Count;
    private static Dictionary<string, float[]> Load()
    {
        var asm = typeof(TacComSounds).Assembly;
        Dictionary<string, float[]> result = [];
        foreach (var name in asm.GetManifestResourceNames().Where(n => n.EndsWith(".pcm", StringComparison.Ordinal)))
        {
            using Stream s = asm.GetManifestResourceStream(name)!; using BinaryReader r = new(s);
            // Two bytes make one sample; an odd trailing byte is ignored.
            float[] sound = new float[s.Length / 2];
            // BinaryReader reads little-endian, and dividing by 32768 maps samples to -1 up to
            // just under 1.
            for (int i = 0; i < sound.Length; i++) sound[i] = r.ReadInt16() / 32768f;
            // The key is the segment before the extension, so "a.beep.pcm" becomes "beep". A
            // repeated key makes Add throw.
            string key = name.Split('.')[^2]; result.Add(key, sound);
        }
        return result;
    }
}
/// <summary>Arms only after the input has been seen released while allowed; polling gaps and overlong holds disarm it.</summary>
public sealed class TransmitGate
{
    private bool _armed; private long _lastPoll, _heldSince;
    public bool Open { get; private set; }
    /// <summary>
    /// After a reset, the next Update skips the gap check, and a release is still needed before the
    /// gate opens.
    /// </summary>
    public void Reset() { _armed = false; Open = false; _heldSince = _lastPoll = 0; }
    public bool Update(bool pressed, bool allowed, long monotonicMs)
    {
        // More than 250 ms between polls disarms the gate. The check is skipped while _lastPoll is
        // 0.
        if (_lastPoll != 0 && monotonicMs - _lastPoll > 250) { _armed = false; Open = false; _heldSince = 0; }
        _lastPoll = monotonicMs;
        if (!allowed) { _armed = false; Open = false; return false; }
        // The only way to arm is a release while allowed.
        if (!pressed) { _armed = true; Open = false; _heldSince = 0; return false; }
        // A press held since before arming, or across a disarm, stays closed until released.
        if (!_armed) return Open = false;
        _heldSince = _heldSince == 0 ? monotonicMs : _heldSince;
        // After more than 120000 ms of continuous hold the gate closes and disarms, so the button
        // must be released before it reopens.
        if (monotonicMs - _heldSince > 120_000) { _armed = false; return Open = false; }
        return Open = true;
    }
}
