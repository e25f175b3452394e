/*
 * Holds a named system mutex as a cross-process lock on the radio audio. A mutex must be released
 * on the thread that acquired it, so a dedicated background thread creates it, tries it once and
 * keeps it until Dispose signals release. The constructor blocks until that thread reports the
 * outcome. Acquire throws RadioInUseException when the mutex is already held.
 */
namespace ZenlaTec.Native;

public sealed class RadioInUseException : InvalidOperationException;
public sealed class RadioAudioOwnership : IDisposable
{
    private readonly ManualResetEventSlim _release = new(false);
    private readonly ManualResetEventSlim _ready = new(false);
    private readonly Thread _thread;
    private bool _acquired; private int _disposed;
    private RadioAudioOwnership(string name)
    {
        _thread = new(() =>
        {
            // WaitOne(0) never waits. An abandoned mutex, whose earlier holder exited without
            // releasing, counts as acquired. Access or open failures count as not acquired.
            try
            { using var mutex = new Mutex(false, name); try { _acquired = mutex.WaitOne(0); } catch (AbandonedMutexException) { _acquired = true; } finally { _ready.Set(); } if (_acquired) { _release.Wait(); mutex.ReleaseMutex(); } }
            catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException) { _acquired = false; }
            finally { _ready.Set(); }
        }) { IsBackground = true, Name = "SR-7 audio ownership" };
        // Waiting on _ready ensures _acquired is read only after the thread has set it.
        _thread.Start(); _ready.Wait();
    }
    public static RadioAudioOwnership Acquire() => Acquire(@"Local\ZalteRel.SR7.AudioOwner.v1");
    internal static RadioAudioOwnership Acquire(string name) { var owner = new RadioAudioOwnership(name); if (owner._acquired) return owner; owner.Dispose(); throw new RadioInUseException(); }
    /// <summary>
    /// The Interlocked exchange makes repeated Dispose calls no-ops. Join waits for ReleaseMutex
    /// before the events are disposed.
    /// </summary>
    public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) != 0) return; _release.Set(); _thread.Join(); _release.Dispose(); _ready.Dispose(); }
}
