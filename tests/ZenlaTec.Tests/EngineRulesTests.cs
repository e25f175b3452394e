/*
 * Exercises ControlRouter, RadioControls validation, InputBinding matching, LocalAudioCheck
 * rendering and RadioAudioOwnership in-process, without an engine. The Router wrapper gives the
 * control router fixed settings, a fixed net list and a replaceable set of held virtual keys. It
 * advances a fake clock on every poll, so edge and reset rules show up poll by poll. The other
 * tests call static validators and renderers with hand-built inputs and check the exact levels,
 * limits and exceptions that come back.
 */
using ZenlaTec.Audio;
using ZenlaTec.Core;
using ZenlaTec.Native;

namespace ZenlaTec.Tests;

public class EngineRulesTests
{
    static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid();
    /// <summary>
    /// Only the first two nets take part in navigation: the test expects next from B to wrap to A,
    /// which skips both the third, non-transmit net and the emergency net.
    /// </summary>
    static readonly NetGrant[] Nets = [new(A, "tenant", true, false), new(B, "tenant", true, false), new(Guid.NewGuid(), "tenant", false, false), new(VoiceProtocol.EmergencyNetId, "emergency", true, false)];
    static RadioControl Control(string action, int key, Guid? net = null) => new(Guid.NewGuid(), action, new(key, false, false), net);

    /// <summary>
    /// Every poll moves the fake clock 10 forward and replaces the held keys. The caller supplies
    /// the current net each time, so a net switch only takes hold when the test passes the reported
    /// NetId back in.
    /// </summary>
    sealed class Router(params RadioControl[] controls)
    {
        readonly ControlRouter _router = new();
        readonly AudioSettings _settings = new(Controls: controls);
        public readonly HashSet<int> Down = [];
        long _now;
        public ControlDecision Poll(Guid current, params int[] down)
        {
            Down.Clear();
            Down.UnionWith(down);
            return _router.Update(_settings, Nets, current, false, false, false, _now += 10, (binding, _) => Down.Contains(binding.VirtualKey));
        }
        public bool Conflicted => _router.Conflicted;
        /// <summary>
        /// A gap of 1000 between polls is treated as a reset, as the first test shows.
        /// </summary>
        public void Stall() => _now += 1000;
    }

    [Fact]
    public void KeyHeldThroughAResetNeedsARelease()
    {
        var router = new Router();
        // Key 32 talks with no controls configured. Even so, a key that is already down at the
        // first poll is ignored until it has been seen up.
        Assert.False(router.Poll(A, 32).Pressed);
        Assert.False(router.Poll(A).Pressed);
        Assert.True(router.Poll(A, 32).Pressed);
        router.Stall();
        // After the gap, the held key is ignored again until it has been released and pressed
        // anew.
        Assert.False(router.Poll(A, 32).Pressed);
        Assert.False(router.Poll(A).Pressed);
        Assert.True(router.Poll(A, 32).Pressed);
    }

    [Fact]
    public void TwoTalkInputsLatchAConflictUntilBothAreUp()
    {
        var router = new Router(Control("ptt-net", 66, B));
        router.Poll(A);
        var both = router.Poll(A, 32, 66);
        Assert.True(router.Conflicted && !both.Pressed && both.ResetGate);
        // Releasing one of the two keys keeps the conflict latched. Only the poll with every key
        // up clears it.
        Assert.False(router.Poll(A, 66).Pressed);
        Assert.True(router.Conflicted);
        router.Poll(A);
        Assert.False(router.Conflicted);
        // A per-net talk key alone switches to its net and talks there.
        var talk = router.Poll(A, 66);
        Assert.True(talk.Pressed);
        Assert.Equal(B, talk.NetId);
    }

    [Fact]
    public void NextAndPreviousNetWrapRoundTheTransmitNets()
    {
        var router = new Router(Control("next-net", 78), Control("previous-net", 80), Control("mute", 77));
        router.Poll(B);
        Assert.Equal(A, router.Poll(B, 78).NetId);
        router.Poll(A);
        // A comes first among the transmit nets, so previous wraps back round to B. The net switch
        // also asks for a gate reset.
        var back = router.Poll(A, 80);
        Assert.Equal(B, back.NetId);
        Assert.True(back.ResetGate);
        router.Poll(B);
        Assert.True(router.Poll(B, 77).ToggleMute);
    }

    [Fact]
    public void ControlsRejectConflictsAndLimits()
    {
        // Two non-talk controls on key 70 are accepted when their first binding flag differs. Mute
        // on key 32 is accepted only when the primary talk key is off.
        RadioControls.Validate(new(Controls: [Control("mute", 70), new(Guid.NewGuid(), "deafen", new(70, true, false))]));
        RadioControls.Validate(new(Controls: [Control("mute", 32)], PrimaryPttEnabled: false));
        // These are rejected in order: key 32 while primary talk is on, a per-net talk key sharing
        // key 70 despite the differing flag, 25 controls, per-net talk without a net, a net on
        // mute, volume 401, and a 1025-character device name.
        AudioSettings[] bad =
        [
            new(Controls: [Control("mute", 32)]),
            new(Controls: [Control("ptt-net", 70, A), new(Guid.NewGuid(), "mute", new(70, true, false))]),
            new(Controls: [.. Enumerable.Range(0, 25).Select(i => Control("mute", 65 + i))]),
            new(Controls: [Control("ptt-net", 70)]),
            new(Controls: [Control("mute", 70) with { NetId = A }]),
            new(InputVolumePercent: 401),
            new(OutputDevice: new string('x', 1025)),
        ];
        foreach (var settings in bad) Assert.Throws<ArgumentException>(() => RadioControls.Validate(settings));
        var twice = Control("mute", 70);
        // A repeated control id fails even when the two bindings differ.
        Assert.Throws<ArgumentException>(() => RadioControls.Validate(new(Controls: [twice, twice with { Binding = new(71, false, false) }])));
    }

    [Fact]
    public void BindingsValidateAndHatsMatchTheirSectors()
    {
        var pad = Guid.NewGuid();
        new InputBinding(DeviceId: pad, Hat: 0, Direction: 2).Validate();
        new InputBinding(Joystick: 1, Button: 4).Validate();
        InputBinding[] bad = [new(DeviceId: pad, Button: 1, Hat: 0, Direction: 2), new(DeviceId: pad, Button: 129), new(Joystick: 1), new(VirtualKey: 0), new(73, true, true), new(DeviceName: "pad\n")];
        foreach (var binding in bad) Assert.Throws<ArgumentException>(binding.Validate);

        // The arguments are button states, hat values, then an optional button, hat and direction.
        // A hat value passes only its own direction: 4000 matches direction 1 but not direction 0.
        Assert.True(InputBinding.Matches([], [33750], null, 0, 0));
        Assert.True(InputBinding.Matches([], [4000], null, 0, 1));
        Assert.False(InputBinding.Matches([], [4000], null, 0, 0));
        Assert.False(InputBinding.Matches([], [0xFFFF], null, 0, 0));
        // Button 3 reads the third state, so button numbering starts at 1. A button beyond the
        // array returns false rather than throwing.
        Assert.True(InputBinding.Matches([false, false, true], [], 3, null, null));
        Assert.False(InputBinding.Matches([true], [], 2, null, null));
    }

    [Fact]
    public void LocalCheckLevelsItsClipAndRefusesLongOnes()
    {
        float[] Sine(float amplitude, int samples) => [.. Enumerable.Range(0, samples).Select(i => amplitude * MathF.Sin(i * 0.2f))];
        var dry = new RadioProcessing(Enabled: false);
        // With processing off, normalizing raises a 0.01 peak to 0.04 and brings a 0.99 sine down
        // to about 0.12 RMS.
        Assert.Equal(0.04f, LocalAudioCheck.Render(Sine(0.01f, 16000), dry, true).Max(), 3);
        var loud = LocalAudioCheck.Render(Sine(0.99f, 16000), dry, true);
        Assert.Equal(0.12, Math.Sqrt(loud.Average(s => s * s)), 2);
        // Without normalizing, a 1.5 amplitude input is still held to a 0.85 peak.
        Assert.Equal(0.85f, LocalAudioCheck.Render(Sine(1.5f, 16000), dry, true, normalize: false).Max(), 3);
        // A 0.001 peak is left as it is rather than raised.
        Assert.Equal(0.001f, LocalAudioCheck.Render(Sine(0.001f, 16000), dry, true).Max(), 4);
        // Input longer than 16000 × 30 samples is refused.
        Assert.Throws<ArgumentException>(() => LocalAudioCheck.Render(new float[16000 * 30 + 1], dry, true));
        Assert.All(LocalAudioCheck.Render(Sine(0.5f, 16000), new(), false), s => Assert.True(float.IsFinite(s)));
    }

    [Fact]
    public void SecondOwnerOfTheRadioIsRefused()
    {
        // While the using block holds the first owner, a second Acquire throws. After disposal, a
        // new owner can be taken.
        using (RadioAudioOwnership.Acquire())
            Assert.Throws<RadioInUseException>(RadioAudioOwnership.Acquire);
        RadioAudioOwnership.Acquire().Dispose();
    }
}
