/*
 * Turns one poll of input bindings into a transmit and net decision. Update runs once per poll,
 * and _held and _primaryNeedsRelease carry edge state between calls so that each press acts once.
 * Per-net controls are read first, then the primary binding, and the count of active talk inputs
 * settles conflicts before any net switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenlaTec.Native;

public sealed record ControlDecision(bool Pressed, Guid? NetId, bool ResetGate, bool ToggleMute, bool ToggleDeafen);

public sealed class ControlRouter
{
    /// <summary>
    /// Last seen state per control id; a missing entry reads as down, so a control held when first
    /// seen must be released before it acts.
    /// </summary>
    readonly Dictionary<Guid, bool> _held = new();
    long _lastPoll;
    /// <summary>
    /// Starts true so a primary key already held at startup or after a reset cannot transmit until
    /// it is released.
    /// </summary>
    bool _primaryNeedsRelease = true;
    public bool Conflicted { get; private set; }

    public void Reset()
    {
        _held.Clear();
        _lastPoll = 0;
        Conflicted = false;
        _primaryNeedsRelease = true;
    }

    public ControlDecision Update(AudioSettings settings, ZenlaTec.Core.NetGrant[] nets, Guid? current,
        bool transmitting, bool manual, bool blocked, long now, Func<InputBinding, bool, bool> read,
        Func<InputBinding, bool>? available = null)
    {
        // A gap of more than 250 between polls, or a blocked state, drops all edge state, so every
        // input must be released again.
        if (blocked || (_lastPoll != 0 && now - _lastPoll > 250))
        {
            _held.Clear();
            Conflicted = false;
            _primaryNeedsRelease = true;
        }
        _lastPoll = now;
        bool mute = false, deafen = false, changed = false;
        var scoped = nets.Where(n => n.CanTransmit && n.Scope != "emergency").Select(n => n.Id).ToArray();
        var pressedPtt = new List<Guid>();
        int pttCount = 0;
        foreach (var control in settings.Controls ?? Array.Empty<RadioControl>())
        {
            if (available != null && !available(control.Binding)) { _held.Remove(control.Id); continue; }
            bool down = read(control.Binding, !control.IsPtt);
            bool wasDown = _held.GetValueOrDefault(control.Id, true);
            if (!down) _held[control.Id] = false;
            // The release is recorded above even here, so a later press still registers; blocked
            // or out-of-scope controls do nothing more.
            if (blocked || (control.NetId.HasValue && !scoped.Contains(control.NetId.Value))) continue;
            if (control.IsPtt && down) pttCount++;
            if (control.IsPtt)
            {
                if (down && !wasDown) pressedPtt.Add(control.NetId.Value);
                continue;
            }
            _held[control.Id] = down;
            if (!down || wasDown) continue;
            if (control.Action == "mute") mute = !mute;
            else if (control.Action == "deafen") deafen = !deafen;
            else if (scoped.Length != 0)
            {
                // With 3 nets, next-net from index 2 gives (2+1+3)%3=0, and previous-net from
                // index 0 gives (0+2+3)%3=2, so both directions wrap.
                int index = Array.IndexOf(scoped, current ?? Guid.Empty);
                current = control.Action == "select-net"
                    ? control.NetId
                    : scoped[(index + (control.Action == "previous-net" ? scoped.Length - 1 : 1) + scoped.Length) % scoped.Length];
                changed = true;
            }
        }
        var primary = settings.Binding ?? new InputBinding();
        bool primaryDown = read(primary, false);
        if (available != null && !available(primary)) _primaryNeedsRelease = true;
        else if (!primaryDown) _primaryNeedsRelease = false;
        bool primaryActive = (settings.PrimaryPttEnabled && !_primaryNeedsRelease && primaryDown) || manual;
        pttCount += primaryActive ? 1 : 0;
        // The conflict latches while two talk inputs are active and clears only when none is, so
        // releasing one of two does not resume transmitting.
        if (pttCount > 1) Conflicted = true;
        else if (pttCount == 0) Conflicted = false;
        if (blocked || Conflicted)
            return new(false, current, true, mute, deafen);
        // A single new net PTT press selects its net, and the change is reported only while
        // already transmitting.
        if (pressedPtt.Count == 1 && !primaryActive && current != pressedPtt[0])
        {
            current = pressedPtt[0];
            changed |= transmitting;
        }
        return new(primaryActive || pressedPtt.Count == 1, current, changed || mute || deafen, mute, deafen);
    }
}
