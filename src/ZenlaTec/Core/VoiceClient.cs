using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;

namespace ZenlaTec.Core;

/// <summary>
/// One session with the voice server over a TCP connection of JSON lines. State is replaced by each
/// ServerControl that arrives; Frames carries what the server relays and completes with the link.
/// </summary>
public sealed class VoiceClient : IAsyncDisposable
{
    private readonly TcpClient _tcp;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _write = new(1);
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<VoiceMessage>> _pending = new();
    private readonly Channel<VoiceFrame> _frames = Channel.CreateUnbounded<VoiceFrame>(new() { SingleWriter = true });
    private readonly Task _read;
    private long _sequence, _lateFrames;
    private volatile bool _connected = true;

    private VoiceClient(TcpClient tcp, StreamReader reader, StreamWriter writer, ServerControl state)
    {
        (_tcp, _reader, _writer, State) = (tcp, reader, writer, state);
        _read = ReadAsync();
    }

    public ServerControl State { get; private set; }
    public bool Connected => _connected;
    public string Transport => "tcp";
    public long? RoundTripMs { get; private set; }
    public long LateFrames => Interlocked.Read(ref _lateFrames);
    public Guid? FrequencyKeyNetId { get; private set; }
    public ChannelReader<VoiceFrame> Frames => _frames.Reader;
    public event Action<ServerControl>? StateChanged;

    /// <summary>
    /// Connects to "host:port" and sends the ticket; a refusal throws VoiceAuthException.
    /// </summary>
    public static async Task<VoiceClient> ConnectAsync(string endpoint, string ticket, MediaBundle? media, CancellationToken ct)
    {
        int colon = endpoint.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(endpoint[(colon + 1)..], out int port)) throw new ArgumentException("Choose a voice endpoint as host:port.");
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(endpoint[..colon], port, ct);
            var reader = new StreamReader(tcp.GetStream());
            var writer = new StreamWriter(tcp.GetStream());
            await writer.WriteLineAsync(JsonSerializer.Serialize(new VoiceMessage("hello", Ticket: ticket), VoiceProtocol.Json).AsMemory(), ct);
            await writer.FlushAsync(ct);
            var answer = await reader.ReadLineAsync(ct) is { } line ? JsonSerializer.Deserialize<VoiceMessage>(line, VoiceProtocol.Json) : null;
            if (answer?.Control is not { } state) throw new VoiceAuthException(answer?.Error ?? "The voice server refused the ticket.");
            return new(tcp, reader, writer, state);
        }
        catch { tcp.Dispose(); throw; }
    }

    /// <summary>
    /// Sends one frame; the sequence only rises, and a frame sent over 80 ms after its capture
    /// (epoch, in Environment.TickCount64) counts as late.
    /// </summary>
    public Task SendAsync(Guid net, byte[] opus, CancellationToken ct, long epoch)
    {
        if (Environment.TickCount64 - epoch > 80) Interlocked.Increment(ref _lateFrames);
        var frame = new VoiceFrame(net, Guid.Empty, Guid.Empty, State.SessionId, (ulong)Interlocked.Increment(ref _sequence), opus);
        return WriteAsync(new("frame", Frame: frame), ct);
    }

    public async Task<long> ProbeAsync(CancellationToken ct)
    {
        long start = Environment.TickCount64;
        await RequestAsync(new("probe"), ct);
        RoundTripMs = Environment.TickCount64 - start;
        return RoundTripMs.Value;
    }

    /// <summary>
    /// The server answers this probe on its frame relay path, so it measures the media route.
    /// </summary>
    public async Task<long> ProbeMediaAsync(CancellationToken ct)
    {
        long start = Environment.TickCount64;
        await RequestAsync(new("probe-media"), ct);
        return Environment.TickCount64 - start;
    }

    /// <summary>
    /// A key grants its net; a null key clears the key and its grant.
    /// </summary>
    public async Task SetFrequencyKeyAsync(Guid? net, string? key, CancellationToken ct)
    {
        await RequestAsync(new("frequency-key", NetId: net, Key: key), ct);
        FrequencyKeyNetId = key is null ? null : net;
    }

    public async Task<ChannelRoster> RosterAsync(Guid net, string? query, int page, CancellationToken ct)
        => (await RequestAsync(new("roster", NetId: net, Query: query, Page: page), ct)).Roster!;

    public Task RenewAsync(string ticket, CancellationToken ct, MediaBundle? media = null)
        => RequestAsync(new("renew", Ticket: ticket), ct);

    /// <summary>
    /// The connection becomes the ticket's participant, whose grants replace the key's.
    /// </summary>
    public async Task SelectParticipantAsync(Guid? net, string? ticket, MediaBundle? media, CancellationToken ct)
    {
        await RequestAsync(new("select-participant", NetId: net, Ticket: ticket), ct);
        FrequencyKeyNetId = null;
    }

    private async Task<VoiceMessage> RequestAsync(VoiceMessage request, CancellationToken ct)
    {
        var id = Guid.NewGuid();
        var reply = new TaskCompletionSource<VoiceMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = reply;
        try
        {
            if (!_connected) throw new IOException("The voice connection is closed.");
            await WriteAsync(request with { RequestId = id }, ct);
            var answer = await reply.Task.WaitAsync(ct);
            return answer.Error is null ? answer : throw new InvalidOperationException(answer.Error);
        }
        finally { _pending.TryRemove(id, out _); }
    }

    private async Task WriteAsync(VoiceMessage message, CancellationToken ct)
    {
        await _write.WaitAsync(ct);
        try
        {
            await _writer.WriteLineAsync(JsonSerializer.Serialize(message, VoiceProtocol.Json).AsMemory(), ct);
            await _writer.FlushAsync(ct);
        }
        finally { _write.Release(); }
    }

    private async Task ReadAsync()
    {
        try
        {
            while (await _reader.ReadLineAsync() is { } line)
            {
                var message = JsonSerializer.Deserialize<VoiceMessage>(line, VoiceProtocol.Json);
                if (message?.Frame is { } frame && message.Kind == "frame") _frames.Writer.TryWrite(frame);
                else if (message?.Control is { } control)
                {
                    State = control;
                    StateChanged?.Invoke(control);
                }
                else if (message?.RequestId is { } id && _pending.TryGetValue(id, out var reply)) reply.TrySetResult(message);
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or JsonException) { }
        // The link is gone: no frame follows, open requests fail, and listeners see it once.
        _connected = false;
        _frames.Writer.TryComplete();
        foreach (var reply in _pending.Values) reply.TrySetException(new IOException("The voice connection closed."));
        StateChanged?.Invoke(State);
    }

    public async ValueTask DisposeAsync()
    {
        _tcp.Dispose();
        await _read;
    }
}
