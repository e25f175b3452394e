/*
 * Runs a line-based JSON command loop over standard input and output. Each command is dispatched
 * by its Kind, and the reply echoes its RequestId. Session events are written to the same output
 * as unsolicited lines. _session and _ownership are set together by a successful connect and
 * cleared together by release, so session commands need a prior connect. The local audio check
 * lives for the whole process and works without a connection. End of input releases with
 * power-off, then disposes the check.
 */
using System.Text;
using System.Text.Json;
using ZenlaTec.Core;

namespace ZenlaTec.Native;

public static class Program
{
    /// <summary>
    /// Guards standard output so each serialized reply or event is written as one whole line, even
    /// when session event handlers emit alongside command replies.
    /// </summary>
    private static readonly object Output = new();
    private static readonly LocalAudioCheck Check = new();
    /// <summary>
    /// Non-null only between a successful connect and the next release, always together with
    /// _ownership.
    /// </summary>
    private static AudioSession? _session;
    private static RadioAudioOwnership? _ownership;

    /// <summary>
    /// Every session command except connect, devices and local-check goes through here, so it
    /// answers ok:false with "Connect first." while disconnected.
    /// </summary>
    private static AudioSession Session => _session ?? throw new InvalidOperationException("Connect first.");

    /// <summary>
    /// One EngineCommand per line in, one reply per command out; a failing line answers ok:false and
    /// the next is read. End of input powers the radio off.
    /// </summary>
    public static async Task<int> Main()
    {
        while (true)
        {
            // Declared outside the try so the catch can echo the RequestId; it stays null when the
            // line fails to parse, so that error reply carries no id.
            EngineCommand? command = null;
            try
            {
                // A null line means end of input, which leaves the loop and powers off.
                if (await ReadLineAsync(CancellationToken.None) is not { } line) break;
                // Blank lines get no reply at all.
                if (string.IsNullOrWhiteSpace(line)) continue;
                command = JsonSerializer.Deserialize<EngineCommand>(line, VoiceProtocol.Json) ?? throw new InvalidDataException("Empty radio request.");
                Emit(new { command.RequestId, Ok = true, Result = await RunAsync(command) });
            }
            catch (Exception error) { Emit(new { command?.RequestId, Ok = false, Error = error.Message }); }
        }
        await ReleaseAsync(power: true);
        Check.Dispose();
        return 0;
    }

    private static async Task<object?> RunAsync(EngineCommand c)
    {
        var ct = CancellationToken.None;
        switch (c.Kind)
        {
            case "connect": return await ConnectAsync(c);
            // Reading Session makes these commands fail with "Connect first." instead of quietly
            // succeeding when nothing is connected.
            case "disconnect" or "power-off": _ = Session; await ReleaseAsync(c.Kind == "power-off"); return null;
            case "state": return Session.Snapshot();
            case "devices": return AudioSession.Devices();
            case "configure": await Session.ConfigureAsync(c.Settings ?? new()); return null;
            case "select": Session.Select(c.NetId!.Value); return null;
            case "mute": Session.Mute(c.Enabled == true); return null;
            case "deafen": Session.Deafen(c.Enabled == true); return null;
            case "ptt": Session.ManualPtt(c.Enabled == true); return null;
            case "input-capture": Session.InputCapture(c.Enabled == true); return null;
            case "revoke": return Session.PauseForRevocation(c.NetIds ?? []);
            case "preset": Session.ApplyPreset(c.Preset!); return null;
            case "net-audio": Session.NetAudio(c.NetId!.Value, c.Audio!); return null;
            case "mute-speaker": Session.MuteSpeaker(c.OrgId ?? Guid.Empty, c.ProfileId ?? Guid.Empty, c.Enabled == true); return null;
            case "frequency-key": await Session.SetFrequencyKeyAsync(c.FrequencyKey, ct); return null;
            case "probe": return await Session.ProbeAsync(ct);
            case "probe-media": return await Session.ProbeMediaAsync(ct);
            case "roster": return await Session.RosterAsync(c.NetId!.Value, c.Query, c.Page ?? 0, ct);
            case "renew": await Session.RenewAsync(c.Ticket!, ct, c.Media); return null;
            case "select-participant": await Session.SelectParticipantAsync(c.NetId, c.Ticket, c.Media, ct); return null;
            // A local-check with any other Action falls through to the default case and is
            // rejected.
            case "local-check" when c.Action == "record": return await Check.RecordAsync(c.Settings ?? new(), ct);
            case "local-check" when c.Action == "sample": Check.LoadBuiltInSample(); return null;
            case "local-check" when c.Action == "play": return Check.Play(c.Settings ?? new(), c.Dry);
            case "local-check" when c.Action == "clear": Check.Clear(); return null;
            default: throw new ArgumentException("Unknown radio request.");
        }
    }

    /// <summary>
    /// The session holds the machine's radio audio from its start until disconnect or power-off.
    /// </summary>
    private static async Task<EngineState> ConnectAsync(EngineCommand c)
    {
        if (_session != null) throw new InvalidOperationException("Disconnect first.");
        // Ownership is taken before any network work, so a second running instance fails fast with
        // RadioInUseException.
        var ownership = RadioAudioOwnership.Acquire();
        AudioSession? session = null;
        try
        {
            var client = await VoiceClient.ConnectAsync(c.Endpoint ?? "", c.Ticket ?? "", c.Media, CancellationToken.None);
            // Until the session is built it does not hold the client, so a constructor failure
            // disposes the client here.
            try { session = new AudioSession(client, c.Settings ?? new()); }
            catch { await client.DisposeAsync(); throw; }
            // These handlers emit lines with an Event field and no RequestId.
            session.Changed += state => Emit(new { Event = "state", State = state });
            session.Receiving += (org, profile, net, peak) => Emit(new { Event = "receiving", OrgId = org, ProfileId = profile, NetId = net, Peak = peak });
            session.Levels += (input, output) => Emit(new { Event = "levels", Input = input, Output = output });
            // The fields are assigned only after devices start, so a failed start leaves the
            // program disconnected.
            await session.RestartDevicesAsync();
            (_session, _ownership) = (session, ownership);
            return session.Snapshot();
        }
        catch
        {
            // Undoes a partial connect and releases ownership, then rethrows so Main answers
            // ok:false.
            if (session != null) await session.DisposeAsync();
            ownership.Dispose();
            throw;
        }
    }

    private static async Task ReleaseAsync(bool power)
    {
        // The fields are cleared before teardown is awaited, so a failing power-off or dispose
        // still leaves the program disconnected. The finally still releases ownership.
        var (session, ownership) = (_session, _ownership);
        (_session, _ownership) = (null, null);
        try { if (session != null) await (power ? session.PowerOffAsync() : session.DisposeAsync()); }
        finally { ownership?.Dispose(); }
    }

    /// <summary>
    /// Reads one char at a time and drops '\r'. For example, "ab\r\n" yields "ab". A line over 32 *
    /// 1024 = 32768 chars throws, and Main reports that as ok:false.
    /// </summary>
    private static async Task<string?> ReadLineAsync(CancellationToken ct)
    {
        var buffer = new StringBuilder();
        var one = new char[1];
        while (await Console.In.ReadAsync(one.AsMemory(), ct) != 0)
        {
            if (one[0] == '\n') return buffer.ToString();
            if (one[0] != '\r') buffer.Append(one[0]);
            if (buffer.Length > 32 * 1024) throw new InvalidDataException("Radio request too large.");
        }
        // An unterminated final line is still returned. Null only signals that no characters
        // remained.
        return buffer.Length == 0 ? null : buffer.ToString();
    }

    private static void Emit(object value)
    {
        lock (Output) Console.WriteLine(JsonSerializer.Serialize(value, VoiceProtocol.Json));
    }

}
