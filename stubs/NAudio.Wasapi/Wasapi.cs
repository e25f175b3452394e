// Stand-in for NAudio.Wasapi's player and recorder: see Devices.cs.
using NAudio.CoreAudioApi;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public delegate void CaptureDataAvailableHandler(ReadOnlySpan<byte> data, AudioClientBufferFlags flags, long devicePosition, long qpcPosition);

public sealed class WasapiPlayerBuilder
{
    public WasapiPlayerBuilder WithDevice(MMDevice device) => this;
    public WasapiPlayerBuilder WithSharedMode() => this;
    public WasapiPlayerBuilder WithEventSync() => this;
    public WasapiPlayerBuilder WithLatency(int milliseconds) => this;
    public WasapiPlayer Build() => new();
}

/// <summary>
/// Pulls its provider in real time, every 10 ms, into the speaker file; a provider that runs dry
/// ends playback, as the device does.
/// </summary>
public sealed class WasapiPlayer : IWavePlayer
{
    private IWaveProvider? _source;
    private DeviceClock? _clock;
    private WaveFileWriter? _file;
    private long _played;

    /// <summary>
    /// Volume is stored but never applied to the bytes written, whereas NAudio's players scale
    /// their output by it.
    /// </summary>
    public float Volume { get; set; } = 1;
    public PlaybackState PlaybackState { get; private set; }
    public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        if (_source is not { } source || _clock != null) return;
        if (Environment.GetEnvironmentVariable("ZENLATEC_SPEAKER") is { Length: > 0 } path) _file = new(path, source.WaveFormat);
        PlaybackState = PlaybackState.Playing;
        var buffer = new byte[source.WaveFormat.AverageBytesPerSecond];
        _clock = new(TimeSpan.FromMilliseconds(10), elapsed =>
        {
            long due = (long)(elapsed.TotalSeconds * source.WaveFormat.SampleRate) - _played;
            int bytes = (int)Math.Min(due, source.WaveFormat.SampleRate) * source.WaveFormat.BlockAlign;
            int read = source.Read(buffer.AsSpan(0, bytes));
            _played += read / source.WaveFormat.BlockAlign;
            _file?.Write(buffer, 0, read);
            _file?.Flush();
            return read > 0 || bytes == 0;
        });
        _clock.Ended.ContinueWith(_ => { if (PlaybackState == PlaybackState.Playing) Stop(); });
    }

    public void Stop()
    {
        var clock = Interlocked.Exchange(ref _clock, null);
        if (clock == null) return;
        if (!clock.Ended.IsCompleted) clock.Stop();
        _file?.Dispose();
        _file = null;
        PlaybackState = PlaybackState.Stopped;
        PlaybackStopped?.Invoke(this, new(null));
    }

    /// <summary>
    /// Pause here ends playback just as Stop does, closing the speaker file and raising
    /// PlaybackStopped; NAudio's players instead pause with PlaybackState.Paused and resume on the
    /// next Play.
    /// </summary>
    public void Pause() => Stop();

    public void Dispose() => Stop();
}

public sealed class WasapiRecorderBuilder
{
    public WasapiRecorderBuilder WithDevice(MMDevice device) => this;
    public WasapiRecorderBuilder WithSharedMode() => this;
    public WasapiRecorderBuilder WithEventSync() => this;
    public WasapiRecorderBuilder WithBufferLength(int milliseconds) => this;
    public WasapiRecorderBuilder WithCommunicationsMode() => this;
    public WasapiRecorder Build() => new();
}

/// <summary>
/// Hands on the next 20 ms of the microphone file every 20 ms, looping, or silence.
/// </summary>
public sealed class WasapiRecorder : IDisposable
{
    private DeviceClock? _clock;
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    public event CaptureDataAvailableHandler? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    /// <summary>
    /// The microphone file as 48 kHz stereo float samples; one block of silence without it.
    /// </summary>
    private float[] Source()
    {
        if (Environment.GetEnvironmentVariable("ZENLATEC_MICROPHONE") is not { Length: > 0 } path) return new float[1920];
        using var reader = new WaveFileReader(path);
        ISampleProvider samples = reader.ToSampleProvider();
        if (samples.WaveFormat.Channels == 1) samples = samples.ToStereo();
        if (samples.WaveFormat.SampleRate != WaveFormat.SampleRate) samples = new WdlResamplingSampleProvider(samples, WaveFormat.SampleRate);
        var all = new List<float>();
        var chunk = new float[4800];
        for (int read; (read = samples.Read(chunk)) > 0;) all.AddRange(chunk.AsSpan(0, read));
        return all.Count >= 2 ? [.. all] : new float[1920];
    }

    public void StartRecording()
    {
        if (_clock != null) return;
        var source = Source();
        var block = new float[1920];
        long delivered = 0;
        int at = 0;
        _clock = new(TimeSpan.FromMilliseconds(20), elapsed =>
        {
            for (; delivered < (long)(elapsed.TotalMilliseconds / 20); delivered++)
            {
                for (int i = 0; i < block.Length; i++, at = (at + 1) % source.Length) block[i] = source[at];
                DataAvailable?.Invoke(System.Runtime.InteropServices.MemoryMarshal.AsBytes(block.AsSpan()), AudioClientBufferFlags.None, delivered * 960, 0);
            }
            return true;
        });
    }

    public void StopRecording()
    {
        var clock = Interlocked.Exchange(ref _clock, null);
        if (clock == null) return;
        clock.Stop();
        RecordingStopped?.Invoke(this, new(null));
    }

    public void Dispose() => StopRecording();
}
