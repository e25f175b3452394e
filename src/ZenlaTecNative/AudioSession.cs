/*
 * Runs one voice radio session: it plays received frames through a mixer, captures and encodes
 * microphone audio, and decides from input bindings, mute, deafen and server state when to
 * transmit. The constructor starts four background loops that run until StopAsync cancels _stop.
 * One feeds received frames from the client into the mixer; a 10 ms poll drives the router and
 * transmit gate; a 500 ms loop re-applies deafen and advances the mixer; and a sender drains
 * encoded frames to the client. Audio devices are opened separately by RestartDevicesAsync, and
 * until that succeeds the session reports device-unavailable and cannot transmit. Transmit state
 * is guarded by _stateSync, the capture pipeline by _captureSync.
 */
using System.Buffers;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ZenlaTec.Audio;
using ZenlaTec.Core;

namespace ZenlaTec.Native;

public sealed class AudioSession : IAsyncDisposable
{
    private readonly VoiceClient _client;
    private readonly RadioMixer _mixer = new();
    private readonly RadioEncoder _encoder = new();
    private readonly RadioPowerSounds _powerSounds = new();
    private readonly TransmitGate _gate = new();
    private readonly object _stateSync = new();
    /// <summary>
    /// Guards the capture pipeline fields; Capture takes this lock and then _stateSync inside it,
    /// so taking them in the reverse order elsewhere could deadlock.
    /// </summary>
    private readonly object _captureSync = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Admits one RestartDevicesAsync at a time so two restarts cannot interleave opening and
    /// tearing down devices.
    /// </summary>
    private readonly SemaphoreSlim _devices = new(1);
    /// <summary>
    /// Encoded frames waiting for SendAsync, tagged with their net and the tick count at encoding;
    /// with room for four 20 ms frames and DropOldest, a stalled sender keeps about 80 ms queued
    /// and discards the oldest first.
    /// </summary>
    private readonly Channel<(Guid Net, byte[] Frame, long Epoch)> _outgoing;
    /// <summary>
    /// One 20 ms frame at 16 kHz mono (320 samples), filled across Capture calls; _pcmCount tracks
    /// how many samples are already in it.
    /// </summary>
    private readonly float[] _pcm = new float[320];
    private readonly ControlRouter _router = new();
    private int _disposeStarted;
    private AudioSettings _settings;
    private WasapiRecorder? _capture;
    private WasapiPlayer? _output;
    private MMDevice? _inputDevice;
    private MMDevice? _outputDevice;
    private BufferedWaveProvider? _inputBuffer;
    private ISampleProvider? _resampler;
    private int _pcmCount;
    private Guid? _transmitNet;
    private bool _muted;
    private bool _deafened;
    private bool _transmitting;
    private bool _inputCapture;
    /// <summary>
    /// Set only after devices start and cleared by StopDevices or DeviceFault; transmitting
    /// requires it, and Capture reads it outside _stateSync.
    /// </summary>
    private volatile bool _healthy;
    /// <summary>
    /// True while devices are being torn down, so the stopped events that teardown raises are not
    /// reported as device faults.
    /// </summary>
    private volatile bool _stoppingDevices;
    /// <summary>
    /// Tick deadline for manual push to talk; the poll treats it as pressed while the current tick
    /// is before it.
    /// </summary>
    private long _manualPttUntil;
    /// <summary>
    /// Tick deadline before which transmitting is refused after the server reports the selected net
    /// busy.
    /// </summary>
    private long _busyUntil;
    private float _inputPeak;
    private readonly Task _receive;
    private readonly Task _send;
    private readonly Task _input;
    private readonly Task _health;

    public event Action<EngineState>? Changed;
    public event Action<Guid, Guid, Guid, float>? Receiving;
    public event Action<float, float>? Levels;

    public AudioSession(VoiceClient client, AudioSettings settings)
    {
        _client = client;
        // Missing binding and processing settings get defaults before validation so later code
        // never sees them null.
        _settings = settings with
        {
            Binding = settings.Binding ?? new InputBinding(),
            Processing = settings.Processing ?? new(),
        };
        _outgoing = Channel.CreateBounded<(Guid, byte[], long)>(new BoundedChannelOptions(4)
        { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        RadioControls.Validate(_settings);
        _mixer.SetProcessing(_settings.Processing);
        _settings = _settings with { Cues = _settings.Cues ?? new RadioCueSettings() };
        _mixer.SetCues(_settings.Cues);
        _mixer.SetNets(client.State.Nets);
        // Starts on the first transmittable net whose scope is tenant, or on no net if none
        // matches.
        _transmitNet = client.State.Nets
            .FirstOrDefault(n => n.CanTransmit && n.Scope == "tenant")?.Id;
        _mixer.Receiving += (org, profile, net, peak)
            => Receiving?.Invoke(org, profile, net, peak);
        // The subscription is removed in StopAsync so a stopped session no longer reacts to server
        // state.
        _client.StateChanged += UpdateNets;
        // The loops start at once; StopAsync awaits all four before disposing the client.
        _receive = ReceiveAsync();
        _send = SendAsync();
        _input = PollInputAsync();
        _health = HealthAsync();
    }

    /// <summary>
    /// Reads all flags under _stateSync so transmit, mute and deafen come from one moment; the busy
    /// value is true while the 400 ms hold set by UpdateNets is still running.
    /// </summary>
    public EngineState Snapshot()
    {
        lock (_stateSync)
            return new(
                _client.Connected,
                _client.Transport,
                _client.State.SessionId,
                _client.State.ExpiresAt,
                _client.State.Nets,
                _client.State.Peers,
                _transmitNet,
                _transmitting,
                _muted,
                _deafened,
                _inputPeak,
                _mixer.Peak,
                _healthy ? "ready" : "device-unavailable",
                _settings,
                _mixer.Settings(),
                Environment.TickCount64 < _busyUntil,
                _router.Conflicted,
                _client.RoundTripMs,
                _client.LateFrames,
                _mixer.PriorityNet,
                _mixer.MutedSpeakers(),
                _client.FrequencyKeyNetId);
    }

    /// <summary>
    /// Lists active capture and render endpoints, labelling capture devices input and all others
    /// output; each device object is disposed once its ID and name are read.
    /// </summary>
    public static DeviceChoice[] Devices()
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.EnumerateAudioEndPoints(
            DataFlow.All,
            DeviceState.Active)
            .Select(d =>
            {
                using (d)
                    return new DeviceChoice(d.ID, d.FriendlyName,
                        d.DataFlow == DataFlow.Capture ? "input" : "output");
            }).ToArray();
    }

    /// <summary>
    /// Runs on each server state change. When the server marks the selected net busy, transmitting
    /// stops and stays blocked for 400 ms; when the selected net is gone or can no longer transmit,
    /// the selection is cleared. Changed fires after the lock is released.
    /// </summary>
    private void UpdateNets(ServerControl state)
    {
        _mixer.SetNets(state.Nets);
        lock (_stateSync)
        {
            if (state.BusyNetId == _transmitNet)
            {
                if (state.BusyNetId is not null)
                {
                    _busyUntil = Environment.TickCount64 + 400;
                    _gate.Reset();
                    _transmitting = false;
                    _manualPttUntil = 0;
                }
            }
            if (_transmitNet is { } net && !state.Nets.Any(n => n.Id == net && n.CanTransmit))
            {
                _transmitNet = null;
                _gate.Reset();
                _transmitting = false;
            }
        }
        Changed?.Invoke(Snapshot());
    }

    /// <summary>
    /// Refused with VoiceAuthException for a net that cannot transmit and with
    /// InvalidOperationException while transmitting on another net; choosing the current net
    /// returns without raising Changed.
    /// </summary>
    public void Select(Guid net)
    {
        if (!_client.State.Nets.Any(n => n.Id == net && n.CanTransmit))
            throw new VoiceAuthException();
        lock (_stateSync)
        {
            if (_transmitting && _transmitNet != net)
                throw new InvalidOperationException(
                    "Finish the transmission before selecting a channel.");
            if (_transmitNet == net) return;
            _transmitNet = net;
            _gate.Reset();
            _transmitting = false;
            _manualPttUntil = 0;
        }
        Changed?.Invoke(Snapshot());
    }

    /// <summary>
    /// Muting drops any transmission in progress, and the poll loop refuses to transmit while
    /// muted.
    /// </summary>
    public void Mute(bool value)
    {
        lock (_stateSync)
        {
            _muted = value;
            _gate.Reset();
            _transmitting = false;
        }
        Changed?.Invoke(Snapshot());
    }

    public void Deafen(bool value)
    {
        lock (_stateSync)
        {
            _deafened = value;
            _gate.Reset();
            _transmitting = false;
        }
        // Clearing the mixer drops audio already queued for playback; this happens when deafen is
        // turned on and when it is turned off.
        _mixer.Clear();
        Changed?.Invoke(Snapshot());
    }

    /// <summary>
    /// Each press holds push to talk for 250 ms; the poll sees it as released unless pressed is
    /// sent again before that deadline, and false releases it at once.
    /// </summary>
    public void ManualPtt(bool pressed)
    {
        lock (_stateSync)
            _manualPttUntil = pressed ? Environment.TickCount64 + 250 : 0;
    }

    /// <summary>
    /// Blocks transmitting by setting _inputCapture and resetting the router, and fails if a
    /// transmission is in progress so a scope change never cuts one off. Both callers below undo it
    /// with InputCapture(false) in a finally.
    /// </summary>
    public void PauseForScopeChange()
    {
        lock (_stateSync)
        {
            if (_transmitting) throw new InvalidOperationException(
                "Finish the transmission before changing channels.");
            _inputCapture = true;
            _gate.Reset();
            _manualPttUntil = 0;
            _router.Reset();
        }
    }

    /// <summary>
    /// Idempotently stop any send capture bound to a revoked transmit grant. Returns whether
    /// an edge moved the engine to non-transmit so the caller can emit one release edge.
    /// </summary>
    public bool PauseForRevocation(Guid[] transmitGrants)
    {
        lock (_stateSync)
        {
            // Nothing changes when there is no selected net, the net is still in the grant list,
            // or capture is already paused, so a repeated call returns false.
            if (_transmitNet is not { } current
                || transmitGrants.Contains(current) || _inputCapture) return false;
            _inputCapture = true;
            _gate.Reset();
            _transmitting = false;
            _manualPttUntil = 0;
            _router.Reset();
            return true;
        }
    }

    /// <summary>
    /// True blocks transmitting and is passed to the router as its capture flag; false lets the
    /// poll transmit again. Either way the gate, manual push to talk and router are reset.
    /// </summary>
    public void InputCapture(bool active)
    {
        lock (_stateSync)
        {
            _inputCapture = active;
            _gate.Reset();
            _transmitting = false;
            _manualPttUntil = 0;
            _router.Reset();
        }
    }

    /// <summary>
    /// The preset's processing replaces the stored settings so Snapshot reports what the mixer now
    /// uses.
    /// </summary>
    public void ApplyPreset(ReceivePreset preset)
    {
        lock (_stateSync)
        {
            _mixer.ApplyPreset(preset);
            _settings = _settings with { Processing = preset.Processing };
            _gate.Reset();
            _transmitting = false;
            _manualPttUntil = 0;
        }
        Changed?.Invoke(Snapshot());
    }

    public void NetAudio(Guid net, NetAudio audio) => _mixer.Configure(net, audio);

    public void MuteSpeaker(Guid orgId, Guid profileId, bool muted)
        => _mixer.MuteSpeaker(orgId, profileId, muted);

    /// <summary>
    /// Transmitting is paused for the server call and resumed in finally even if the call fails;
    /// the mixer is cleared only on success, dropping audio buffered before the key changed.
    /// </summary>
    public async Task SetFrequencyKeyAsync(
        FrequencyKeySelection? selection, CancellationToken ct)
    {
        PauseForScopeChange();
        try
        {
            await _client.SetFrequencyKeyAsync(selection?.NetId, selection?.Key, ct);
            _mixer.Clear();
        }
        finally
        {
            InputCapture(false);
        }
    }

    public Task<long> ProbeMediaAsync(CancellationToken ct) => _client.ProbeMediaAsync(ct);

    public Task<long> ProbeAsync(CancellationToken ct) => _client.ProbeAsync(ct);

    public Task<ChannelRoster> RosterAsync(
        Guid netId, string? query, int page, CancellationToken ct)
        => _client.RosterAsync(netId, query, page, ct);

    public Task RenewAsync(string ticket, CancellationToken ct, MediaBundle? media = null)
        => _client.RenewAsync(ticket, ct, media);

    /// <summary>
    /// After the server accepts the participant, a given net becomes the transmit net through
    /// Select, which throws if it cannot transmit; capture resumes in finally either way.
    /// </summary>
    public async Task SelectParticipantAsync(
        Guid? netId, string? ticket, MediaBundle? media, CancellationToken ct)
    {
        PauseForScopeChange();
        try
        {
            await _client.SelectParticipantAsync(netId, ticket, media, ct);
            if (netId is { } channel) Select(channel);
        }
        finally
        {
            InputCapture(false);
        }
    }

    /// <summary>
    /// All validation runs before any state is touched, so an invalid value throws and leaves the
    /// session unchanged.
    /// </summary>
    public async Task ConfigureAsync(AudioSettings settings)
    {
        settings = settings with
        {
            Binding = settings.Binding ?? new InputBinding(),
            Processing = settings.Processing ?? new(),
        };
        settings.Binding.Validate();
        settings.Processing.Validate();
        settings = settings with { Cues = settings.Cues ?? new RadioCueSettings() };
        settings.Cues.Validate();
        RadioControls.Validate(settings);
        bool devicesChanged;
        lock (_stateSync)
        {
            // Null means the default endpoint, so switching between a named device and null counts
            // as a change; only an input or output device change reopens the devices.
            devicesChanged = _settings.InputDevice != settings.InputDevice
                || _settings.OutputDevice != settings.OutputDevice;
            _router.Reset();
            _gate.Reset();
            _transmitting = false;
            _manualPttUntil = 0;
            _settings = settings;
        }
        if (!settings.PowerSounds) _mixer.CancelPowerCue();
        _mixer.SetProcessing(settings.Processing);
        _mixer.SetCues(settings.Cues);
        if (devicesChanged) await RestartDevicesAsync();
        Changed?.Invoke(Snapshot());
    }

    private async Task PollInputAsync()
    {
        var nextMeter = 0L;
        try
        {
            // Every 10 ms the router turns bindings, manual push to talk and net state into an
            // action, and the gate decides whether to transmit.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
            while (await timer.WaitForNextTickAsync(_stop.Token))
            {
                bool changed;
                lock (_stateSync)
                {
                    var now = Environment.TickCount64;
                    var wasTransmitting = _transmitting;
                    var previousNet = _transmitNet;
                    var previousConflict = _router.Conflicted;
                    var action = _router.Update(
                        _settings, _client.State.Nets, _transmitNet,
                        _transmitting, _manualPttUntil > now,
                        _inputCapture || !_client.Connected, now,
                        static (binding, exact) =>
                            binding.Pressed(exact),
                        static binding => binding.Available());
                    _transmitNet = action.NetId;
                    if (action.ResetGate)
                    {
                        _gate.Reset();
                        _manualPttUntil = 0;
                    }
                    if (action.ToggleMute) _muted = !_muted;
                    if (action.ToggleDeafen)
                    {
                        _deafened = !_deafened;
                        _mixer.Clear();
                    }
                    // Every condition must hold; for example, a key press during the 400 ms busy
                    // hold or while a binding conflict stands keeps the gate closed.
                    var transmitAllowed = _healthy
                        && _client.Connected
                        && !_muted
                        && !_deafened
                        && !_inputCapture
                        && !_router.Conflicted
                        && now >= _busyUntil
                        && _transmitNet is not null;
                    var newlyTransmitting = _gate.Update(
                        action.Pressed,
                        transmitAllowed,
                        now);
                    // Changed fires only on an edge: transmit start or stop, a net change, a mute
                    // or deafen toggle, or a change in binding conflict.
                    changed = newlyTransmitting != wasTransmitting
                        || _transmitNet != previousNet
                        || action.ToggleMute
                        || action.ToggleDeafen
                        || previousConflict != _router.Conflicted;
                    _transmitting = newlyTransmitting;
                    // On start the cue uses the new net, on release the net in use before this
                    // tick, and the second argument is true on release; no cue plays while muted
                    // or deafened.
                    var cueNet = newlyTransmitting ? _transmitNet : previousNet;
                    if (newlyTransmitting != wasTransmitting
                        && !_deafened && !_muted && cueNet is { } cue)
                        _mixer.TransmitCue(cue, !newlyTransmitting);
                }
                if (changed) Changed?.Invoke(Snapshot());
                // Levels fire at most once per 100 ms, roughly every tenth tick.
                if (Environment.TickCount64 >= nextMeter)
                {
                    nextMeter = Environment.TickCount64 + 100;
                    Levels?.Invoke(_inputPeak, _mixer.Peak);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // However the loop ends, transmitting is forced off.
            lock (_stateSync) { _transmitting = false; _gate.Reset(); }
        }
    }

    /// <summary>
    /// Frames are dropped while deafened. Cancellation ends the loop quietly; any other error is
    /// rethrown after transmitting is forced off, faulting this task so StopAsync sees it.
    /// </summary>
    private async Task ReceiveAsync()
    {
        Exception? failure = null;
        try
        {
            await foreach (var frame in _client.Frames.ReadAllAsync(_stop.Token))
            {
                bool deafened;
                lock (_stateSync) deafened = _deafened;
                if (!deafened) _mixer.Add(frame);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            failure = error;
        }
        finally
        {
            lock (_stateSync)
            {
                _transmitting = false;
                _gate.Reset();
            }
        }
        if (failure is not null) throw failure;
    }

    /// <summary>
    /// Sends one frame at a time in queue order; cancelling _stop ends the loop with
    /// OperationCanceledException, which StopAsync ignores.
    /// </summary>
    private async Task SendAsync()
    {
        await foreach (var item in _outgoing.Reader.ReadAllAsync(_stop.Token))
            await _client.SendAsync(item.Net, item.Frame, _stop.Token, item.Epoch);
    }

    /// <summary>
    /// WASAPI data callback. Raw device bytes go into _inputBuffer; whenever at least 20 ms of
    /// device audio is buffered, the resampler turns it into 16 kHz mono samples in _pcm.
    /// </summary>
    private void Capture(ReadOnlySpan<byte> data, AudioClientBufferFlags flags, long devicePosition,
        long qpcPosition)
    {
        lock (_captureSync)
        {
            if (_inputBuffer is null || _resampler is null || _capture is null || !_healthy) return;
            _inputBuffer.AddSamples(data);
            // Bytes in 20 ms of device audio: at 48 kHz with 8-byte blocks, 320 × 48000 / 16000 =
            // 960 frames, × 8 = 7680 bytes.
            var required = 320L * _capture.WaveFormat.SampleRate
                / 16000 * _capture.WaveFormat.BlockAlign;
            while (_inputBuffer.BufferedBytes >= required)
            {
                var read = _resampler.Read(_pcm.AsSpan(_pcmCount));
                // Zero means the resampler has no more input yet; the partial frame stays in _pcm
                // for the next callback.
                if (read == 0) return;
                _pcmCount += read;
                if (_pcmCount != _pcm.Length) continue;
                _pcmCount = 0;
                Guid? net;
                bool transmitting;
                int inputVolume;
                lock (_stateSync)
                {
                    net = _transmitNet;
                    transmitting = _transmitting;
                    inputVolume = _settings.InputVolumePercent;
                }
                // Gain is applied and the peak metered on every full frame, transmitting or not,
                // so the input meter works while idle.
                _inputPeak = MicrophoneGain.Apply(_pcm, inputVolume);
                if (transmitting && net is not null)
                    _outgoing.Writer.TryWrite((net.Value, _encoder.Encode(_pcm),
                        Environment.TickCount64));
                else _encoder.Reset();
            }
        }
    }

    private bool CaptureWanted()
    {
        // Muting and deafening leave the microphone open: nothing reopens it when they end.
        lock (_stateSync)
            return _client.State.Nets.Any(n => n.CanTransmit);
    }

    /// <summary>
    /// Every 500 ms re-applies deafen and lets the mixer advance to its latest audio. Task.Delay
    /// throws when _stop is cancelled mid-wait, ending the task cancelled.
    /// </summary>
    private async Task HealthAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            await Task.Delay(500, _stop.Token);
            lock (_stateSync)
            {
                if (_deafened)
                {
                    _transmitting = false;
                    _gate.Reset();
                }
            }
            _mixer.AdvanceToLatest();
        }
    }

    /// <summary>
    /// Called from the stopped events of the current devices; it marks the session unhealthy so
    /// transmitting stops until RestartDevicesAsync succeeds, and does nothing during teardown.
    /// </summary>
    private void DeviceFault()
    {
        if (_stoppingDevices) return;
        lock (_stateSync)
        {
            _healthy = false;
            _gate.Reset();
            _transmitting = false;
        }
    }

    /// <summary>
    /// Closes any open devices and reopens them from the current settings. A null device ID selects
    /// the default communications endpoint; a device of the wrong direction throws, and any failure
    /// tears down what was opened before rethrowing.
    /// </summary>
    internal async Task RestartDevicesAsync()
    {
        await _devices.WaitAsync(_stop.Token);
        try
        {
            StopDevices();
            AudioSettings settings; lock (_stateSync) settings = _settings;
            using var enumerator = new MMDeviceEnumerator();
            _outputDevice = settings.OutputDevice is null
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Communications)
                : enumerator.GetDevice(settings.OutputDevice);
            if (_outputDevice.DataFlow != DataFlow.Render)
                throw new ArgumentException("Choose a playback device.");
            _output = new WasapiPlayerBuilder().WithDevice(_outputDevice)
                .WithSharedMode().WithEventSync().WithLatency(40).Build();
            _output.Init(_mixer);
            // The microphone is opened only when some net can transmit.
            if (CaptureWanted())
            {
                _inputDevice = settings.InputDevice is null
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                    : enumerator.GetDevice(settings.InputDevice);
                if (_inputDevice.DataFlow != DataFlow.Capture)
                    throw new ArgumentException("Choose a microphone.");
                _capture = new WasapiRecorderBuilder().WithDevice(_inputDevice)
                    .WithSharedMode().WithEventSync().WithBufferLength(20)
                    .WithCommunicationsMode().Build();
                // Holds 200 ms of device audio; overflow discards audio instead of throwing, and
                // with ReadFully false reads return only buffered data, so the resampler gets zero
                // when empty instead of silence.
                _inputBuffer = new(_capture.WaveFormat, TimeSpan.FromMilliseconds(200))
                { DiscardOnBufferOverflow = true, ReadFully = false };
                ISampleProvider source = _inputBuffer.ToSampleProvider();
                // Stereo is mixed down to mono; any other channel count throws.
                if (source.WaveFormat.Channels == 2) source = source.ToMono();
                if (source.WaveFormat.Channels != 1)
                    throw new ArgumentException("The microphone must provide mono or stereo audio.");
                _resampler = new WdlResamplingSampleProvider(source, 16000);
                _capture.DataAvailable += Capture;
                var device = _capture;
                // Each handler keeps its own device and reports a fault only if that device is
                // still current, so events from a replaced device are ignored.
                device.RecordingStopped += (_, _) =>
                {
                    if (ReferenceEquals(device, _capture)) DeviceFault();
                };
            }
            var player = _output;
            player.PlaybackStopped += (_, _) =>
            {
                if (ReferenceEquals(player, _output)) DeviceFault();
            };
            // Clearing the flag before marking healthy lets DeviceFault act on the new devices.
            _stoppingDevices = false;
            lock (_stateSync)
            {
                _gate.Reset();
                _healthy = true;
            }
            _output.Play();
            _capture?.StartRecording();
            // The power-on cue plays only when connected and the power sounds helper allows it for
            // the current setting and deafen state.
            lock (_stateSync)
                if (_client.Connected && _powerSounds.Ready(_settings.PowerSounds, _deafened))
                    _mixer.PowerCue(true);
        }
        catch
        {
            StopDevices();
            throw;
        }
        finally
        {
            _devices.Release();
        }
    }

    /// <summary>
    /// Sets _stoppingDevices first so stop events from teardown are not counted as faults, and
    /// marks the session unhealthy so nothing transmits. The capture fields are cleared under
    /// _captureSync so a running Capture call sees the whole pipeline or none; the flag stays set
    /// until the next restart.
    /// </summary>
    private void StopDevices()
    {
        _stoppingDevices = true;
        lock (_stateSync) { _healthy = false; _transmitting = false; _gate.Reset(); }
        if (_capture is not null)
        {
            _capture.DataAvailable -= Capture;
            _capture.StopRecording();
            _capture.Dispose();
        }
        _output?.Stop();
        _output?.Dispose();
        _output = null;
        _inputDevice?.Dispose();
        _outputDevice?.Dispose();
        _inputDevice = null;
        _outputDevice = null;
        lock (_captureSync)
        {
            _capture = null;
            _inputBuffer = null;
            _resampler = null;
            _pcmCount = 0;
        }
    }

    /// <summary>
    /// Disposal takes the non-intentional path, so no power-off sound plays.
    /// </summary>
    public ValueTask DisposeAsync() => StopAsync(intentional: false);

    /// <summary>
    /// Graceful shutdown that may play the power-off sound.
    /// Silent when disabled, deafened, or the device is unavailable.
    /// </summary>
    public ValueTask PowerOffAsync() => StopAsync(intentional: true);

    private async ValueTask StopAsync(bool intentional)
    {
        // Only the first call does the work; later calls return at once.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0) return;
        bool playOff;
        lock (_stateSync)
        {
            _transmitting = false;
            _gate.Reset();
            _manualPttUntil = 0;
            _inputCapture = true;
            // The power-off decision is taken now, while _healthy still reflects the open devices.
            playOff = _powerSounds.Off(
                intentional && _healthy && _settings.PowerSounds, _deafened);
        }
        // Cancelling _stop ends all four loops, and completing the writer lets the send loop's
        // reader finish.
        _stop.Cancel();
        _outgoing.Writer.TryComplete();
        _client.StateChanged -= UpdateNets;
        try
        {
            // The health and send loops end cancelled by design; a real fault still comes out.
            try { await Task.WhenAll(_health, _input, _send, _receive); } catch (OperationCanceledException) { }
            await _client.DisposeAsync();
            _mixer.Clear();
            // The cue plays only if the output is still open and healthy.
            if (playOff && _output is not null && _healthy)
            {
                _mixer.PowerCue(false);
                // Gives the 180 ms power-off cue, and the output latency, time to play before
                // StopDevices tears the output down.
                await Task.Delay(260);
            }
        }
        finally
        {
            // Devices are torn down and the semaphore and token source disposed even if waiting or
            // client disposal throws.
            StopDevices();
            _devices.Dispose();
            _stop.Dispose();
        }
    }
}
