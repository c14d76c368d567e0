namespace App.Desktop;

/// <summary>
/// Debounced save: one save runs <c>delay</c> after the latest Start.
/// </summary>
public sealed class AutosaveTimer : IDisposable
{
    private readonly TimeSpan delay;
    private readonly Action save;
    private readonly Action<Exception> onError;
    private readonly Timer timer;
    private readonly object gate = new();
    private bool pending;

    public AutosaveTimer(TimeSpan delay, Action save, Action<Exception> onError)
    {
        this.delay = delay;
        this.save = save;
        this.onError = onError;
        timer = new Timer(_ => Fire());
    }

    /// <summary>
    /// Arms the save, or pushes an armed one back to <c>delay</c> from now.
    /// </summary>
    public void Start()
    {
        lock (gate)
        {
            pending = true;
            timer.Change(delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Disarms a pending save.
    /// </summary>
    public void Stop()
    {
        lock (gate)
        {
            pending = false;
            timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Stops the timer and runs a save that was still pending, so nothing changed just before exit
    /// is lost.
    /// </summary>
    public void Dispose()
    {
        bool run;
        lock (gate)
        {
            run = pending;
            pending = false;
            timer.Dispose();
        }

        if (run)
        {
            Run();
        }
    }

    private void Fire()
    {
        lock (gate)
        {
            if (!pending)
            {
                return;
            }

            pending = false;
        }

        Run();
    }

    private void Run()
    {
        try
        {
            save();
        }
        catch (Exception e)
        {
            onError(e);
        }
    }
}
