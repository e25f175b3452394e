// Stand-in for the voice server, which is not part of this project. It authenticates tickets from
// its config, sends each session its ServerControl, relays frames between the sessions granted a
// net and answers the control requests, on 127.0.0.1 only.
// Usage: dotnet run --project stubs/VoiceServer -- <port> <config.json>
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ZenlaTec.Core;

namespace ZenlaTec.VoiceServer;

public sealed record NetConfig(Guid Id, string Scope, bool Intercom, string? FrequencyKey = null);
public sealed record GrantConfig(Guid NetId, bool CanTransmit);
public sealed record ParticipantConfig(string Ticket, Guid OrgId, Guid ProfileId, string Name, GrantConfig[] Grants);
public sealed record ServerConfig(NetConfig[] Nets, ParticipantConfig[] Participants);

public sealed class StandInVoiceServer : IDisposable
{
    const int PageSize = 20;
    private readonly ServerConfig _config;
    private readonly TcpListener _listener;
    private readonly object _sync = new();
    private readonly List<Session> _sessions = [];
    /// <summary>Who last sent a frame on each net, and when.</summary>
    private readonly Dictionary<Guid, (Session Talker, long At)> _talking = [];

    public StandInVoiceServer(ServerConfig config, int port)
    {
        _config = config;
        _listener = new(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public int Port { get; }

    public static async Task Main(string[] args)
    {
        var config = JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(args[1]), VoiceProtocol.Json)!;
        using var server = new StandInVoiceServer(config, int.Parse(args[0]));
        Console.WriteLine($"Voice server stand-in on 127.0.0.1:{server.Port}");
        await Task.Delay(Timeout.Infinite);
    }

    private async Task AcceptAsync()
    {
        try { while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync()); }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    private ParticipantConfig? Find(string? ticket) => _config.Participants.FirstOrDefault(p => p.Ticket == ticket);

    private NetGrant[] Grants(Session session)
    {
        var grants = session.Participant.Grants.Select(g => (Net: _config.Nets.First(n => n.Id == g.NetId), g.CanTransmit));
        if (_config.Nets.FirstOrDefault(n => n.Id == session.KeyNet) is { } keyed) grants = grants.Append((keyed, true));
        return [.. grants.Select(g => new NetGrant(g.Net.Id, g.Net.Scope, g.CanTransmit, g.Net.Intercom))];
    }

    private ServerControl Control(Session session, Guid? busy = null)
    {
        lock (_sync)
            return new(session.Id, session.ExpiresAt, Grants(session),
                [.. _sessions.Where(s => s != session).Select(s => new VoicePeer(s.Participant.OrgId, s.Participant.ProfileId, s.Participant.Name))], busy);
    }

    private async Task SendControlsAsync(Session[] sessions)
    {
        foreach (var session in sessions) await session.SendAsync(new("control", Control: Control(session)));
    }

    private Session[] Others(Session session) { lock (_sync) return [.. _sessions.Where(s => s != session)]; }

    private async Task ServeAsync(TcpClient tcp)
    {
        using var _ = tcp;
        using var reader = new StreamReader(tcp.GetStream());
        var session = new Session(new StreamWriter(tcp.GetStream()));
        try
        {
            var hello = await reader.ReadLineAsync() is { } first ? JsonSerializer.Deserialize<VoiceMessage>(first, VoiceProtocol.Json) : null;
            if (hello?.Kind != "hello" || Find(hello.Ticket) is not { } participant)
            {
                await session.SendAsync(new("reply", Error: "The ticket was refused."));
                return;
            }
            session.Participant = participant;
            session.ExpiresAt = DateTimeOffset.UtcNow.AddHours(1);
            // The newcomer hears its own control first, before any relayed frame.
            await session.SendAsync(new("control", Control: Control(session)));
            lock (_sync) _sessions.Add(session);
            await SendControlsAsync(Others(session));
            while (await reader.ReadLineAsync() is { } line)
                if (JsonSerializer.Deserialize<VoiceMessage>(line, VoiceProtocol.Json) is { } message)
                    await HandleAsync(session, message);
        }
        catch (Exception error) when (error is IOException or JsonException) { }
        finally
        {
            bool joined;
            lock (_sync) joined = _sessions.Remove(session);
            if (joined) await SendControlsAsync(Others(session));
        }
    }

    private async Task HandleAsync(Session session, VoiceMessage message)
    {
        string? error = null;
        ChannelRoster? roster = null;
        switch (message.Kind)
        {
            case "frame" or "probe-media":
                await RelayAsync(session, message);
                return;
            case "probe":
                break;
            case "roster" when message.NetId is { } net && Grants(session).Any(n => n.Id == net) && message.Page is null or >= 0:
                var named = _config.Participants
                    .Where(p => p.Grants.Any(g => g.NetId == net) && p.Name.Contains(message.Query ?? "", StringComparison.OrdinalIgnoreCase))
                    .Select(p => new VoicePeer(p.OrgId, p.ProfileId, p.Name)).ToArray();
                int page = message.Page ?? 0;
                roster = new(net, page, named.Length, [.. named.Skip(page * PageSize).Take(PageSize)]);
                break;
            case "frequency-key" when message.Key is null || _config.Nets.Any(n => n.Id == message.NetId && n.FrequencyKey == message.Key):
                session.KeyNet = message.Key is null ? null : message.NetId;
                await session.SendAsync(new("control", Control: Control(session)));
                break;
            case "frequency-key":
                error = "Wrong frequency key.";
                break;
            case "renew" when Find(message.Ticket) is { } renewed && renewed.OrgId == session.Participant.OrgId && renewed.ProfileId == session.Participant.ProfileId:
                session.ExpiresAt = DateTimeOffset.UtcNow.AddHours(1);
                await session.SendAsync(new("control", Control: Control(session)));
                break;
            case "select-participant" when Find(message.Ticket) is { } chosen:
                session.Participant = chosen;
                session.KeyNet = null;
                await session.SendAsync(new("control", Control: Control(session)));
                await SendControlsAsync(Others(session));
                break;
            case "renew" or "select-participant":
                error = "The ticket was refused.";
                break;
            default:
                error = message.Kind == "roster" ? "Channel unavailable." : "Unknown request.";
                break;
        }
        await session.SendAsync(new("reply", message.RequestId, Roster: roster, Error: error));
    }

    /// <summary>
    /// A frame goes to every other session granted its net, stamped with its sender; while another
    /// session talked on the net within 300 ms, the frame is dropped and its sender told the net is
    /// busy. Media probes are answered here, on the same path.
    /// </summary>
    private async Task RelayAsync(Session from, VoiceMessage message)
    {
        if (message.Frame is not { } frame)
        {
            await from.SendAsync(new("reply", message.RequestId));
            return;
        }
        Session[] to = [];
        bool busy = false;
        lock (_sync)
        {
            long now = Environment.TickCount64;
            if (!Grants(from).Any(n => n.Id == frame.NetId && n.CanTransmit)) return;
            if (_talking.TryGetValue(frame.NetId, out var talk) && talk.Talker != from && _sessions.Contains(talk.Talker) && now - talk.At <= 300) busy = true;
            else
            {
                _talking[frame.NetId] = (from, now);
                to = [.. _sessions.Where(s => s != from && Grants(s).Any(n => n.Id == frame.NetId))];
            }
        }
        if (busy) await from.SendAsync(new("control", Control: Control(from, frame.NetId)));
        var stamped = frame with { OrgId = from.Participant.OrgId, SpeakerId = from.Participant.ProfileId, SessionId = from.Id };
        foreach (var session in to) await session.SendAsync(new("frame", Frame: stamped));
    }

    public void Dispose() => _listener.Stop();

    private sealed class Session(StreamWriter writer)
    {
        private readonly SemaphoreSlim _write = new(1);
        public Guid Id { get; } = Guid.NewGuid();
        public ParticipantConfig Participant { get; set; } = null!;
        public Guid? KeyNet { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }

        /// <summary>
        /// A peer that has gone away only loses its own messages.
        /// </summary>
        public async Task SendAsync(VoiceMessage message)
        {
            await _write.WaitAsync();
            try
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(message, VoiceProtocol.Json));
                await writer.FlushAsync();
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException) { }
            finally { _write.Release(); }
        }
    }
}
