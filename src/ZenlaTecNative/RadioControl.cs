/*
 * Models user-bound radio actions and checks AudioSettings before use. Validate checks the shared
 * binding, processing and cue settings, device name lengths, volume range and control count and
 * ids, then each control. It then compares every control binding against the primary push-to-talk
 * binding and against each earlier control. Conflicts decides whether two input bindings collide,
 * treating push-to-talk pairs more strictly on the keyboard.
 */
using System.Text.Json.Serialization;
using ZenlaTec.Audio;

namespace ZenlaTec.Native;

public sealed record RadioControl(Guid Id, string Action, InputBinding Binding, Guid? NetId = null)
{
    public void Validate()
    {
        // ptt-net and select-net require a NetId, and the other actions must have none. An
        // all-zero NetId is also rejected. For example, "mute" with a NetId fails.
        if (Id == Guid.Empty || Binding is null ||
            Action is not ("ptt-net" or "select-net" or "next-net" or "previous-net" or "mute" or "deafen") ||
            (Action is "ptt-net" or "select-net") != NetId.HasValue || NetId == Guid.Empty)
            throw new ArgumentException("Choose a valid radio control.");
        Binding.Validate();
    }
    /// <summary>
    /// JsonIgnore keeps this derived flag out of serialized settings.
    /// </summary>
    [JsonIgnore] public bool IsPtt => Action == "ptt-net";
}

public static class RadioControls
{
    public static bool Conflicts(InputBinding first, InputBinding second, bool ptt)
    {
        // Bindings on different devices or joysticks never collide.
        if (first.DeviceId != second.DeviceId || first.Joystick != second.Joystick) return false;
        // Device or joystick bindings match on button, hat and direction only, so keyboard fields
        // are ignored.
        if (first.DeviceId is not null || first.Joystick is not null)
            return first.Button == second.Button && first.Hat == second.Hat && first.Direction == second.Direction;
        // On the keyboard, if either binding is push-to-talk, modifiers are ignored. For example,
        // Ctrl+F and plain F conflict when one of them is PTT, but not otherwise.
        return first.VirtualKey == second.VirtualKey && (ptt || (first.Control == second.Control && first.Alt == second.Alt && first.Shift == second.Shift));
    }
    public static void Validate(AudioSettings settings)
    {
        (settings.Binding ?? new()).Validate();
        (settings.Processing ?? new RadioProcessing()).Validate();
        (settings.Cues ?? new RadioCueSettings()).Validate();
        RadioControl[] controls = settings.Controls ?? [];
        if (settings.InputDevice?.Length > 1024 || settings.OutputDevice?.Length > 1024) throw new ArgumentException("Choose a valid audio device.");
        if (settings.InputVolumePercent is < 0 or > 400) throw new ArgumentException("Choose an input volume between 0% and 400%.");
        // Short-circuiting checks for null entries before reading Id, and duplicate ids are
        // rejected.
        if (controls.Length > 24 || controls.Any(c => c is null) || controls.Select(c => c.Id).Distinct().Count() != controls.Length) throw new ArgumentException("Use up to 24 distinct radio bindings.");
        foreach (RadioControl control in controls) { if (control is null) throw new ArgumentException("Choose a valid radio control."); control.Validate(); }
        for (int index = 0; index < controls.Length; index++)
        {
            // The primary binding is compared as push-to-talk, so keyboard modifiers never
            // separate it from a control.
            if (settings.PrimaryPttEnabled && Conflicts(settings.Binding ?? new(), controls[index].Binding, true)) throw new ArgumentException("A radio binding conflicts with push-to-talk.");
            // Each pair is checked once because other is always less than index.
            for (int other = 0; other < index; other++) if (Conflicts(controls[index].Binding, controls[other].Binding, controls[index].IsPtt || controls[other].IsPtt)) throw new ArgumentException("Two radio actions use the same input.");
        }
    }
}
