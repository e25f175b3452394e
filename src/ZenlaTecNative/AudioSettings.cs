using ZenlaTec.Audio;

namespace ZenlaTec.Native;

/// <summary>
/// What the app sets for a session; null parts take their defaults when the session applies them.
/// </summary>
public sealed record AudioSettings(
    InputBinding? Binding = null,
    RadioProcessing? Processing = null,
    RadioCueSettings? Cues = null,
    RadioControl[]? Controls = null,
    string? InputDevice = null,
    string? OutputDevice = null,
    int InputVolumePercent = 100,
    bool PrimaryPttEnabled = true,
    bool PowerSounds = true);
