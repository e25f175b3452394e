/*
 * Tests for the audio pieces. Opus frames are made with RadioEncoder from a synthetic speech
 * signal and fed to a RadioMixer whose two nets are panned hard left and hard right, so the stereo
 * energy read back shows which net and speaker were heard. The other tests drive RadioProcessor,
 * RadioCue, RadioPowerCue, RadioPowerSounds, TransmitGate and MicrophoneGain directly with fixed
 * inputs and check exact lengths, thresholds or values. Each test builds its own mixer or
 * processor, and the shared Guids are never changed.
 */
using ZenlaTec.Audio;
using ZenlaTec.Core;

namespace ZenlaTec.Tests;

public class AudioTests
{
    /// <summary>
    /// Left and Right are speaker ids, named for the channel each one's net is panned to by Mixer.
    /// </summary>
    static readonly Guid NetA = Guid.NewGuid(), NetB = Guid.NewGuid(), Org = Guid.NewGuid(), Left = Guid.NewGuid(), Right = Guid.NewGuid();

    /// <summary>A speech-like voice: 180 Hz with harmonics, swelling four times a second.</summary>
    internal static float[] Speech(int samples) => [.. Enumerable.Range(0, samples).Select(i =>
    {
        // The signal is built at 16 kHz, the encoder's rate, so t is in seconds; the envelope
        // swings between 0.2 and 1.0 and the three partials sum to at most 1.8, so no sample
        // exceeds 0.3 × 1.8 = 0.54.
        float t = i / 16000f;
        return 0.3f * (0.6f + 0.4f * MathF.Sin(MathF.Tau * 4 * t)) * (MathF.Sin(MathF.Tau * 180 * t) + 0.5f * MathF.Sin(MathF.Tau * 900 * t) + 0.3f * MathF.Sin(MathF.Tau * 2100 * t));
    })];

    /// <summary>
    /// Each frame is a consecutive 320-sample slice, which is 20 ms at 16 kHz, so the default of 5
    /// frames is 100 ms of speech. Sequences start at 1, and the speaker id is reused as the
    /// session id.
    /// </summary>
    static void Talk(RadioMixer mixer, Guid net, Guid speaker, int frames = 5)
    {
        var encoder = new RadioEncoder();
        var speech = Speech(320 * frames);
        for (int i = 0; i < frames; i++)
            mixer.Add(new(net, Org, speaker, speaker, (ulong)i + 1, encoder.Encode(speech[(i * 320)..((i + 1) * 320)])));
    }

    /// <summary>
    /// The buffer is read as interleaved stereo, with even indices left and odd indices right, so
    /// the 3200 floats are 1600 frames summed as squared energy per channel.
    /// </summary>
    static (float Left, float Right) Energy(RadioMixer mixer)
    {
        var buffer = new float[3200];
        mixer.Read(buffer, 0, buffer.Length);
        float left = 0, right = 0;
        for (int i = 0; i < buffer.Length; i += 2) { left += buffer[i] * buffer[i]; right += buffer[i + 1] * buffer[i + 1]; }
        return (left, right);
    }

    /// <summary>
    /// NetA is panned fully left (-1) and NetB fully right (1), both at unit gain, enabled and with
    /// the radio effect off; only NetA can be made the priority net. Both grants allow transmitting
    /// and neither is intercom.
    /// </summary>
    static RadioMixer Mixer(bool priority = false)
    {
        var mixer = new RadioMixer();
        mixer.SetCues(new(false, false));
        mixer.SetNets([new(NetA, "tenant", true, false), new(NetB, "tenant", true, false)]);
        mixer.Configure(NetA, new(1, -1, true, false, priority));
        mixer.Configure(NetB, new(1, 1, true, false));
        return mixer;
    }

    [Fact]
    public void MixerPlaysGrantedSpeakersPannedAndSilencesMutedOrUngranted()
    {
        var mixer = Mixer();
        var heard = new List<Guid>();
        mixer.Receiving += (_, speaker, _, _) => heard.Add(speaker);
        Talk(mixer, NetA, Left);
        var a = Energy(mixer);
        // Hard panning must leave the far channel at exactly zero, not merely quiet.
        Assert.True(a.Left > 1 && a.Right == 0);
        Talk(mixer, NetB, Right);
        var b = Energy(mixer);
        Assert.True(b.Right > 1 && b.Left == 0);
        // Distinct ignores how often each speaker was reported and keeps the order in which they
        // were first heard.
        Assert.Equal([Left, Right], heard.Distinct());

        mixer.MuteSpeaker(Org, Right, true);
        Talk(mixer, NetB, Right);
        // A fresh Guid is a net absent from SetNets, so Left's frames on it must add no sound,
        // just as muted Right's must not.
        Talk(mixer, Guid.NewGuid(), Left);
        Assert.Equal((0f, 0f), Energy(mixer));
        Assert.Equal([new MutedSpeaker(Org, Right)], mixer.MutedSpeakers());
    }

    [Fact]
    public void LivePriorityNetDucksTheOthers()
    {
        // Two fresh mixers differ only in NetA's priority flag. Both nets talk before the read, so
        // NetB's right-channel energy can be compared with and without a live priority net.
        float Other(bool priority)
        {
            var mixer = Mixer(priority);
            Talk(mixer, NetA, Left);
            Talk(mixer, NetB, Right);
            Assert.Equal(priority ? NetA : null, mixer.PriorityNet);
            return Energy(mixer).Right;
        }
        Assert.True(Other(true) < Other(false) * 0.6f);
    }

    [Fact]
    public void AdvanceToLatestSkipsStalledAudio()
    {
        var mixer = Mixer();
        Talk(mixer, NetA, Left);
        // Five 20 ms frames are queued first; after the skip, only the first 1280 floats of the
        // read may carry sound and the remaining 1920 must be exact zeros.
        mixer.AdvanceToLatest();
        var buffer = new float[3200];
        mixer.Read(buffer, 0, buffer.Length);
        Assert.Contains(buffer[..1280], s => s != 0);
        Assert.All(buffer[1280..], s => Assert.Equal(0, s));
    }

    [Fact]
    public void InvalidPresetThrowsAndKeepsEarlierSettings()
    {
        var mixer = Mixer();
        // A preset naming a net outside SetNets is refused even though its other net is valid.
        Assert.Throws<ArgumentException>(() => mixer.ApplyPreset(new(new(), new() { [NetA] = new(1, 0, true, true), [Guid.NewGuid()] = new(1, 0, true, true) })));
        Assert.Throws<ArgumentException>(() => mixer.ApplyPreset(new(new(Profile: "loud"), new() { [NetA] = new(1, 0, true, true) })));
        // A preset with null processing and no nets is refused as well; after all three refusals,
        // NetA's pan of -1 shows that nothing was changed.
        Assert.Throws<ArgumentException>(() => mixer.ApplyPreset(new(null, new())));
        Assert.Equal(-1, mixer.Settings()[NetA].Pan);
        // A valid preset replaces the whole net map rather than merging into it, so NetA is gone
        // and only NetB remains.
        mixer.ApplyPreset(new(new(), new() { [NetB] = new(0.5f, 0, true, true) }));
        Assert.Equal([NetB], mixer.Settings().Keys);
    }

    [Fact]
    public void EveryProfileColoursSpeechItsOwnWayAndDisabledPassesThrough()
    {
        var input = Speech(8000);
        string[] profiles = ["fleet", "clean", "flight", "deep-space", "tac-ha", "tac-gms", "tac-ssc", "tac-ipsn", "tac-horus"];
        // Each profile gets its own processor so no filter state carries over; each processes half
        // a second of the 16 kHz signal with noise and interference at 0.3.
        var outputs = profiles.Select(profile =>
        {
            var processor = new RadioProcessor();
            return input.Select(s => processor.Process(s, new(Profile: profile, Noise: 0.3f, Interference: 0.3f), false)).ToArray();
        }).ToArray();
        foreach (var output in outputs)
        {
            Assert.All(output, s => Assert.True(float.IsFinite(s) && MathF.Abs(s) <= 0.98f));
            // The mean absolute difference is the measure: each profile must stay finite and
            // within ±0.98, move more than 0.01 from the input, and differ from every other
            // profile by more than 0.001.
            Assert.True(Difference(output, input) > 0.01f);
        }
        for (int i = 0; i < outputs.Length; i++)
            for (int j = 0; j < i; j++) Assert.True(Difference(outputs[i], outputs[j]) > 0.001f, $"{profiles[i]} sounds like {profiles[j]}");
        var bypass = new RadioProcessor();
        Assert.Equal(input, input.Select(s => bypass.Process(s, new(Enabled: false), false)));
    }

    static float Difference(float[] a, float[] b) => a.Zip(b, (x, y) => MathF.Abs(x - y)).Average();

    /// <summary>
    /// Counts how many Next calls happen before finished turns true; a cue that starts finished
    /// gives 0.
    /// </summary>
    static int Length(Func<float> next, Func<bool> finished)
    {
        int n = 0;
        for (; !finished(); n++) next();
        return n;
    }

    [Fact]
    public void CuesHaveTheirLengthsAndRejectBadSettings()
    {
        foreach (var (sound, length) in new[] { ("digital", 1200), ("relay", 800), ("analog", 800) })
        {
            var cue = new RadioCue(new(Sound: sound), true, false);
            // The digital cue must last exactly 1200 samples, and the relay and analog cues 800
            // each.
            Assert.Equal(length, Length(cue.Next, () => cue.Finished));
        }
        // Built with the opposite flag pair, the tac-horus cue must still produce samples, but
        // every one of them must be zero.
        var tac = new RadioCue(new(Sound: "tac-horus"), false, true);
        var samples = new List<float>();
        while (!tac.Finished) samples.Add(tac.Next());
        Assert.NotEmpty(samples);
        Assert.All(samples, s => Assert.Equal(0, s));
        Assert.Throws<ArgumentException>(() => new RadioCue(new(Sound: "siren"), true, false));
        Assert.Throws<ArgumentException>(() => new RadioCue(new(Volume: 1.5f), true, false));

        var on = new RadioPowerCue(true);
        Assert.Equal(3840, Length(on.Next, () => on.Finished));
        var off = new RadioPowerCue(false);
        Assert.Equal(2880, Length(off.Next, () => off.Finished));
    }

    [Fact]
    public void PowerSoundsPlayOnceEachAndOffOnlyAfterOn()
    {
        // Ready is true only on its first call, and Off is true once after that.
        var sounds = new RadioPowerSounds();
        Assert.True(sounds.Ready(true, false));
        Assert.False(sounds.Ready(true, false));
        Assert.True(sounds.Off(true, false));
        Assert.False(sounds.Off(true, false));
        var muted = new RadioPowerSounds();
        // A Ready whose second argument is true gives false and uses up the one chance, so a later
        // plain Ready stays false.
        Assert.False(muted.Ready(true, true));
        Assert.False(muted.Ready(true, false));
        var never = new RadioPowerSounds();
        // Off before any Ready gives false and also blocks every later Ready.
        Assert.False(never.Off(true, false));
        Assert.False(never.Ready(true, false));
    }

    [Fact]
    public void TransmitGateArmsOnlyAfterARelease()
    {
        var gate = new TransmitGate();
        // A press counts only after the gate has seen a release, so the press at 100 gives false
        // and the one at 120 arms it.
        Assert.False(gate.Update(true, true, 100));
        Assert.False(gate.Update(false, true, 110));
        Assert.True(gate.Update(true, true, 120));
        // A polling gap disarms until the key is released again.
        Assert.False(gate.Update(true, true, 500));
        Assert.False(gate.Update(false, true, 510));
        Assert.True(gate.Update(true, true, 520));
        // A false second argument blocks transmitting even while the key is held.
        Assert.False(gate.Update(true, false, 530));
        gate.Update(false, true, 540);
        // Held from 550 in 200 ms polls, the gate stays true through 120350 and gives false at
        // 120750, so a hold is cut off at about two minutes.
        long now = 550;
        for (; now < 550 + 120_000; now += 200) Assert.True(gate.Update(true, true, now));
        Assert.False(gate.Update(true, true, now + 200));
    }

    [Fact]
    public void MicrophoneGainScalesClampsAndReportsPeak()
    {
        float[] samples = [0.25f, float.NaN, -0.9f];
        // At 200% gain, 0.25 becomes 0.5, NaN becomes 0, and -0.9 becomes -1.8, which is clamped
        // to -1; the peak is therefore 1.
        Assert.Equal(1, MicrophoneGain.Apply(samples, 200));
        Assert.Equal([0.5f, 0, -1], samples);
    }
}
