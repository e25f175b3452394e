/*
 * Immutable records for display: EngineState gathers connection, grants, peers, transmit and mute
 * flags, audio peaks, latency figures, settings and per-net audio into one value, and DeviceChoice
 * names an audio device by id, name and direction.
 */
using ZenlaTec.Audio;
using ZenlaTec.Core;

namespace ZenlaTec.Native;

/// <summary>
/// What the app shows of a session, taken by AudioSession.Snapshot.
/// </summary>
public sealed record EngineState(
    bool Connected,
    string Transport,
    Guid SessionId,
    DateTimeOffset ExpiresAt,
    NetGrant[] Nets,
    VoicePeer[] Peers,
    Guid? TransmitNet,
    bool Transmitting,
    bool Muted,
    bool Deafened,
    float InputPeak,
    float OutputPeak,
    string Status,
    AudioSettings Settings,
    IReadOnlyDictionary<Guid, NetAudio> NetAudio,
    bool Busy,
    bool Conflicted,
    long? RoundTripMs,
    long LateFrames,
    Guid? PriorityNet,
    MutedSpeaker[] MutedSpeakers,
    Guid? FrequencyKeyNetId);

public sealed record DeviceChoice(string Id, string Name, string Direction);
