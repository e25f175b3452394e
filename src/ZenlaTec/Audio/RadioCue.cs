/*
 * Synthesizes a short radio transmit or end cue, one 16 kHz sample per call to Next, until
 * Finished turns true. Sounds with the "tac-" prefix play a stored recording instead, scaled so
 * its loudest sample reaches 0.12 before volume. All other sounds are generated with a
 * squared-sine fade so they start and end at zero.
 */
using ZenlaTec.Core;

namespace ZenlaTec.Audio;

public sealed class RadioCue
{
    readonly RadioCueSettings _settings;
    readonly bool _transmit, _end;
    int _at;
    readonly float[]? _recording;
    readonly float _recordingGain;

    public RadioCue(RadioCueSettings settings, bool transmit, bool end)
    {
        settings.Validate();
        _settings = settings;
        _transmit = transmit;
        _end = end;
        // The suffix after "tac-" picks the recording, uppercased: "tac-ha" with end true looks up
        // "GateCloseHA". A recording whose samples are all zero gets gain 0 and stays silent.
        if (settings.Sound.StartsWith("tac-", StringComparison.Ordinal))
        {
            string gate = (end ? "GateClose" : "GateOpen") + settings.Sound[4..].ToUpperInvariant();
            _recording = TacComSounds.Get(gate);
            float peak = _recording.Max(MathF.Abs);
            _recordingGain = peak > 0 ? 0.12f / peak : 0;
        }
    }

    public bool Finished => _at >= Length;

    /// <summary>
    /// Synthesized cues last 1200 samples (75 ms) for "digital" and 800 samples (50 ms) for any
    /// other sound.
    /// </summary>
    int Length => _recording?.Length ?? (int)(16000 * (_settings.Sound == "digital" ? 0.075 : 0.05));

    public float Next()
    {
        if (Finished) return 0;
        if (_recording != null) return _recording[_at++] * _recordingGain * _settings.Volume;
        float t = _at++ / 16000f;
        float duration = Length / 16000f;
        float fade = MathF.Sin(MathF.PI * t / duration);
        fade *= fade;
        float carrier = _transmit ? 1050 : 780;
        float value = _settings.Sound switch
        {
            "digital" => MathF.Sin(2 * MathF.PI * (carrier * t + (_end ? -1 : 1) * 1600 * t * t)),
            "analog" => MathF.Sin(2 * MathF.PI * carrier * t) * 0.65f + MathF.Sin(2 * MathF.PI * 1870 * t) * 0.25f,
            _ => MathF.Sin(2 * MathF.PI * (_end ? carrier * 0.72f : carrier) * t) * MathF.Exp(-t * 65) + 0.25f * MathF.Sin(2 * MathF.PI * 2200 * t) * MathF.Exp(-t * 180)
        };
        return value * fade * _settings.Volume * 0.14f;
    }
}
