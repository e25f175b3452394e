/*
 * Plain records: per-net receive settings, a preset pairing processing with per-net settings, and
 * the organisation and profile pair naming a muted speaker.
 */
namespace ZenlaTec.Audio;

public sealed record NetAudio(float Gain, float Pan, bool Enabled, bool RadioEffect, bool Priority = false,
    RadioProcessing? Processing = null, RadioCueSettings? Cues = null);

public sealed record ReceivePreset(RadioProcessing? Processing, Dictionary<Guid, NetAudio?>? Nets);

public sealed record MutedSpeaker(Guid OrgId, Guid ProfileId);
