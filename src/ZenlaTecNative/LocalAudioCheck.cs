/*
 * Holds one local audio clip for a listen-back test and plays it through a chosen output device. A
 * clip is either four seconds of microphone capture or a bundled 16-bit PCM sample, and it is
 * always stored as 16 kHz mono floats. Play runs a stored clip through Render, which either clamps
 * it (dry) or sends it through radio processing, then levels it. Clip, player, device and playback
 * timer are all guarded by _sync. Clear releases everything and is called before each new clip is
 * loaded.
 */
using System.Buffers.Binary;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ZenlaTec.Audio;

namespace ZenlaTec.Native;

public sealed class LocalAudioCheck : IDisposable
{
    public const int MaxClipSeconds = 30;
    /// <summary>
    /// Guards _clip, _microphoneClip, _ownership and the playback objects against the timer task
    /// started in Play.
    /// </summary>
    private readonly object _sync = new();
    private float[] _clip = [];
    private bool _microphoneClip;
    private RadioAudioOwnership? _ownership;
    private WasapiPlayer? _player;
    private MMDevice? _device;
    private CancellationTokenSource? _playback;

    /// <summary>
    /// Captures for a fixed 4000 ms, then downmixes, resamples to 16 kHz and applies input gain;
    /// returns the loudness reported by MicrophoneGain.Apply. Cancelling stop ends capture early
    /// and surfaces as a cancellation exception.
    /// </summary>
    public async Task<float> RecordAsync(AudioSettings settings, CancellationToken stop)
    {
        Clear();
        _ownership = RadioAudioOwnership.Acquire();
        using var enumerator = new MMDeviceEnumerator();
        using var device = settings.InputDevice is null
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
            : enumerator.GetDevice(settings.InputDevice);
        if (device.DataFlow != DataFlow.Capture) throw new ArgumentException("Endpoint is not an input device.");
        using var capture = new WasapiRecorderBuilder().WithDevice(device).WithSharedMode().WithEventSync().WithBufferLength(20).WithCommunicationsMode().Build();
        // Five seconds of space covers the four-second capture; on overflow, samples that do not
        // fit are discarded rather than throwing.
        var buffer = new BufferedWaveProvider(capture.WaveFormat, TimeSpan.FromSeconds(5)) { DiscardOnBufferOverflow = true, ReadFully = false };
        // DataAvailable fires on the capture thread, so writes and the later drain both lock the
        // buffer.
        capture.DataAvailable += (data, _, _, _) => { lock (buffer) buffer.AddSamples(data); };
        capture.StartRecording();
        // The finally block stops the device even when stop cancels the delay.
        try { await Task.Delay(4000, stop); }
        finally { capture.StopRecording(); }

        ISampleProvider samples = buffer.ToSampleProvider();
        // Stereo becomes mono at equal weights; any other channel count is rejected on the next
        // line.
        if (samples.WaveFormat.Channels == 2) samples = samples.ToMono(0.5f, 0.5f);
        if (samples.WaveFormat.Channels != 1) throw new ArgumentException("Unsupported input channel count.");
        var resampled = new WdlResamplingSampleProvider(samples, 16000);
        // Room for exactly four seconds at 16 kHz (64,000 samples); reading stops early once the
        // buffer is drained.
        var clip = new float[16000 * 4];
        int count = 0;
        lock (buffer)
        {
            while (count < clip.Length)
            {
                int read = resampled.Read(clip.AsSpan(count));
                if (read == 0) break;
                count += read;
            }
        }
        // The clip must hold at least 4,000 samples, that is a quarter second at 16 kHz.
        if (count < 16000 / 4) throw new InvalidOperationException("Microphone clip is too short.");
        float loudness = MicrophoneGain.Apply(clip.AsSpan(0, count), settings.InputVolumePercent);
        lock (_sync)
        {
            // The clip is trimmed to the samples actually read. The flag marks it as microphone
            // audio, which changes leveling in Play.
            _clip = clip[..count];
            _microphoneClip = true;
        }
        return loudness;
    }

    /// <summary>
    /// Decodes the embedded resource as little-endian signed 16-bit samples scaled into [-1, 1). A
    /// missing, empty, odd-length or over-1,920,000-byte resource throws InvalidDataException. Each
    /// call returns a fresh array.
    /// </summary>
    public static float[] BuiltInSample()
    {
        using var stream = typeof(LocalAudioCheck).Assembly.GetManifestResourceStream("ZenlaTec.Native.Assets.arcoffate.pcm") ?? throw new InvalidDataException();
        if (stream.Length is <= 0 or > 16000 * 60L * 2L || stream.Length % 2 != 0) throw new InvalidDataException();
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        var pcm = new float[bytes.Length / 2];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(i * 2, 2)) / 32768f;
        return pcm;
    }

    public void LoadBuiltInSample()
    {
        Clear();
        float[] sample = BuiltInSample();
        var ownership = RadioAudioOwnership.Acquire();
        lock (_sync)
        {
            _ownership = ownership;
            _clip = sample;
        }
    }

    /// <summary>
    /// Replaces any current playback and returns the clip duration in milliseconds.
    /// </summary>
    public int Play(AudioSettings settings, bool dry)
    {
        var processing = settings.Processing ?? new RadioProcessing();
        processing.Validate();
        lock (_sync)
        {
            StopPlayback();
            if (_clip.Length == 0) throw new InvalidOperationException("No local clip is loaded.");
            // Dry microphone clips are not leveled because input gain was already applied.
            // Processed clips and the built-in sample are always leveled.
            float[] output = Render(_clip, processing, dry, !dry || !_microphoneClip);
            using var enumerator = new MMDeviceEnumerator();
            try
            {
                _device = settings.OutputDevice is null ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Communications) : enumerator.GetDevice(settings.OutputDevice);
                if (_device.DataFlow != DataFlow.Render) throw new ArgumentException("Endpoint is not an output device.");
                _player = new WasapiPlayerBuilder().WithDevice(_device).WithSharedMode().WithEventSync().WithLatency(40).Build();
                _player.Init(new ClipProvider(output));
                _player.Play();
                // For example, 8,000 samples at 16 kHz give 500 ms. The floor of 1 keeps very
                // short clips from reporting zero.
                int duration = Math.Max(1, output.Length * 1000 / 16000);
                _playback = new CancellationTokenSource();
                CancellationToken token = _playback.Token;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(duration + 250, token);
                        // A later Play or Clear cancels this token. The check under the lock keeps
                        // a stale timer from stopping a newer playback.
                        lock (_sync) if (!token.IsCancellationRequested) StopPlayback();
                    }
                    catch (OperationCanceledException) { }
                });
                return duration;
            }
            catch
            {
                // Any failure while opening or starting the device releases the partly built
                // player and device before rethrowing.
                StopPlayback();
                throw;
            }
        }
    }

    /// <summary>
    /// Rejects clips over 480,000 samples (30 s at 16 kHz). Dry mode only clamps samples and turns
    /// non-finite values into zero; otherwise every sample goes through one shared RadioProcessor.
    /// </summary>
    public static float[] Render(float[] clip, RadioProcessing settings, bool dry, bool normalize = true)
    {
        settings.Validate();
        if (clip.Length > 16000 * MaxClipSeconds) throw new ArgumentException("Local receive clips may not exceed 30 seconds.");
        var processor = new RadioProcessor();
        float[] output = clip.Select(sample => dry ? (float.IsFinite(sample) ? Math.Clamp(sample, -1, 1) : 0) : processor.Process(sample, settings, false)).ToArray();
        const double RmsTarget = 0.12;
        const double PeakTarget = 0.85;
        // Without leveling PeakTarget still applies before the clamp below.
        double gain = PeakTarget;
        if (normalize)
        {
            double rms = output.Length == 0 ? 0 : Math.Sqrt(output.Sum(sample => (double)sample * sample) / output.Length);
            float peak = output.Length == 0 ? 0f : output.Max(Math.Abs);
            // Gain aims for RMS 0.12 without letting the peak pass 0.85, capped at 4. For example,
            // RMS 0.03 and peak 0.5 give min(4, 1.7) = 1.7. Near-silent input (RMS below 0.003) is
            // left at gain 1.
            gain = rms < 0.003 || peak == 0f ? 1 : Math.Min(4, Math.Min(RmsTarget / rms, PeakTarget / peak));
        }
        for (int i = 0; i < output.Length; i++)
            output[i] = (float)Math.Clamp(output[i] * gain, -PeakTarget, PeakTarget);
        return output;
    }

    /// <summary>
    /// Callers hold _sync. Each step tolerates fields that are already null, so repeated calls are
    /// harmless.
    /// </summary>
    private void StopPlayback()
    {
        _playback?.Cancel();
        _playback?.Dispose();
        _playback = null;
        _player?.Stop();
        _player?.Dispose();
        _player = null;
        _device?.Dispose();
        _device = null;
    }

    public void Clear()
    {
        lock (_sync)
        {
            StopPlayback();
            // The old samples are zeroed before the reference is dropped.
            Array.Clear(_clip);
            _clip = [];
            _microphoneClip = false;
            _ownership?.Dispose();
            _ownership = null;
        }
    }

    public void Dispose() => Clear();

    /// <summary>
    /// Presents the mono clip as 16 kHz stereo by writing each sample to both channels. It returns
    /// 0 once the clip is exhausted.
    /// </summary>
    private sealed class ClipProvider(float[] samples) : ISampleProvider
    {
        private int _at;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(16000, 2);
        public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public int Read(Span<float> buffer)
        {
            int frames = Math.Min(buffer.Length / 2, samples.Length - _at);
            for (int i = 0; i < frames; i++) buffer[i * 2] = buffer[i * 2 + 1] = samples[_at++];
            return frames * 2;
        }
    }
}
