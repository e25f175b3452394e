// Stand-in for NAudio.Wasapi, the Windows sound device, on machines without it: just the members the
// engine calls. Two endpoints: "stand-in-speakers" plays in real time into the WAV file named by
// ZENLATEC_SPEAKER (else nowhere), and "stand-in-microphone" records the WAV file named by
// ZENLATEC_MICROPHONE, looped, as 48 kHz stereo float in 20 ms blocks (else silence).
using System.Diagnostics;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

[Flags]
public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

public enum Role { Console, Multimedia, Communications }

[Flags]
public enum AudioClientBufferFlags { None = 0, DataDiscontinuity = 1, Silent = 2, TimestampError = 4 }

public sealed class MMDevice : IDisposable
{
    internal MMDevice(string id, string name, DataFlow flow) => (ID, FriendlyName, DataFlow) = (id, name, flow);
    public string ID { get; }
    public string FriendlyName { get; }
    public DataFlow DataFlow { get; }
    public void Dispose() { }
}

public sealed class MMDeviceEnumerator : IDisposable
{
    static MMDevice[] All() => [new("stand-in-speakers", "Stand-in speakers", DataFlow.Render), new("stand-in-microphone", "Stand-in microphone", DataFlow.Capture)];

    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow flow, DeviceState state)
        => All().Where(d => flow == DataFlow.All || d.DataFlow == flow);

    public MMDevice GetDefaultAudioEndpoint(DataFlow flow, Role role) => All().First(d => d.DataFlow == flow);

    public MMDevice GetDevice(string id) => All().FirstOrDefault(d => d.ID == id) ?? throw new ArgumentException($"No audio device {id}.");

    public void Dispose() { }
}

/// <summary>
/// Runs step with the time since start every period, as a device's clock would, until stopped.
/// </summary>
internal sealed class DeviceClock
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public DeviceClock(TimeSpan period, Func<TimeSpan, bool> step) => _loop = Task.Run(async () =>
    {
        var watch = Stopwatch.StartNew();
        using var timer = new PeriodicTimer(period);
        try { while (await timer.WaitForNextTickAsync(_stop.Token) && step(watch.Elapsed)) { } }
        catch (OperationCanceledException) { }
    });

    public Task Ended => _loop;

    public void Stop()
    {
        _stop.Cancel();
        _loop.Wait();
    }
}
