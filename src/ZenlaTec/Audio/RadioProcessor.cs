/*
 * Colors decoded voice one 16 kHz sample at a time. Process maps the profile and amount to a wet
 * target, then eases the mix toward it. On a profile change it builds a new Chain and crossfades
 * 320 samples (20 ms) from the old one. The dry/wet mix then passes a 20 Hz DC filter and a soft
 * limiter. A Chain runs "tac-" profiles through TacComProcessor and all others through
 * band-limiting, compression, saturation and an optional echo. Both paths are loudness-matched to
 * the dry input.
 */
namespace ZenlaTec.Audio;

/// Radio-receiver voice color for the final decoded local voice.
public sealed class RadioProcessor
{
    const float SampleRate = 16_000;
    static readonly float Ramp = Smoothing(0.015f);
    const int CrossFade = 320;
    Chain? _current, _previous;
    int _fade = CrossFade;
    string? _profile;
    float _wet;
    readonly Filter _dc = Filter.HighPass(20, 0.7071f);

    public void Reset() { _current = _previous = null; _profile = null; _fade = CrossFade; _wet = 0; _dc.Reset(); }

    public float Process(float input, RadioProcessing settings, bool intercom)
    {
        input = float.IsFinite(input) ? Math.Clamp(input, -1, 1) : 0;
        string profile = settings.Resolve(intercom);
        // Non-tac, non-clean profiles bend the amount upward: 0.65 gives 1 − 0.35² = 0.8775. Clean
        // uses 35% of the amount.
        float target = !settings.Enabled || settings.Amount <= 0 ? 0 : profile == "clean" ? settings.Amount * 0.35f : profile.StartsWith("tac-", StringComparison.Ordinal) ? settings.Amount : 1 - (1 - settings.Amount) * (1 - settings.Amount);
        // This is full bypass only after the wet level has faded out. Reset drops the chains, so
        // re-enabling starts from fresh filter state.
        if (target == 0 && _wet < 0.0001f) { if (_current != null) Reset(); return input; }

        // Smooth both directions so a changed amount, enabling, or disabling can
        // never step the decoded sample or short-circuit mid-ramp.
        _wet += (target - _wet) * Ramp;
        if (_profile != profile)
        {
            _previous = _current;
            _current = new(profile);
            _profile = profile;
            // With no previous chain there is nothing to blend, so the fade is marked complete.
            _fade = _previous == null ? CrossFade : 0;
        }

        float wet = _current!.Process(input, settings);
        if (_fade < CrossFade)
        {
            // Smoothstep gives the blend zero slope at both ends. The old chain keeps processing
            // until the blend reaches 1 and then it is released.
            float blend = ++_fade / (float)CrossFade;
            blend = blend * blend * (3 - 2 * blend);
            wet = _previous!.Process(input, settings) * (1 - blend) + wet * blend;
            if (_fade == CrossFade) _previous = null;
        }
        float result = input + (wet - input) * _wet;
        result = _dc.Process(result);
        return float.IsFinite(result) ? SoftLimit(result) : 0;
    }

    static float SoftLimit(float x)
    {
        float a = MathF.Abs(x);
        // Below 0.85 the sample is unchanged. Above that, the excess eases toward a 0.98 ceiling:
        // an input of 1 gives about 0.956.
        return a <= 0.85f ? x : MathF.CopySign(0.85f + 0.13f * MathF.Tanh((a - 0.85f) / 0.13f), x);
    }

    /// <summary>
    /// One-pole coefficient for the given time constant: 0.015 s gives 1 − e^(−1/240) ≈ 0.0042 per
    /// sample.
    /// </summary>
    static float Smoothing(float seconds) => 1 - MathF.Exp(-1 / (seconds * SampleRate));
    static float Db(float db) => MathF.Pow(10, db / 20);

    /// <summary>
    /// Tac profiles build the "clean" voice, though their Chain does not run Color. "fleet" and any
    /// unlisted name take the default voice.
    /// </summary>
    static Voice Design(string profile) => profile switch
    {
        "flight" => new(520, 2700, 2300, 6, 1.1f, -24, 6, 3.2f, 0, false),
        "deep-space" => new(150, 1900, 900, 2.5f, 0.8f, -22, 2.5f, 1.8f, 0.05f, true),
        "clean" => new(70, 7200, 3000, 1, 0.7f, -20, 2, 1, 0, false),
        _ => new(180, 4600, 1800, 3.5f, 0.9f, -22, 3, 1.6f, 0.08f, false)
    };

    /// <summary>
    /// High and Low are band cutoffs in Hz. Threshold (dB) and Ratio drive the compressor, Drive
    /// and Bias the tanh saturator. Distant adds the echo.
    /// </summary>
    sealed record Voice(float High, float Low, float PresenceHz, float PresenceDb, float PresenceQ,
        float Threshold, float Ratio, float Drive, float Bias, bool Distant);

    sealed class Chain
    {
        static readonly float Attack = Smoothing(0.003f), Release = Smoothing(0.120f),
            Loudness = Smoothing(0.300f), MatchDown = Smoothing(0.150f), MatchUp = Smoothing(0.150f);
        readonly TacComProcessor? _tac;
        readonly Voice _voice;
        /// <summary>
        /// The 300 Hz high-pass pair only weights the loudness measurement, so low rumble does not
        /// steer the match gain.
        /// </summary>
        readonly Filter _high1, _high2, _low1, _low2, _presence, _distant, _dryWeight = Filter.HighPass(300, 0.7071f), _wetWeight = Filter.HighPass(300, 0.7071f);
        readonly float[]? _echo;
        int _echoAt;
        float _envelope, _dryPower, _wetPower, _driveNorm, _biasOffset;
        readonly float _trim;

        float _match = 1;
        public Chain(string profile)
        {
            if (profile.StartsWith("tac-", StringComparison.Ordinal))
            {
                _tac = new(profile);
                _voice = Design("clean");
            }
            else _voice = Design(profile);
            // Cascaded sections with Q 0.5412 and 1.3066 form fourth-order Butterworth high- and
            // low-pass filters.
            _high1 = Filter.HighPass(_voice.High, 0.5412f);
            _high2 = Filter.HighPass(_voice.High, 1.3066f);
            _low1 = Filter.LowPass(_voice.Low, 0.5412f);
            _low2 = Filter.LowPass(_voice.Low, 1.3066f);
            _presence = Filter.Peak(_voice.PresenceHz, _voice.PresenceDb, _voice.PresenceQ);
            _distant = Filter.LowPass(2300, 0.7071f);
            if (_voice.Distant) _echo = new float[512];
            // _driveNorm maps a full-scale input back to about 1. _biasOffset cancels the offset
            // the bias adds at zero input.
            _driveNorm = 1 / MathF.Tanh(_voice.Drive);
            _biasOffset = MathF.Tanh(_voice.Drive * _voice.Bias);
            _trim = Db(_tac != null ? 2.5f : profile == "clean" ? 0.2f : 1.1f);
        }

        public float Process(float input, RadioProcessing settings)
        {
            float color = _tac != null ? _tac.Process(input, settings.Noise, settings.Interference) : Color(input);
            float dry = _dryWeight.Process(input), wet = _wetWeight.Process(color);
            _dryPower += (dry * dry - _dryPower) * Loudness;
            _wetPower += (wet * wet - _wetPower) * Loudness;
            // The capped matcher holds over near-silence, keeping noise floor.
            if (_dryPower > 1e-6f && _wetPower > 1e-9f)
            {
                // The gain that makes the weighted wet power match the dry power, limited to
                // 0.25..2.5. It is applied to the unweighted color sample.
                float goal = Math.Clamp(MathF.Sqrt(_dryPower / _wetPower), 0.25f, 2.5f);
                _match += (goal - _match) * (goal < _match ? MatchDown : MatchUp);
            }
            return color * _match * _trim;
        }

        float Color(float input)
        {
            float sample = _high2.Process(_high1.Process(input));
            sample = _low2.Process(_low1.Process(sample));
            float amplitude = MathF.Abs(sample);
            _envelope += (amplitude - _envelope) * (amplitude > _envelope ? Attack : Release);
            // This is a soft knee 12 dB wide. With threshold −22 and ratio 3, a −10 dB level cuts
            // 12 × 2/3 = 8 dB. At the knee edge (−16) the quadratic gives 6 × 2/3 = 4 dB, matching
            // the straight part.
            float level = 20 * MathF.Log10(_envelope + 1e-9f), reduction = level <= _voice.Threshold - 6 ? 0 : level >= _voice.Threshold + 6 ? (level - _voice.Threshold) * (1 - 1 / _voice.Ratio) : (level - _voice.Threshold + 6) * (level - _voice.Threshold + 6) / 24 * (1 - 1 / _voice.Ratio);
            sample *= Db(-reduction);
            sample = _presence.Process(sample);
            sample = (MathF.Tanh(_voice.Drive * (sample + _voice.Bias)) - _biasOffset) * _driveNorm * 0.7f;
            // This reuses _low1's coefficients with separate state, so it low-passes the saturated
            // sample again without disturbing the first pass.
            sample = _low1.ProcessSecondPass(sample);
            if (_echo != null)
            {
                sample = _distant.Process(sample);
                // The taps are 208 and 464 samples back (13 and 29 ms). Masking with 511 wraps
                // negative indices too: position 0 reads slot 304. The read happens before the
                // write.
                float tail = _echo[(_echoAt - 208) & 511] * 0.14f + _echo[(_echoAt - 464) & 511] * 0.08f;
                _echo[_echoAt] = sample;
                _echoAt = (_echoAt + 1) & 511;
                sample = sample * 0.9f + tail;
            }
            return sample;
        }
    }

    /// Direct RBJ biquad for one sample at a time; doubling it gives 24 dB/octave.
    sealed class Filter
    {
        /// <summary>
        /// Coefficients are divided by a0 once. Each filter keeps two independent transposed
        /// direct-form state pairs, for Process and ProcessSecondPass.
        /// </summary>
        readonly float _b0, _b1, _b2, _a1, _a2;
        float _z1, _z2, _y1, _y2;

        Filter(float b0, float b1, float b2, float a0, float a1, float a2)
        {
            _b0 = b0 / a0;
            _b1 = b1 / a0;
            _b2 = b2 / a0;
            _a1 = a1 / a0;
            _a2 = a2 / a0;
        }

        static (float Cos, float Alpha) Shape(float hz, float q)
        {
            // Frequencies are capped at 7520 Hz, below the 8000 Hz Nyquist limit.
            float w = MathF.PI * 2 * Math.Min(hz, 7520f) / SampleRate;
            return (MathF.Cos(w), MathF.Sin(w) / (2 * q));
        }

        public static Filter HighPass(float hz, float q) { var s = Shape(hz, q); return new((1 + s.Cos) / 2, -(1 + s.Cos), (1 + s.Cos) / 2, 1 + s.Alpha, -2 * s.Cos, 1 - s.Alpha); }
        public static Filter LowPass(float hz, float q) { var s = Shape(hz, q); return new((1 - s.Cos) / 2, 1 - s.Cos, (1 - s.Cos) / 2, 1 + s.Alpha, -2 * s.Cos, 1 - s.Alpha); }
        /// <summary>
        /// Amplitude is 10^(dB/40), the square root of the linear gain, as the peaking form
        /// requires. A gain of 0 dB makes the filter flat.
        /// </summary>
        public static Filter Peak(float hz, float db, float q) { var s = Shape(hz, q); float amp = MathF.Pow(10, db / 40); return new(1 + s.Alpha * amp, -2 * s.Cos, 1 - s.Alpha * amp, 1 + s.Alpha / amp, -2 * s.Cos, 1 - s.Alpha / amp); }
        public void Reset() => _z1 = _z2 = _y1 = _y2 = 0;

        /// <summary>
        /// States below 1e-20 are flushed to zero so decaying tails never become denormal numbers.
        /// </summary>
        public float Process(float x) { float y = _b0 * x + _z1; _z1 = _b1 * x - _a1 * y + _z2; _z2 = _b2 * x - _a2 * y; if (MathF.Abs(_z1) < 1e-20f) _z1 = 0; if (MathF.Abs(_z2) < 1e-20f) _z2 = 0; return y; }
        public float ProcessSecondPass(float x) { float y = _b0 * x + _y1; _y1 = _b1 * x - _a1 * y + _y2; _y2 = _b2 * x - _a2 * y; if (MathF.Abs(_y1) < 1e-20f) _y1 = 0; if (MathF.Abs(_y2) < 1e-20f) _y2 = 0; return y; }
    }
}
