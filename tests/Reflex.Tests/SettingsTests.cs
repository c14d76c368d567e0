using System.Text.Json.Nodes;
using App.Desktop;
using App.Desktop.Resources;
using Reflex.Models;

namespace Reflex.Tests;

/// <summary>SettingsStore on the temporary data folder: each test starts from no files.</summary>
public class SettingsTests
{
    /// <summary>
    /// Both files lie under the temporary XDG_DATA_HOME set by Server's initializer.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(AppPaths.Root, "settings.json");
    private static readonly string PulseFile = Path.Combine(AppPaths.PulseRoot, "settings.json");

    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with neither file.
    /// </summary>
    public SettingsTests()
    {
        Directory.CreateDirectory(AppPaths.Root);
        Directory.CreateDirectory(AppPaths.PulseRoot);
        File.Delete(SettingsFile);
        File.Delete(PulseFile);
    }

    private static JsonNode Saved() => JsonNode.Parse(File.ReadAllText(SettingsFile))!;

    [Fact]
    public void AFirstStartWritesTheDefaults()
    {
        using (var store = new SettingsStore())
        {
            Assert.Null(store.LoadProblem);
            Assert.Null(store.TakePendingNotice());
        }

        JsonNode saved = Saved();
        // Files are written with PascalCase names but read back from camelCase too. The default
        // stop key 119 is the same 0x77 the sanitizing test falls back to.
        Assert.Equal("{\"Kind\":1,\"Code\":119}", saved["EmergencyStopKey"]!.ToJsonString());
        Assert.Equal("{\"Kind\":1,\"Code\":117}", saved["Autopilot"]!["Hotkey"]!.ToJsonString());
        Assert.True(saved["HotkeySet"]!.GetValue<bool>());
        // A first start marks the hotkey and import steps done, so they never run against later
        // files.
        Assert.True(saved["ImportedFromPulse"]!.GetValue<bool>());
    }

    [Fact]
    public void StoredValuesAreSanitized()
    {
        File.WriteAllText(SettingsFile, """
            {"windowWidth":800,"windowHeight":2000,"emergencyStopKey":{"kind":2,"code":9},"autopilot":null,
             "hotkeySet":true,"importedFromPulse":true,"leadRestored":true,"theme":"ember"}
            """);

        using var store = new SettingsStore();

        // 800 is raised to 1100 and 2000 lowered to 1600.
        Assert.Equal((1100, 1600), (store.Settings.WindowWidth, store.Settings.WindowHeight));
        // A mouse binding with code 9 is invalid, so the stop key falls back to its default 0x77.
        Assert.Equal(InputBinding.Key(0x77), store.Settings.EmergencyStopKey);
        // A null autopilot section gives no hotkey rather than the default one.
        Assert.True(store.Settings.Autopilot.Hotkey.IsNone);
        Assert.Equal("ember", store.Settings.Theme);
    }

    [Fact]
    public void TheOlderProgramsAutopilotIsImportedOnceKeepingABoundHotkey()
    {
        // The older program's file is imported while importedFromPulse is unset. The hotkey
        // already bound here (118) survives the import, and the notice is handed out only once.
        File.WriteAllText(SettingsFile, """{"autopilot":{"hotkey":{"kind":1,"code":118}},"hotkeySet":true}""");
        File.WriteAllText(PulseFile, """{"autopilot":{"leadMs":44,"mode":"ring"}}""");

        using (var store = new SettingsStore())
        {
            Assert.Equal(44, store.Settings.Autopilot.LeadMs);
            Assert.Equal("ring", store.Settings.Autopilot.Mode);
            Assert.Equal(InputBinding.Key(118), store.Settings.Autopilot.Hotkey);
            Assert.Equal(Strings.Settings_Hotkey_PulseMigrated, store.TakePendingNotice());
            Assert.Null(store.TakePendingNotice());
        }

        // The saved import flag makes a second start ignore the changed file.
        File.WriteAllText(PulseFile, """{"autopilot":{"leadMs":99}}""");
        using (var again = new SettingsStore())
        {
            Assert.Equal(44, again.Settings.Autopilot.LeadMs);
            Assert.Null(again.TakePendingNotice());
        }
    }

    [Fact]
    public void ADamagedFileIsReportedAndReplacedByDefaults()
    {
        File.WriteAllText(SettingsFile, "{ not json");

        using var store = new SettingsStore();

        Assert.NotNull(store.LoadProblem);
        Assert.Equal("circuit", store.Settings.Theme);
    }

    [Fact]
    public void TheLeadMigrationShiftsCenteredLeadsOnce()
    {
        // With leadCentered set, 20 ms becomes 28 and LeadRestored is set, so a second start
        // leaves 28 alone. Without leadCentered the lead stays 20, but both flags end up set.
        File.WriteAllText(SettingsFile, """{"leadCentered":true,"autopilot":{"leadMs":20}}""");
        using (var store = new SettingsStore())
        {
            Assert.Equal(28, store.Settings.Autopilot.LeadMs);
            Assert.True(store.Settings.LeadRestored);
        }

        using (var again = new SettingsStore())
            Assert.Equal(28, again.Settings.Autopilot.LeadMs);

        File.WriteAllText(SettingsFile, """{"autopilot":{"leadMs":20}}""");
        using var unmarked = new SettingsStore();
        Assert.Equal(20, unmarked.Settings.Autopilot.LeadMs);
        Assert.True(unmarked.Settings.LeadCentered && unmarked.Settings.LeadRestored);
    }

    [Fact]
    public async Task AutosaveWritesAChangeAfterItsDelay()
    {
        // A first store writes the defaults, so Saved() has a file to read before the autosave.
        using (new SettingsStore()) { }
        using var store = new SettingsStore();
        store.Settings.Theme = "royal";

        store.StartAutosave();
        Assert.Equal("circuit", Saved()["Theme"]!.GetValue<string>());
        // 1500 ms is meant to outlast the autosave delay.
        await Task.Delay(1500);

        Assert.Equal("royal", Saved()["Theme"]!.GetValue<string>());
        store.Settings.Theme = "mono";
        // A change whose delay is cut short by StopAutosave is not written, not even by Dispose.
        store.StartAutosave();
        store.StopAutosave();
        store.Dispose();
        Assert.Equal("royal", Saved()["Theme"]!.GetValue<string>());
    }
}
