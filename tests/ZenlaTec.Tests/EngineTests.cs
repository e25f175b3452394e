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
    static readonly string Root = Up(AppContext.BaseDirectory) ?? throw new DirectoryNotFoundException();
    static string? Up(string? dir) => dir == null || File.Exists(Path.Combine(dir, "ZenlaTec.slnx")) ? dir : Up(Path.GetDirectoryName(dir));

    sealed class Engine
    {
        readonly Process _process;
        readonly Channel<JsonElement> _lines = Channel.CreateUnbounded<JsonElement>();

        public Engine(params (string Name, string Value)[] environment)
        {
            // Each engine gets a session of its own, as on its own desktop, so each may hold the radio.
            var start = new ProcessStartInfo("setsid", ["dotnet", Path.Combine(AppContext.BaseDirectory, "ZenlaTecNative.dll")])
            { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "input", "bin");
            foreach (var (name, value) in environment) start.Environment[name] = value;
            _process = Process.Start(start)!;
            _ = Task.Run(async () =>
            {
                while (await _process.StandardOutput.ReadLineAsync() is { } line) _lines.Writer.TryWrite(JsonDocument.Parse(line).RootElement);
                _lines.Writer.Complete();
            });
        }

        public async Task<JsonElement> Next(Func<JsonElement, bool> match)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            while (true) if (await _lines.Reader.ReadAsync(timeout.Token) is var line && match(line)) return line;
        }

        public async Task<JsonElement> Send(string line)
        {
            var id = Guid.NewGuid();
            await _process.StandardInput.WriteLineAsync(line.Replace("{", $"{{\"requestId\":\"{id}\",", StringComparison.Ordinal).Replace(",}", "}"));
            return await Next(reply => reply.TryGetProperty("requestId", out var of) && of.ToString() == id.ToString());
        }

        public async Task<int> CloseAsync()
        {
            _process.StandardInput.Close();
            await _process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            return _process.ExitCode;
        }
    }

    [Fact]
    public async Task OneEngineTalksAndTheOtherHearsIt()
    {
        using var server = new StandInVoiceServer(VoiceClientTests.Config, 0);
        string folder = Directory.CreateTempSubdirectory().FullName, tone = Path.Combine(folder, "tone.wav"), speaker = Path.Combine(folder, "speaker.wav");
        WaveFileWriter.CreateWaveFile16(tone, new SignalGenerator(16000, 1) { Frequency = 440, Gain = 0.4 }.Take(TimeSpan.FromSeconds(1)));
        var alice = new Engine(("ZENLATEC_MICROPHONE", tone));
        var bob = new Engine(("ZENLATEC_SPEAKER", speaker));
        var connect = $"{{\"kind\":\"connect\",\"endpoint\":\"127.0.0.1:{server.Port}\",\"ticket\":\"%\"}}";

        Assert.Equal("Connect first.", (await bob.Send("{\"kind\":\"state\"}")).GetProperty("error").GetString());
        Assert.False((await bob.Send("{\"kind\":\"connect\",\"endpoint\":\"127.0.0.1:1\",\"ticket\":\"bob-ticket\"}")).GetProperty("ok").GetBoolean());
        var joined = await bob.Send(connect.Replace("%", "bob-ticket"));
        Assert.Equal(VoiceClientTests.Ops.ToString(), joined.GetProperty("result").GetProperty("transmitNet").GetString());
        Assert.True((await alice.Send(connect.Replace("%", "alice-ticket"))).GetProperty("ok").GetBoolean());

        var alicesProfile = VoiceClientTests.Config.Participants[0].ProfileId.ToString();
        var heard = bob.Next(line => line.TryGetProperty("event", out var kind) && kind.GetString() == "receiving" && line.GetProperty("profileId").GetString() == alicesProfile);
        // The app repeats ptt while the button is held.
        for (int i = 0; i < 300 && !heard.IsCompleted; i++)
        {
            Assert.True((await alice.Send("{\"kind\":\"ptt\",\"enabled\":true}")).GetProperty("ok").GetBoolean());
            await Task.Delay(50);
        }
        await heard;
        await Task.Delay(500);
        var exits = await Task.WhenAll(alice.CloseAsync(), bob.CloseAsync());
        Assert.Equal([0, 0], exits);

        using var reader = new WaveFileReader(speaker);
        var played = new float[reader.SampleCount * reader.WaveFormat.Channels];
        reader.ToSampleProvider().Read(played);
        Assert.True(played.Max(MathF.Abs) > 0.1f);
    }
}
