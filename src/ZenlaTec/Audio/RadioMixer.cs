/*
 * Mixes decoded Opus voice from several speakers and nets into one 16 kHz stereo float stream,
 * adding start and end cues, a power cue and a limiter. Add decodes each frame into a Receiver
 * keyed by speaker, net, session and org, and Read drains every receiver once per buffer, applying
 * processing, pan, gain and priority ducking. Configure and ApplyPreset reject nets, and Add and
 * TransmitCue ignore nets, that the last SetNets call did not grant. Every shared table is guarded
 * by _sync, and Read holds it for a whole buffer.
 */
using Concentus;
using NAudio.Wave;
using ZenlaTec.Core;

namespace ZenlaTec.Audio;

public sealed class RadioMixer : ISampleProvider
{
    /// <summary>
    /// Mixed equally into both channels, ignoring net gain; cleared when finished, cancelled or on
    /// Clear.
    /// </summary>
    private RadioPowerCue? _powerCue;
    private readonly object _sync = new();
    /// <summary>
    /// Separate keys let one speaker on two nets, or in a new session, decode independently; Add
    /// caps the count at 16.
    /// </summary>
    private readonly Dictionary<(Guid Speaker, Guid Net, Guid Session, Guid Org), Receiver> _receivers = [];
    /// <summary>
    /// Capped at 128 entries by MuteSpeaker.
    /// </summary>
    private readonly HashSet<MutedSpeaker> _mutedSpeakers = [];
    /// <summary>
    /// Nets without an entry fall back to a default NetAudio in Cue and Read, but never qualify as
    /// the priority net.
    /// </summary>
    private readonly Dictionary<Guid, NetAudio> _settings = [];
    /// <summary>
    /// Key presence is the grant check; the value is passed to each receiver's processor.
    /// </summary>
    private readonly Dictionary<Guid, bool> _intercom = [];
    /// <summary>
    /// Limiter gain that persists across Read calls, so recovery after a loud peak spans buffers.
    /// </summary>
    private float _limiter = 1f;
    private RadioProcessing _processing = new();
    private RadioCueSettings _cues = new();
    /// <summary>
    /// Each cue keeps its net so it follows that net's gain, pan and ducking, and is dropped when
    /// the net is revoked; at most 16.
    /// </summary>
    private readonly List<(Guid Net, bool Transmit, RadioCue Cue)> _playingCues = [];
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(16000, 2);
    public RadioMixer() => TacComSounds.Prepare();
    public void CancelPowerCue() { lock (_sync) _powerCue = null; }
    public void PowerCue(bool on) { lock (_sync) _powerCue = new(on); }
    /// <summary>
    /// Validation runs before locking, so rejected settings change nothing; clearing stops cues
    /// started under the old settings.
    /// </summary>
    public void SetCues(RadioCueSettings settings)
    {
        settings.Validate();
        lock (_sync) { _cues = settings; _playingCues.Clear(); }
    }
    /// <summary>
    /// Caller must hold _sync. A net's own Cues replace sound and volume, but receive or transmit
    /// cues play only if both the global and the per-net flag allow them. When 16 cues are playing,
    /// the oldest is dropped.
    /// </summary>
    private void Cue(Guid net, bool transmit, bool end)
    {
        var n = _settings.GetValueOrDefault(net) ?? new(1, 0, true, true);
        var cues = n.Cues ?? _cues;
        if (!n.Enabled || n.Gain == 0 || cues.Volume == 0 || !(transmit ? _cues.Transmit && cues.Transmit : _cues.Receive && cues.Receive)) return;
        if (_playingCues.Count >= 16) _playingCues.RemoveAt(0);
        _playingCues.Add((net, transmit, new(cues, transmit, end)));
    }
    public void TransmitCue(Guid net, bool end) { lock (_sync) if (_intercom.ContainsKey(net)) Cue(net, true, end); }
    /// <summary>
    /// Each receiver's processor is reset so it restarts under the new settings.
    /// </summary>
    public void SetProcessing(RadioProcessing settings)
    {
        settings.Validate();
        lock (_sync)
        {
            _processing = settings;
            foreach (var receiver in _receivers.Values) receiver.Processor.Reset();
        }
    }
    /// <summary>
    /// Returns a snapshot of the table, not the live dictionary.
    /// </summary>
    public IReadOnlyDictionary<Guid, NetAudio> Settings() { lock (_sync) return new Dictionary<Guid, NetAudio>(_settings); }
    /// <summary>
    /// Raised for each accepted frame with org, speaker, net and that frame's peak.
    /// </summary>
    public event Action<Guid, Guid, Guid, float>? Receiving;
    /// <summary>
    /// Largest absolute output sample of the last Read buffer, after limiting.
    /// </summary>
    public float Peak { get; private set; }
    public Guid? PriorityNet { get { lock (_sync) return ActivePriorityNet(); } }
    public MutedSpeaker[] MutedSpeakers() { lock (_sync) return [.. _mutedSpeakers]; }
    /// <summary>
    /// Unmuting an unknown speaker does nothing; re-muting a listed one is allowed even at the cap.
    /// Muting drops the speaker's receivers at once, discarding queued audio with no end cue.
    /// </summary>
    public void MuteSpeaker(Guid orgId, Guid profileId, bool muted)
    {
        if (orgId == Guid.Empty || profileId == Guid.Empty) throw new ArgumentException("Invalid speaker.");
        lock (_sync)
        {
            var speaker = new MutedSpeaker(orgId, profileId);
            if (!muted) { _mutedSpeakers.Remove(speaker); return; }
            if (_mutedSpeakers.Count >= 128 && !_mutedSpeakers.Contains(speaker)) throw new InvalidOperationException("Too many muted speakers.");
            _mutedSpeakers.Add(speaker);
            var keys = _receivers.Keys.Where(key => key.Org == orgId && key.Speaker == profileId).ToArray();
            foreach (var key in keys) _receivers.Remove(key);
        }
    }
    /// <summary>
    /// Caller must hold _sync. A net qualifies when its settings are priority, enabled and above
    /// zero gain, and one of its receivers is active with a packet in the last 350 ms. The
    /// emergency net wins at once; otherwise the first match in dictionary order is returned.
    /// </summary>
    private Guid? ActivePriorityNet()
    {
        var now = Environment.TickCount64;
        Guid? res = null;
        foreach (var (key, receiver) in _receivers)
            if (_settings.GetValueOrDefault(key.Net) is { Priority: true, Enabled: true, Gain: > 0 } && receiver.Active && now - receiver.LastPacket <= 350)
                if (key.Net == VoiceProtocol.EmergencyNetId) return key.Net;
                else if (res == null) res = key.Net;
        return res;
    }
    /// <summary>
    /// Receivers, settings and cues of nets missing from grants are removed, and the grant table is
    /// rebuilt; with duplicate ids the last Intercom flag wins.
    /// </summary>
    public void SetNets(NetGrant[] grants)
    {
        lock (_sync)
        {
            var allowed = grants.Select(n => n.Id).ToHashSet();
            foreach (var key in _receivers.Keys.Where(k => !allowed.Contains(k.Net)).ToArray()) _receivers.Remove(key);
            foreach (var net in _settings.Keys.Where(k => !allowed.Contains(k)).ToArray()) _settings.Remove(net);
            _playingCues.RemoveAll(cue => !allowed.Contains(cue.Net));
            _intercom.Clear();
            foreach (var n in grants) _intercom[n.Id] = n.Intercom;
        }
    }
    /// <summary>
    /// Gain must lie in 0..2 and Pan in -1..1; IsFinite rejects NaN and infinities first.
    /// </summary>
    public void Configure(Guid net, NetAudio audio)
    {
        if (!float.IsFinite(audio.Gain) || audio.Gain is < 0 or > 2 || !float.IsFinite(audio.Pan) || audio.Pan is < -1 or > 1)
            throw new ArgumentException("Invalid audio setting.");
        audio.Processing?.Validate();
        audio.Cues?.Validate();
        lock (_sync) { if (!_intercom.ContainsKey(net)) throw new ArgumentException("Net unavailable."); _settings[net] = audio; }
    }
    /// <summary>
    /// Every entry is checked before any state changes, so a bad preset keeps the old settings. On
    /// success all net settings are replaced, so nets absent from the preset revert to defaults.
    /// </summary>
    public void ApplyPreset(ReceivePreset preset)
    {
        if (preset.Processing == null || preset.Nets is not { Count: <= 13 }) throw new ArgumentException("Invalid receive preset.");
        preset.Processing.Validate();
        lock (_sync)
        {
            foreach (var (net, audio) in preset.Nets)
                if (!_intercom.ContainsKey(net) || audio == null || !float.IsFinite(audio.Gain)
                    || audio.Gain is < 0 or > 2 || !float.IsFinite(audio.Pan) || audio.Pan is < -1 or > 1)
                    throw new ArgumentException("Invalid net setting.");
            foreach (var audio in preset.Nets.Values) audio.Processing?.Validate();
            foreach (var audio in preset.Nets.Values) audio.Cues?.Validate();
            _settings.Clear();
            foreach (var (net, audio) in preset.Nets) _settings[net] = audio;
            _processing = preset.Processing;
            foreach (var receiver in _receivers.Values) receiver.Processor.Reset();
        }
    }
    /// <summary>
    /// Receivers silent for over 1500 ms are expired before the 16-receiver cap is checked, freeing
    /// their slots. A receive cue plays when a receiver turns active.
    /// </summary>
    public void Add(VoiceFrame frame)
    {
        float peak;
        lock (_sync)
        {
            if (!_intercom.ContainsKey(frame.NetId) || _mutedSpeakers.Count != 0 && _mutedSpeakers.Contains(new(frame.OrgId, frame.SpeakerId))) return;
            var now = Environment.TickCount64;
            var expired = _receivers.Where(p => now - p.Value.LastPacket > 1500).Select(p => p.Key).ToArray();
            foreach (var old in expired) _receivers.Remove(old);
            var key = (frame.SpeakerId, frame.NetId, frame.SessionId, frame.OrgId);
            if (!_receivers.TryGetValue(key, out var receiver))
            {
                if (_receivers.Count >= 16) return;
                _receivers.Add(key, receiver = new());
            }
            // Repeated, older or undecodable frames stop here, raising no cue and no event.
            if (!receiver.Add(frame, now)) return;
            if (!receiver.Active) { receiver.Active = true; Cue(frame.NetId, false, false); }
            peak = receiver.LastPeak;
        }
        // Invoked after the lock is released, so handler time does not hold up Read.
        Receiving?.Invoke(frame.OrgId, frame.SpeakerId, frame.NetId, peak);
    }
    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    /// <summary>
    /// Drops all audio and cues at once, with no end cues.
    /// </summary>
    public void Clear()
    {
        lock (_sync) { _receivers.Clear(); _playingCues.Clear(); _powerCue = null; }
    }
    /// <summary>
    /// Skips audio queued while output stalled: each receiver keeps only its newest 640 samples.
    /// </summary>
    public void AdvanceToLatest()
    {
        // At 16 kHz, 640 mono samples are 40 ms.
        lock (_sync) foreach (var receiver in _receivers.Values) receiver.Trim(640);
    }
    /// <summary>
    /// Fills and returns the whole buffer even in silence, mixing receivers, then net cues, then
    /// the power cue, then limiting.
    /// </summary>
    public int Read(Span<float> buffer)
    {
        int count = buffer.Length;
        if ((count & 1) != 0) throw new ArgumentException("Stereo sample count required.");
        buffer.Clear();
        lock (_sync)
        {
            var priority = ActivePriorityNet();
            foreach (var item in _receivers)
            {
                var settings = _settings.GetValueOrDefault(item.Key.Net) ?? new(1, 0, true, true);
                // While another net has priority, this one targets a quarter of its gain.
                float attenuation = priority != null && priority != item.Key.Net ? .25f : 1;
                // Equal-power pan: Pan 0 gives both sides sqrt(.5), about 0.707, times gain; Pan
                // -1 gives left 1 and right 0.
                float gain = settings.Gain,
                    left = MathF.Sqrt((1 - settings.Pan) * .5f) * gain,
                    right = MathF.Sqrt((1 + settings.Pan) * .5f) * gain;
                var receiver = item.Value;
                // An active receiver with an empty queue and no packet for over 220 ms ends: its
                // processor resets and an end cue plays.
                if (receiver.Active && receiver.Empty && Environment.TickCount64 - receiver.LastPacket > 220)
                {
                    receiver.Active = false; receiver.Processor.Reset(); Cue(item.Key.Net, false, true);
                }
                // An active but drained receiver keeps running on zeros from Next, so DuckGain
                // keeps moving.
                if (!receiver.Empty || receiver.Active) for (int i = 0; i < count; i += 2)
                    {
                        float s = receiver.Next();
                        // One-pole smoothing that ducks faster than it recovers: from 1 toward .25
                        // the first step gives 1 - .75 × .006 = .9955.
                        receiver.DuckGain += (attenuation - receiver.DuckGain) * (attenuation < receiver.DuckGain ? 6e-3f : 1e-3f);
                        // Disabled nets still drain their queue, so audio does not pile up.
                        if (!settings.Enabled) continue;
                        // A net's own Processing is used only while the global processing is
                        // enabled.
                        if (settings.RadioEffect) s = receiver.Processor.Process(s, _processing.Enabled ? settings.Processing ?? _processing : _processing, _intercom.GetValueOrDefault(item.Key.Net));
                        buffer[i] += s * left * receiver.DuckGain;
                        buffer[i + 1] += s * right * receiver.DuckGain;
                    }
            }
            // Cues take the ducking step at once, and keep advancing even when their net is
            // disabled.
            foreach (var cue in _playingCues)
            {
                var settings = _settings.GetValueOrDefault(cue.Net) ?? new(1, 0, true, true);
                var gain = settings.Gain * (priority != null && priority != cue.Net ? .25f : 1);
                float left = MathF.Sqrt((1 - settings.Pan) * .5f) * gain,
                    right = MathF.Sqrt((1 + settings.Pan) * .5f) * gain;
                for (int i = 0; i < count; i += 2)
                {
                    float s = cue.Cue.Next();
                    if (settings.Enabled) { buffer[i] += s * left; buffer[i + 1] += s * right; }
                }
            }
            _playingCues.RemoveAll(cue => cue.Cue.Finished);
            if (_powerCue is { } power)
            {
                for (int i = 0; i < count; i += 2)
                {
                    float s = power.Next();
                    buffer[i] += s;
                    buffer[i + 1] += s;
                }
                if (power.Finished) _powerCue = null;
            }
            // When a stereo pair exceeds .93 the gain drops at once to bring it to .93, then
            // recovers by 0.1% of the gap per pair; a clamp at ±.98 follows. Example: amplitude
            // 1.86 sets the gain to .5.
            Peak = 0;
            for (int i = 0; i < count; i += 2)
            {
                var amplitude = Math.Max(Math.Abs(buffer[i]), Math.Abs(buffer[i + 1]));
                var target = amplitude > .93f ? .93f / amplitude : 1;
                _limiter = target < _limiter ? target : _limiter * .999f + target * .001f;
                buffer[i] = Math.Clamp(buffer[i] * _limiter, -.98f, .98f);
                buffer[i + 1] = Math.Clamp(buffer[i + 1] * _limiter, -.98f, .98f);
                Peak = Math.Max(Peak, Math.Max(Math.Abs(buffer[i]), Math.Abs(buffer[i + 1])));
            }
        }
        return count;
    }
    /// <summary>
    /// Decodes one speaker's Opus frames into a queue of mono samples, rejecting frames whose
    /// sequence is not newer.
    /// </summary>
    private sealed class Receiver
    {
        private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(16000, 1);
        private readonly Queue<float> _samples = new(1920);
        private bool _sequenceSet;
        private ulong _lastSequence;
        public bool Active { get; set; }
        public RadioProcessor Processor { get; } = new();
        public float DuckGain { get; set; } = 1;
        public bool Empty => _samples.Count == 0;
        public long LastPacket { get; private set; }
        public float LastPeak { get; private set; }
        /// <summary>
        /// Returns true only when a frame with a higher sequence decodes to exactly 320 samples, 20
        /// ms at 16 kHz.
        /// </summary>
        public bool Add(VoiceFrame frame, long now)
        {
            if (_sequenceSet && frame.Sequence <= _lastSequence) return false;
            Span<float> pcm = stackalloc float[320];
            try
            {
                // When frames were skipped and the last packet came within 80 ms, one concealment
                // frame from empty input fills the gap, however many frames are missing.
                if (_sequenceSet && frame.Sequence > _lastSequence + 1 && now - LastPacket < 80)
                {
                    int n = _decoder.Decode([], pcm, pcm.Length, false);
                    for (int i = 0; i < n; i++) _samples.Enqueue(pcm[i]);
                }
                // On rejection, sequence and timestamps stay unchanged, though concealment samples
                // may already be queued.
                if (_decoder.Decode(frame.Opus, pcm, pcm.Length, false) != 320) return false;
                LastPeak = 0;
                foreach (var raw in pcm)
                {
                    // Non-finite samples become 0; others are clamped to -1..1.
                    var v = float.IsFinite(raw) ? Math.Clamp(raw, -1, 1) : 0;
                    _samples.Enqueue(v);
                    LastPeak = Math.Max(LastPeak, Math.Abs(v));
                }
                // Keeps at most 1600 samples, 100 ms, dropping the oldest to bound delay.
                Trim(1600);
                _sequenceSet = true;
                _lastSequence = frame.Sequence;
                LastPacket = now;
                return true;
            }
            catch (Exception ex) when (ex is OpusException or ArgumentException) { return false; }
        }
        /// <summary>
        /// An empty queue yields silence.
        /// </summary>
        public float Next() => _samples.TryDequeue(out var value) ? value : 0;
        public void Trim(int keep) { while (_samples.Count > keep) _samples.Dequeue(); }
    }
}
