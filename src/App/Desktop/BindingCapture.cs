using Reflex.Models;

namespace App.Desktop;

/// <summary>
/// Drives one hotkey capture exchange.
/// </summary>
/// <param name="recorder">Recorder service.</param>
public sealed class BindingCapture(BindingRecorder recorder) : InputCapture
{
    /// <summary>
    /// Maximum time to wait for a key press.
    /// </summary>
    private static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(10);

    /// <inheritdoc/>
    public bool IsCapturing
    {
        get => recorder.IsRecording;
    }

    /// <inheritdoc/>
    public Task<InputBinding?> CaptureBindingAsync()
    {
        // While a recording is running, this returns null rather than starting a second one.
        // Otherwise it waits at most CaptureTimeout (10 s) with no cancellation token.
        return recorder.IsRecording
            ? Task.FromResult<InputBinding?>(null)
            : recorder.RecordAsync(CaptureTimeout, default);
    }

    /// <inheritdoc/>
    public void Cancel()
    {
        recorder.Cancel();
    }
}
