namespace Reflex.Models;

/// <summary>Persisted Autopilot tuning.</summary>
/// <remarks>
/// Every field has a default, so a missing or partial object just takes the defaults.
/// </remarks>
public sealed class AutopilotSettings
{
    /// <summary><c>"auto"</c> by default.</summary>
    public string Mode { get; set; } = "auto";

    public bool AutoFind { get; set; } = true;

    /// <summary>
    /// BoxX, BoxY, BoxW and BoxH all default to 0, so an unset box has zero size.
    /// </summary>
    public double BoxX { get; set; }

    public double BoxY { get; set; }

    public double BoxW { get; set; }

    public double BoxH { get; set; }

    public bool UseClick { get; set; }

    public bool ArrowKeys { get; set; }

    /// <summary>The start/stop trigger. <see cref="InputBinding.None"/> = nothing bound.</summary>
    public InputBinding Hotkey { get; set; } = InputBinding.None;

    /// <summary>
    /// No range check is made here; a zero or negative delay is stored as given.
    /// </summary>
    public int LeadMs { get; set; } = 20;

    public int KeyDelayMs { get; set; } = 120;

    public int KeyHoldMs { get; set; } = 30;

    public int MaxTaps { get; set; } = 18;

    public bool PauseOnInput { get; set; } = true;

    /// <summary>The zone colour; -1 = not set.</summary>
    public int ZoneColor { get; set; } = -1;

    /// <summary>The marker colour; -1 = not set.</summary>
    public int MarkerColor { get; set; } = -1;

    /// <summary>
    /// Defaults to 0, unlike the other millisecond fields, which have non-zero defaults.
    /// </summary>
    public int HumanMs { get; set; }
}
