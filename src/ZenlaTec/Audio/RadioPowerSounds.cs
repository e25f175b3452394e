/*
 * Each cue fires at most once per instance, and power-off only after Ready ran. Either way the cue
 * plays only when enabled and not deafened.
 */
namespace ZenlaTec.Audio;

/// Centralizes the transition-only power cues.
public sealed class RadioPowerSounds
{
    bool _ready, _closed;

    public bool Ready(bool enabled, bool deafened)
    {
        if (_ready || _closed) return false;
        _ready = true;
        return enabled && !deafened;
    }

    public bool Off(bool enabled, bool deafened)
    {
        if (_closed) return false;
        _closed = true;
        return _ready && enabled && !deafened;
    }
}
