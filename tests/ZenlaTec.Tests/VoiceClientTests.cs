/*
 * Tests VoiceClient directly against a StandInVoiceServer that each test instance starts on port
 * 0, so the system picks a free loopback port. The server reads server.json from the test output
 * folder and adds 25 extra participants granted Ops, giving roster paging enough names.
 * EngineTests reuses the same config and net ids. Every call shares one 20 second token, and
 * Dispose stops the server.
 */
using System.Text.Json;
using ZenlaTec.Core;
using ZenlaTec.VoiceServer;

namespace ZenlaTec.Tests;

/// <summary>VoiceClient against the voice server stand-in on a free loopback port.</summary>
public sealed class VoiceClientTests : IDisposable
{
    internal static readonly Guid Ops = new("a1000000-0000-0000-0000-000000000001"), Keyed = new("a1000000-0000-0000-0000-000000000003");
    internal static readonly ServerConfig Config = JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "server.json")), VoiceProtocol.Json)!;
    /// <summary>
    /// Each extra participant has ticket crew-i, fresh org and profile ids, a name from "Crew 00"
    /// to "Crew 24", and an Ops grant with its flag false.
    /// </summary>
    readonly StandInVoiceServer _server = new(Config with
    {
        Participants = [.. Config.Participants, .. Enumerable.Range(0, 25).Select(i => new ParticipantConfig($"crew-{i}", Guid.NewGuid(), Guid.NewGuid(), $"Crew {i:00}", [new(Ops, false)]))]
    }, 0);
    /// <summary>
    /// xUnit constructs the class anew for each test, so this countdown bounds the whole test.
    /// </summary>
    readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

    Task<VoiceClient> Connect(string ticket) => VoiceClient.ConnectAsync($"127.0.0.1:{_server.Port}", ticket, null, _ct);

    [Fact]
    public async Task FrameReachesTheOtherSessionStampedWithItsSender()
    {
        await using var alice = await Connect("alice-ticket");
        await using var bob = await Connect("bob-ticket");
        // The send time is stamped 200 before now, and the client counts that frame as late.
        await alice.SendAsync(Ops, [1, 2, 3], _ct, Environment.TickCount64 - 200);
        var frame = await bob.Frames.ReadAsync(_ct);
        var sender = Config.Participants[0];
        // The first frame of a session carries sequence 1, and the receiver sees the sender's org,
        // profile and session ids.
        Assert.Equal((Ops, sender.OrgId, sender.ProfileId, alice.State.SessionId, 1UL), (frame.NetId, frame.OrgId, frame.SpeakerId, frame.SessionId, frame.Sequence));
        Assert.Equal([1, 2, 3], frame.Opus);
        Assert.Equal(1, alice.LateFrames);
        // Bob's peer list holds only Alice, not Bob himself.
        Assert.Equal("Alice", Assert.Single(bob.State.Peers).Name);
        Assert.True(await alice.ProbeAsync(_ct) >= 0 && alice.RoundTripMs >= 0 && await alice.ProbeMediaAsync(_ct) >= 0);
        Assert.Equal("tcp", alice.Transport);

        var closed = new TaskCompletionSource();
        // The handler is registered before the server goes down, so the lost connection is caught
        // whenever it is reported.
        alice.StateChanged += _ => { if (!alice.Connected) closed.TrySetResult(); };
        _server.Dispose();
        await bob.DisposeAsync();
        await alice.DisposeAsync();
        await closed.Task.WaitAsync(_ct);
        // Once the client is disconnected, the frame channel is empty and completed.
        Assert.False(alice.Frames.TryRead(out _));
        Assert.True(alice.Frames.Completion.IsCompleted);
    }

    [Fact]
    public async Task SecondTalkerIsToldTheNetIsBusy()
    {
        await using var alice = await Connect("alice-ticket");
        await using var bob = await Connect("bob-ticket");
        var busy = new TaskCompletionSource<Guid?>();
        bob.StateChanged += state => { if (state.BusyNetId != null) busy.TrySetResult(state.BusyNetId); };
        await alice.SendAsync(Ops, [1], _ct, Environment.TickCount64);
        // Bob reads Alice's frame first, so Alice is known to be talking before Bob sends on the
        // same net.
        await bob.Frames.ReadAsync(_ct);
        await bob.SendAsync(Ops, [2], _ct, Environment.TickCount64);
        Assert.Equal(Ops, await busy.Task.WaitAsync(_ct));
    }

    [Fact]
    public async Task RosterFiltersByNameAndPages()
    {
        await using var alice = await Connect("alice-ticket");
        var first = await alice.RosterAsync(Ops, "crew", 0, _ct);
        var second = await alice.RosterAsync(Ops, "CREW", 1, _ct);
        // Matching ignores case, and pages hold 20: 25 matches give 20 peers on page 0 and 5 on
        // page 1.
        Assert.Equal((25, 20, 25, 5), (first.Total, first.Peers.Length, second.Total, second.Peers.Length));
        Assert.Equal("Bob", Assert.Single((await alice.RosterAsync(Ops, "bo", 0, _ct)).Peers).Name);
        // Alice has no Keyed grant, so the roster request for it is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => alice.RosterAsync(Keyed, null, 0, _ct));
    }

    [Fact]
    public async Task FrequencyKeyGrantsItsNetAndAWrongKeyFails()
    {
        await using var bob = await Connect("bob-ticket");
        // A wrong key throws and grants nothing. The right key adds Keyed as a transmit net, and a
        // null net and key remove it again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bob.SetFrequencyKeyAsync(Keyed, "guess", _ct));
        Assert.DoesNotContain(bob.State.Nets, n => n.Id == Keyed);
        await bob.SetFrequencyKeyAsync(Keyed, "ember-7", _ct);
        Assert.Contains(bob.State.Nets, n => n.Id == Keyed && n.CanTransmit);
        Assert.Equal(Keyed, bob.FrequencyKeyNetId);
        await bob.SetFrequencyKeyAsync(null, null, _ct);
        Assert.DoesNotContain(bob.State.Nets, n => n.Id == Keyed);
        Assert.Null(bob.FrequencyKeyNetId);
    }

    [Fact]
    public async Task RefusedTicketThrowsVoiceAuthException()
        => await Assert.ThrowsAsync<VoiceAuthException>(() => Connect("stolen-ticket"));

    [Fact]
    public async Task RenewalMovesExpiryAndAParticipantSwitchTakesTheirGrants()
    {
        await using var alice = await Connect("alice-ticket");
        var expires = alice.State.ExpiresAt;
        // The short delay lets the renewed expiry come out strictly later.
        await Task.Delay(5);
        await alice.RenewAsync("alice-ticket", _ct);
        Assert.True(alice.State.ExpiresAt > expires);
        await Assert.ThrowsAsync<InvalidOperationException>(() => alice.RenewAsync("bob-ticket", _ct));
        // Switching to another participant's ticket replaces the grants: the expected transmit
        // flags are false, then true.
        await alice.SelectParticipantAsync(null, "carol-ticket", null, _ct);
        Assert.Equal([false, true], alice.State.Nets.Select(n => n.CanTransmit));
    }

    public void Dispose() => _server.Dispose();
}
