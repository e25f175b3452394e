/*
 * Defines the message shape that tells the native engine what to do: a Kind names the operation, a
 * RequestId tags it, and every other field is optional and filled only for operations that use it.
 */
using System.Text.Json.Serialization;
using ZenlaTec.Audio;
using ZenlaTec.Core;

namespace ZenlaTec.Native;

/// <summary>
/// Only Kind and RequestId are required; Dry defaults to false and every other field defaults to
/// null.
/// </summary>
public sealed record EngineCommand(
    string Kind,
    Guid RequestId,
    string? Endpoint = null,
    string? Ticket = null,
    Guid? NetId = null,
    Guid[]? NetIds = null,
    bool? Enabled = null,
    AudioSettings? Settings = null,
    NetAudio? Audio = null,
    MediaBundle? Media = null,
    ReceivePreset? Preset = null,
    string? Action = null,
    bool Dry = false,
    Guid? OrgId = null,
    Guid? ProfileId = null,
    string? Query = null,
    int? Page = null,
    ParticipantWorkerSettings? Participant = null,
    string? Text = null,
    string? Fingerprint = null,
    ParticipantAccount? Account = null,
    long? Revision = null,
    FrequencyKeySelection? FrequencyKey = null);
