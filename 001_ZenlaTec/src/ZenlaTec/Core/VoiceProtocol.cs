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
