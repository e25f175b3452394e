/*
 * Runs the native engine as separate processes and talks to them the way the desktop app does: one
 * JSON request per stdin line, tagged with a requestId, with JSON replies and events read back
 * from stdout. A background task queues every stdout line in a channel. Send matches a reply by
 * its requestId, while Next picks events by predicate and discards whatever it skips. A
 * StandInVoiceServer built from the shared VoiceClientTests config carries the sessions. WAV files
 * named in environment variables feed the microphone and capture the speaker.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ZenlaTec.Core;
using ZenlaTec.VoiceServer;

namespace ZenlaTec.Tests;

/// <summary>The engine as the desktop app runs it: a process driven through stdin and stdout.</summary>
public sealed class EngineTests
{
    /// <summary>
    /// Walks up from the test output folder to the first folder holding ZenlaTec.slnx. Reaching the
    /// filesystem root gives null, and the static initializer then throws.
    /// </summary>
    static readonly string Root = Up(AppContext.BaseDirectory) ?? throw new DirectoryNotFoundException();
    static string? Up(string? dir) => dir == null || File.Exists(Path.Combine(dir, "ZenlaTec.slnx")) ? dir : Up(Path.GetDirectoryName(dir));

    /// <summary>
    /// The JSON is written by hand; the doubled braces are literal braces inside the interpolated
    /// string.
    /// </summary>
    static string Connect(StandInVoiceServer server, string ticket) => $"{{\"kind\":\"connect\",\"endpoint\":\"127.0.0.1:{server.Port}\",\"ticket\":\"{ticket}\"}}";

    /// <summary>A second of 440 Hz for the microphone stand-in, and where the speaker stand-in is to write.</summary>
    static (string Tone, string Speaker) Wavs()
    {
        // Each call gets its own temp folder, so two engines never share a speaker file. The tone
        // is mono 16000 Hz at gain 0.4, so it peaks near 0.4; the tests accept a speaker peak
        // above 0.1.
        string folder = Directory.CreateTempSubdirectory().FullName, tone = Path.Combine(folder, "tone.wav");
        WaveFileWriter.CreateWaveFile16(tone, new SignalGenerator(16000, 1) { Frequency = 440, Gain = 0.4 }.Take(TimeSpan.FromSeconds(1)));
        return (tone, Path.Combine(folder, "speaker.wav"));
    }

    /// <summary>The speaker stand-in flushes as it plays, so its file can be read while it still writes.</summary>
    static float Peak(string wav)
    {
        using var reader = new WaveFileReader(new FileStream(wav, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var played = new float[reader.SampleCount * reader.WaveFormat.Channels];
        reader.ToSampleProvider().Read(played);
        return played.Max(MathF.Abs);
    }

    sealed class Engine
    {
        readonly Process _process;
        readonly Channel<JsonElement> _lines = Channel.CreateUnbounded<JsonElement>();

        public Engine(params (string Name, string Value)[] environment)
        {
            // Each engine gets a session of its own, as on its own desktop, so each may hold the radio.
            var start = new ProcessStartInfo("setsid", ["dotnet", Path.Combine(AppContext.BaseDirectory, "ZenlaTecNative.dll")])
            { RedirectStandardInput = true, RedirectStandardOutput = true };
            // Points the native library search at the repo's stubs/input/bin, so the engine loads
            // the input libraries found there.
            start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "input", "bin");
            // The caller's variables are applied last and can override anything set above.
            foreach (var (name, value) in environment) start.Environment[name] = value;
            _process = Process.Start(start)!;
            // Each stdout line is parsed as one JSON document. At end of output the channel is
            // completed, so a pending read ends with ChannelClosedException instead of hanging.
            _ = Task.Run(async () =>
            {
                while (await _process.StandardOutput.ReadLineAsync() is { } line) _lines.Writer.TryWrite(JsonDocument.Parse(line).RootElement);
                _lines.Writer.Complete();
            });
        }

        /// <summary>
        /// Lines that fail the predicate are consumed and lost, so a wanted event must be awaited
        /// before anything after it is read. The 30 second limit covers the whole wait and ends in
        /// OperationCanceledException.
        /// </summary>
        public async Task<JsonElement> Next(Func<JsonElement, bool> match)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            while (true) if (await _lines.Reader.ReadAsync(timeout.Token) is var line && match(line)) return line;
        }

        public async Task<JsonElement> Send(string line)
        {
            var id = Guid.NewGuid();
            // The id is inserted right after the opening brace, so every request must start with
            // '{' and carry another property: {"kind":"state"} becomes
            // {"requestId":"…","kind":"state"}.
            await _process.StandardInput.WriteLineAsync(line.Insert(1, $"\"requestId\":\"{id}\","));
            return await Next(reply => reply.TryGetProperty("requestId", out var of) && of.ToString() == id.ToString());
        }

        public async Task<JsonElement> Ok(string line)
        {
            var reply = await Send(line);
            // The reply text serves as the failure message, so an unexpected refusal shows its
            // error in the test output.
            Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
            return reply.GetProperty("result");
        }

        public async Task<string?> Refused(string line)
        {
            var reply = await Send(line);
            Assert.False(reply.GetProperty("ok").GetBoolean());
            return reply.GetProperty("error").GetString();
        }

        public async Task<int> CloseAsync()
        {
            // Closing stdin is the signal for the engine to shut down. The tests expect exit code
            // 0 within 30 seconds.
            _process.StandardInput.Close();
            await _process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            return _process.ExitCode;
        }
    }

    [Fact]
    public async Task OneEngineTalksAndTheOtherHearsIt()
    {
        using var server = new StandInVoiceServer(VoiceClientTests.Config, 0);
        var (tone, speaker) = Wavs();
        // Only Alice reads the tone as her microphone and only Bob writes the speaker file, so
        // that file shows what Bob's engine played.
        var alice = new Engine(("ZENLATEC_MICROPHONE", tone));
        var bob = new Engine(("ZENLATEC_SPEAKER", speaker));

        Assert.Equal("Connect first.", await bob.Refused("{\"kind\":\"state\"}"));
        // Nothing is expected to accept on loopback port 1. The engine answers with a failure and
        // stays usable for the next request.
        await bob.Refused("{\"kind\":\"connect\",\"endpoint\":\"127.0.0.1:1\",\"ticket\":\"bob-ticket\"}");
        // The connect result reports the transmit net, which for Bob's ticket is Ops.
        Assert.Equal(VoiceClientTests.Ops.ToString(), (await bob.Ok(Connect(server, "bob-ticket"))).GetProperty("transmitNet").GetString());
        await alice.Ok(Connect(server, "alice-ticket"));
        // Devices restarted while muted: the microphone must still open once Alice unmutes.
        await alice.Ok("{\"kind\":\"mute\",\"enabled\":true}");
        await alice.Ok("{\"kind\":\"configure\",\"settings\":{\"inputDevice\":\"stand-in-microphone\"}}");
        await alice.Ok("{\"kind\":\"mute\",\"enabled\":false}");
        // The talk gate opens only once it has seen the button up after unmuting.
        await Task.Delay(300);

        var alicesProfile = VoiceClientTests.Config.Participants[0].ProfileId.ToString();
        // The wait starts before the talk loop and is the only reader of Bob's lines until it is
        // awaited, so no other Next call can drop the receiving event.
        var heard = bob.Next(line => line.TryGetProperty("event", out var kind) && kind.GetString() == "receiving" && line.GetProperty("profileId").GetString() == alicesProfile);
        // The app repeats ptt while the button is held.
        for (int i = 0; i < 300 && !heard.IsCompleted; i++)
        {
            await alice.Ok("{\"kind\":\"ptt\",\"enabled\":true}");
            await Task.Delay(50);
        }
        await heard;
        // The extra half second gives received audio time to reach the speaker file before both
        // engines close.
        await Task.Delay(500);
        var exits = await Task.WhenAll(alice.CloseAsync(), bob.CloseAsync());
        Assert.Equal([0, 0], exits);
        Assert.True(Peak(speaker) > 0.1f);
    }

    [Fact]
    public async Task EachSessionCommandAnswersAndShowsInState()
    {
        using var server = new StandInVoiceServer(VoiceClientTests.Config, 0);
        var engine = new Engine();
        string ops = VoiceClientTests.Ops.ToString(), intercom = "a1000000-0000-0000-0000-000000000002", keyed = VoiceClientTests.Keyed.ToString();
        var bob = VoiceClientTests.Config.Participants[1];
        Task<JsonElement> State() => engine.Ok("{\"kind\":\"state\"}");
        await engine.Ok(Connect(server, "alice-ticket"));

        // Directions are sorted before comparing, so reply order does not matter. Exactly one
        // input and one output device are expected.
        Assert.Equal(["input", "output"], (await engine.Ok("{\"kind\":\"devices\"}")).EnumerateArray().Select(d => d.GetProperty("direction").GetString()).Order());
        await engine.Ok("{\"kind\":\"configure\",\"settings\":{\"inputVolumePercent\":40}}");
        Assert.Equal(40, (await State()).GetProperty("settings").GetProperty("inputVolumePercent").GetInt32());

        await engine.Ok($"{{\"kind\":\"select\",\"netId\":\"{intercom}\"}}");
        // Keyed cannot be selected until a frequency key for it has been accepted.
        Assert.Equal("Not authorized for this channel.", await engine.Refused($"{{\"kind\":\"select\",\"netId\":\"{keyed}\"}}"));
        await engine.Ok("{\"kind\":\"mute\",\"enabled\":true}");
        await engine.Ok("{\"kind\":\"deafen\",\"enabled\":true}");
        var state = await State();
        Assert.Equal((intercom, true, true), (state.GetProperty("transmitNet").GetString(), state.GetProperty("muted").GetBoolean(), state.GetProperty("deafened").GetBoolean()));

        // Revocation pauses talking once; input-capture resumes it, so the next revocation is an edge again.
        var revoke = $"{{\"kind\":\"revoke\",\"netIds\":[\"{ops}\"]}}";
        Assert.True((await engine.Ok(revoke)).GetBoolean());
        Assert.False((await engine.Ok(revoke)).GetBoolean());
        await engine.Ok("{\"kind\":\"input-capture\",\"enabled\":false}");
        Assert.True((await engine.Ok(revoke)).GetBoolean());

        // An accepted key adds Keyed to the nets and records it as the frequency-key net. A wrong
        // key afterwards is refused with its own message.
        await engine.Ok($"{{\"kind\":\"frequency-key\",\"frequencyKey\":{{\"netId\":\"{keyed}\",\"key\":\"ember-7\"}}}}");
        state = await State();
        Assert.Equal(keyed, state.GetProperty("frequencyKeyNetId").GetString());
        Assert.Contains(keyed, state.GetProperty("nets").EnumerateArray().Select(n => n.GetProperty("id").GetString()));
        Assert.Equal("Wrong frequency key.", await engine.Refused($"{{\"kind\":\"frequency-key\",\"frequencyKey\":{{\"netId\":\"{keyed}\",\"key\":\"ember-8\"}}}}"));

        // The query matches part of a name regardless of case: "car" finds only Carol among the
        // Ops peers.
        var roster = await engine.Ok($"{{\"kind\":\"roster\",\"netId\":\"{ops}\",\"query\":\"car\",\"page\":0}}");
        Assert.Equal("Carol", Assert.Single(roster.GetProperty("peers").EnumerateArray()).GetProperty("name").GetString());
        // Both probes return a whole number; only that it is not negative is checked.
        Assert.True((await engine.Ok("{\"kind\":\"probe\"}")).GetInt64() >= 0 && (await engine.Ok("{\"kind\":\"probe-media\"}")).GetInt64() >= 0);
        await engine.Ok("{\"kind\":\"renew\",\"ticket\":\"alice-ticket\"}");
        // Renewal accepts the session's own ticket and refuses another participant's.
        Assert.Equal("The ticket was refused.", await engine.Refused("{\"kind\":\"renew\",\"ticket\":\"bob-ticket\"}"));

        await engine.Ok($"{{\"kind\":\"net-audio\",\"netId\":\"{ops}\",\"audio\":{{\"gain\":0.5,\"pan\":-1,\"enabled\":true,\"radioEffect\":false}}}}");
        Assert.Equal(-1, (await State()).GetProperty("netAudio").GetProperty(ops).GetProperty("pan").GetSingle());
        // A preset replaces every net's audio.
        await engine.Ok($"{{\"kind\":\"preset\",\"preset\":{{\"processing\":{{\"profile\":\"tac-ha\"}},\"nets\":{{\"{intercom}\":{{\"gain\":1,\"pan\":1,\"enabled\":true,\"radioEffect\":true}}}}}}}}");
        await engine.Ok($"{{\"kind\":\"mute-speaker\",\"orgId\":\"{bob.OrgId}\",\"profileId\":\"{bob.ProfileId}\",\"enabled\":true}}");
        state = await State();
        Assert.Equal("tac-ha", state.GetProperty("settings").GetProperty("processing").GetProperty("profile").GetString());
        // After the preset, netAudio holds only the intercom entry, so the Ops settings from the
        // earlier net-audio call are gone.
        Assert.Equal([intercom], state.GetProperty("netAudio").EnumerateObject().Select(net => net.Name));
        Assert.Equal(bob.ProfileId.ToString(), Assert.Single(state.GetProperty("mutedSpeakers").EnumerateArray()).GetProperty("profileId").GetString());

        // Switching to Bob's ticket takes his grants in their order, sets transmit to Ops and
        // clears the frequency-key net.
        await engine.Ok($"{{\"kind\":\"select-participant\",\"netId\":\"{ops}\",\"ticket\":\"bob-ticket\"}}");
        state = await State();
        Assert.Equal((ops, JsonValueKind.Null), (state.GetProperty("transmitNet").GetString(), state.GetProperty("frequencyKeyNetId").ValueKind));
        Assert.Equal(bob.Grants.Select(g => g.NetId.ToString()), state.GetProperty("nets").EnumerateArray().Select(n => n.GetProperty("id").GetString()));

        await engine.Ok("{\"kind\":\"disconnect\"}");
        // After disconnect the process keeps answering, so it can still exit cleanly.
        Assert.Equal("Connect first.", await engine.Refused("{\"kind\":\"state\"}"));
        Assert.Equal(0, await engine.CloseAsync());
    }

    [Fact]
    public async Task LocalCheckPlaysARecordedClipOnlyWhileDisconnected()
    {
        using var server = new StandInVoiceServer(VoiceClientTests.Config, 0);
        var (tone, speaker) = Wavs();
        var engine = new Engine(("ZENLATEC_MICROPHONE", tone), ("ZENLATEC_SPEAKER", speaker));
        const string play = "{\"kind\":\"local-check\",\"action\":\"play\",\"dry\":true}";

        // play needs a recorded clip. record returns a positive number, and play answers with a
        // value that must fall between 3500 and 4000.
        Assert.Equal("No local clip is loaded.", await engine.Refused(play));
        Assert.True((await engine.Ok("{\"kind\":\"local-check\",\"action\":\"record\"}")).GetSingle() > 0);
        Assert.InRange((await engine.Ok(play)).GetInt32(), 3500, 4000);
        // One second gives playback time to reach the speaker file before its peak is read.
        await Task.Delay(1000);
        Assert.True(Peak(speaker) > 0.1f);
        await engine.Ok("{\"kind\":\"local-check\",\"action\":\"clear\"}");
        Assert.Equal("No local clip is loaded.", await engine.Refused(play));

        await engine.Ok(Connect(server, "alice-ticket"));
        // While connected, the local check is refused.
        await engine.Refused("{\"kind\":\"local-check\",\"action\":\"sample\"}");
        // power-off ends the session as disconnect does, but the process keeps answering and still
        // exits with 0.
        await engine.Ok("{\"kind\":\"power-off\"}");
        Assert.Equal("Connect first.", await engine.Refused("{\"kind\":\"state\"}"));
        Assert.Equal(0, await engine.CloseAsync());
    }
}
