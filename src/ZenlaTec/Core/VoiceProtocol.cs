using System.Text.Json;

namespace ZenlaTec.Core;

public static class VoiceProtocol
{
    /// <summary>
    /// camelCase JSON for the wire and the engine's output lines alike.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static readonly Guid EmergencyNetId = new("5f0c2a7e-3b1d-4c9a-9e0f-000000000911");
}

public sealed record NetGrant(Guid Id, string Scope, bool CanTransmit, bool Intercom);

public sealed record VoiceFrame(Guid NetId, Guid OrgId, Guid SpeakerId, Guid SessionId, ulong Sequence, byte[] Opus);

public sealed record VoicePeer(Guid OrgId, Guid ProfileId, string Name);

public sealed record ServerControl(Guid SessionId, DateTimeOffset ExpiresAt, NetGrant[] Nets, VoicePeer[] Peers, Guid? BusyNetId);

public sealed record ChannelRoster(Guid NetId, int Page, int Total, VoicePeer[] Peers);

public sealed record FrequencyKeySelection(Guid NetId, string Key);

// The engine passes these through; no member of them is read yet.
public sealed record MediaBundle;
public sealed record ParticipantWorkerSettings;
public sealed record ParticipantAccount;

public sealed class VoiceAuthException(string message = "Not authorized for this channel.") : UnauthorizedAccessException(message);

/// <summary>
/// One wire message in either direction, one JSON line each; Kind selects it and the other fields
/// stay null unless that kind uses them. A request's answer is a "reply" with its RequestId and,
/// when refused, an Error.
/// </summary>
public sealed record VoiceMessage(
    string Kind,
    Guid? RequestId = null,
    string? Ticket = null,
    Guid? NetId = null,
    string? Key = null,
    string? Query = null,
    int? Page = null,
    VoiceFrame? Frame = null,
    ServerControl? Control = null,
    ChannelRoster? Roster = null,
    string? Error = null);
