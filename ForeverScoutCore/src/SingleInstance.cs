using System.Runtime.Versioning;
using System.Threading;

namespace ForeverScout.Core;

/// <summary>
/// Second-launch guard. A named mutex holds ownership and a named event carries the wake-up call to the
/// running instance. Dispose before Environment.Exit: Exit does not run finally blocks, and a lock that is
/// never released stays with the dead process until the next starter takes it over as abandoned.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activate;
    private readonly RegisteredWaitHandle _wait;
    private bool _owned;

    private SingleInstance(Mutex mutex, EventWaitHandle activate, Action onActivate)
    {
        _mutex = mutex;
        _activate = activate;
        _owned = true;
        // Registered as repeating, so every later launch can bring this instance forward again.
        _wait = ThreadPool.RegisterWaitForSingleObject(activate, (_, _) => onActivate(), null, Timeout.Infinite, false);
    }

    public static string MutexName(string id) => "Local\\" + id + ".SingleInstance";
    public static string EventName(string id) => "Local\\" + id + ".Activate";

    /// <summary>Null when another instance already owns it.</summary>
    public static SingleInstance? TryAcquire(string id, Action onActivate, TimeSpan? waitForPrevious = null)
    {
        // Created unowned; ownership comes only from WaitOne below.
        var mutex = new Mutex(false, MutexName(id));
        bool owned;
        // The default zero timeout makes this a single test; a wait is passed when the caller
        // expects an instance that is shutting down.
        try { owned = mutex.WaitOne(waitForPrevious ?? TimeSpan.Zero); }
        catch (AbandonedMutexException) { owned = true; }   // prior owner died, the kernel hands it over
        if (!owned) { mutex.Dispose(); return null; }
        // Auto-reset: each Set wakes the callback once.
        var evt = new EventWaitHandle(false, EventResetMode.AutoReset, EventName(id));
        return new SingleInstance(mutex, evt, onActivate);
    }

    /// <summary>Asks the running instance to come to the front. False when there is none to ask.</summary>
    public static bool SignalExisting(string id)
    {
        try
        {
            using var evt = EventWaitHandle.OpenExisting(EventName(id));
            // An event that exists but has no waiter still returns true.
            return evt.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
    }

    public void Dispose()
    {
        // Unregistered before the event is disposed, so the callback cannot fire on a closed
        // handle.
        _wait?.Unregister(null);
        _activate.Dispose();
        if (_owned)
        {
            // ReleaseMutex throws if called from a thread that does not own the mutex; that is
            // ignored so the handle still gets disposed.
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
            _owned = false;
        }
        _mutex.Dispose();
    }
}
