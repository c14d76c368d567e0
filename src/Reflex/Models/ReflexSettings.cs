namespace Reflex.Models;

/// <summary>Persisted Reflex settings.</summary>
/// <remarks>
/// <see cref="Autopilot"/> is a nested object that defaults to <c>new AutopilotSettings()</c>.
/// </remarks>
public sealed class ReflexSettings
{
    /// <summary>The selected theme id (<see cref="ThemeDef.Id"/>); read with <c>ThemeCatalog.Get</c>, which falls back to the default for an unknown value.</summary>
    public string Theme { get; set; } = "circuit";

    /// <summary>The emergency-stop trigger (default F8); <see cref="InputBinding.None"/> = no hotkey.</summary>
    public InputBinding EmergencyStopKey { get; set; } = InputBinding.Key(0x77);

    /// <summary>
    /// These flags have no initializer, so a settings file without them reads as false.
    /// </summary>
    public bool HotkeySet { get; set; }

    public bool ImportedFromPulse { get; set; }

    public bool AutoPopOut { get; set; }

    public bool LeadCentered { get; set; }

    public bool LeadRestored { get; set; }

    /// <summary>Close to tray instead of exiting.</summary>
    public bool CloseToTray { get; set; } = true;

    /// <summary>The shell window's last saved size - width.</summary>
    public double WindowWidth { get; set; } = 1280;

    /// <summary>The shell window's last saved size - height.</summary>
    public double WindowHeight { get; set; } = 800;

    /// <summary>The nested Autopilot settings object.</summary>
    public AutopilotSettings Autopilot { get; set; } = new();

    /// <summary>
    /// Both Mimic options start off; a file lacking the keys keeps them off.
    /// </summary>
    public bool MimicEnabled { get; set; }

    public bool MimicShareToLibrary { get; set; }

    /// <summary>
    /// False until the note is marked seen, so a new or key-less settings file shows it again.
    /// </summary>
    public bool SeenGameRulesNote { get; set; }
}
