using Reflex.Models;

namespace App.Desktop;

/// <summary>
/// Captures the next key or mouse button pressed, for binding it.
/// </summary>
public interface InputCapture
{
    /// <summary>
    /// True while a capture is running.
    /// </summary>
    bool IsCapturing { get; }

    /// <summary>
    /// The binding pressed, or null when nothing was pressed in time or the capture was cancelled.
    /// </summary>
    Task<InputBinding?> CaptureBindingAsync();

    /// <summary>
    /// Ends a running capture with null.
    /// </summary>
    void Cancel();
}
