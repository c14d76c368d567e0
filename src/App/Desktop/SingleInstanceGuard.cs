using Resources;

namespace App.Desktop;

/// <summary>
/// Ensures a single running instance using a coordination mutex.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>
    /// Event name for activating the existing instance.
    /// </summary>
    private const string Event = @"Reflex-9b41d2c7-6a35-4f80-bd12-73e5c9a04f61";

    /// <summary>
    /// Instance mutex.
    /// </summary>
    private readonly Mutex mutex;

    /// <summary>
    /// Activation signal to the owner.
    /// </summary>
    private readonly EventWaitHandle broadcast;

    private RegisteredWaitHandle? watcher;
    private bool disposed;

    /// <summary>
    /// Creates the guard and tries to take the mutex.
    /// </summary>
    /// <param name="timeout">Maximum wait for the mutex.</param>
    public SingleInstanceGuard(TimeSpan timeout)
    {
        // Created unowned (false), so ownership comes only from the wait in Acquire.
        mutex = new Mutex(false, StringTable.GetCachedString88());
        IsFirstInstance = Acquire(mutex, timeout);
        // Every instance opens the same named event. Auto-reset means each Set releases one wait
        // and then resets.
        broadcast = new EventWaitHandle(false, EventResetMode.AutoReset, Event);
    }

    /// <summary>
    /// True when this process owns the mutex.
    /// </summary>
    public bool IsFirstInstance { get; }

    /// <summary>
    /// Signals the existing instance to bring itself forward.
    /// </summary>
    public void Signal()
    {
        // Signals sent before the wait runs collapse into one, because the event stays set only
        // until one wait consumes it.
        _ = broadcast.Set();
    }

    /// <summary>
    /// Invokes the handler on the thread pool after each signal.
    /// </summary>
    public void ListenForActivation(Action handler)
    {
        // The handler runs on a thread-pool thread, so UI work inside it has to be marshalled to
        // the dispatcher. executeOnlyOnce false re-arms the wait after each signal.
        watcher = ThreadPool.RegisterWaitForSingleObject(
            broadcast, (_, _) =>
            {
                handler();
            }, null, Timeout.Infinite, executeOnlyOnce: false);
    }

    private static bool Acquire(Mutex mutex, TimeSpan timeout)
    {
        try
        {
            // Returns false when another process still holds the mutex after the timeout.
            return mutex.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            // owner crashed, but we hold it
            return true;
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Repeated Dispose calls are no-ops.
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Unregistered before the event is disposed, so no callback waits on a closed handle.
        _ = watcher?.Unregister(waitObject: null);

        // we must release own mutex before close
        if (IsFirstInstance)
        {
            try
            {
                // ReleaseMutex only succeeds on the thread that acquired the mutex; from any other
                // thread it throws.
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // not owned by this thread
            }
        }

        mutex.Dispose();
        broadcast.Dispose();
    }
}
