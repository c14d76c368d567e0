using System.IO;
using System.Text.Json;
using App.Desktop.Resources;
using Reflex.Models;
using Resources;

namespace App.Desktop;

/// <summary>
/// Settings state and debounced disk persistence.
/// </summary>
public sealed class SettingsStore : IDisposable
{
    private readonly string settingsPath = Path.Combine(AppPaths.Root, "settings.json");
    private readonly AutosaveTimer saver;
    private string? migrationNotice;

    /// <summary>
    /// Creates state (loading the stored settings), and runs migrations/sanitizations.
    /// </summary>
    public SettingsStore()
    {
        // The folder must exist before the load below and before any save writes to settingsPath.
        Directory.CreateDirectory(AppPaths.Root);

        // Only Corrupt and Failed become a user-facing LoadProblem; every other status leaves it
        // null.
        LoadResult<ReflexSettings> result = SettingsStorage.Load<ReflexSettings>(settingsPath);
        string? problem = result.Status switch
        {
            LoadState.Corrupt => StringTable.GetCachedString86(),
            LoadState.Failed => StringTable.GetCachedString85(),
            _ => null,
        };

        // A missing value falls back to defaults, so Settings is never null after this.
        Settings = result.Value ?? new ReflexSettings();
        LoadProblem = problem;

        // Read before the import, because MigratePulseSettings always sets ImportedFromPulse. True
        // here means that flag changed and must be written to disk.
        bool importing = !Settings.ImportedFromPulse;
        MigratePulseSettings(Settings);
        // Runs after the import, so an imported block also gets a non-null Autopilot, default keys
        // and a clamped window size.
        Sanitize(Settings);

        // one-time lead offset migration
        bool lead = Settings.LeadCentered && !Settings.LeadRestored;
        // Runs at most once, because both branches leave LeadRestored true. Only settings already
        // marked LeadCentered get the +8 ms shift, e.g. 20 becomes 28. Others are only marked,
        // with no shift.
        if (lead)
        {
            Settings.LeadRestored = true;
            Settings.Autopilot.LeadMs += 8;
        }
        else if (!Settings.LeadRestored)
        {
            Settings.LeadCentered = Settings.LeadRestored = true;
            lead = true;
        }

        // Saves fire 600 ms after the timer starts. Save exceptions go to SaveFailed instead of
        // propagating.
        saver = new AutosaveTimer(
            TimeSpan.FromMilliseconds(600),
            Save,
            e => SaveFailed?.Invoke(e));
        // Starts the timer at once when a migration changed flags, so they are stored even if
        // StartAutosave is never called.
        if (importing || lead)
        {
            saver.Start();
        }
    }

    /// <summary>
    /// Returns and clears the notice left by the pulse settings import.
    /// </summary>
    public string? TakePendingNotice()
    {
        // The notice is handed out once; a second call returns null.
        string? notice = migrationNotice;
        migrationNotice = null;
        return notice;
    }

    private void MigratePulseSettings(ReflexSettings settings)
    {
        if (settings.ImportedFromPulse)
        {
            return;
        }

        // Set before the file is read, so a missing, unreadable or invalid pulse file is never
        // tried again.
        settings.ImportedFromPulse = true;

        try
        {
            string file = Path.Combine(AppPaths.PulseRoot, "settings.json");
            if (!File.Exists(file))
            {
                return;
            }

            string content = File.ReadAllText(file);
            // A JSON "null" document or a missing Autopilot section gives null and leaves the
            // settings untouched.
            AutopilotSettings? imported = JsonSerializer.Deserialize<PulseSettingsFile>(content, SettingsStorage.JsonOptions)?.Autopilot;

            if (imported == null)
            {
                return;
            }

            // Autopilot can still be null here, since Sanitize runs after this import.
            InputBinding binding = settings.Autopilot?.Hotkey ?? InputBinding.None;

            // keep the current hotkey if the imported one is unset
            if (imported.Hotkey.IsNone && !binding.IsNone)
            {
                imported.Hotkey = binding;
            }

            // The imported block replaces the whole autopilot section, not single fields.
            settings.Autopilot = imported;
            migrationNotice = Strings.Settings_Hotkey_PulseMigrated;
        }
        catch
        {
            // the import is best-effort
        }
    }

    private static void Sanitize(ReflexSettings settings)
    {
        settings.Autopilot ??= new AutopilotSettings();

        // default emergency stop key: F8
        if (!settings.EmergencyStopKey.IsValid)
        {
            settings.EmergencyStopKey = InputBinding.Key(0x77);
        }

        // HotkeySet makes the default apply once. A hotkey the user clears later stays cleared.
        if (!settings.HotkeySet)
        {
            // default autopilot hotkey: F6
            if (settings.Autopilot.Hotkey.IsNone)
            {
                settings.Autopilot.Hotkey = InputBinding.Key(0x75);
            }

            settings.HotkeySet = true;
        }

        // Example: a stored width of 800 becomes 1100, and a height of 2000 becomes 1600.
        settings.WindowWidth = Math.Clamp(settings.WindowWidth, 1100, 2400);
        settings.WindowHeight = Math.Clamp(settings.WindowHeight, 700, 1600);
    }

    /// <summary>
    /// Starts the autosave timer.
    /// </summary>
    public void StartAutosave()
    {
        saver.Start();
    }

    /// <summary>
    /// Stops the autosave timer.
    /// </summary>
    public void StopAutosave()
    {
        saver.Stop();
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        saver.Dispose();
    }

    private void Save()
    {
        SettingsStorage.Save(settingsPath, Settings);
    }

    /// <summary>
    /// Active settings.
    /// </summary>
    public ReflexSettings Settings { get; }

    /// <summary>
    /// Failure reading the settings file, otherwise null.
    /// </summary>
    public string? LoadProblem { get; }

    /// <summary>
    /// Raised on a save failure.
    /// </summary>
    public event Action<Exception>? SaveFailed;
}
