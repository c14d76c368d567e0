using App.Desktop;
using Reflex.Models;

namespace Reflex.Tests;

/// <summary>Themes, versions, the self-update's host rule and the priority booster's streak.</summary>
public class AppTests
{
    [Fact]
    public void ThemesFallBackToTheDefault()
    {
        Assert.Equal("ember", ThemeCatalog.Get("EMBER").Id);
        Assert.Equal(ThemeCatalog.DefaultId, ThemeCatalog.Get("nope").Id);
        Assert.Equal(ThemeCatalog.DefaultId, ThemeCatalog.Get(null).Id);
    }

    [Theory]
    [InlineData("v1.4.0+abc", "1.4")]
    [InlineData("2.0.0.0", "2.0")]
    [InlineData("1.4.1", "1.4.1")]
    public void VersionsShowTrimmed(string version, string shown)
    {
        Assert.Equal(shown, AppInfo.TrimVersion(version));
    }

    [Fact]
    public void OnlyAHigherVersionIsNewer()
    {
        var current = Version.Parse(AppInfo.TrimVersion(AppInfo.Version));

        Assert.True(AppInfo.IsNewerVersion($"v{current.Major + 1}.0+build"));
        Assert.True(AppInfo.IsNewerVersion($"{current.Major}.{current.Minor}.9"));
        Assert.False(AppInfo.IsNewerVersion(AppInfo.Version));
        Assert.False(AppInfo.IsNewerVersion(AppInfo.Version + ".0"));
        Assert.False(AppInfo.IsNewerVersion("0.1"));
        Assert.False(AppInfo.IsNewerVersion("latest"));
        Assert.False(AppInfo.IsNewerVersion(null));
    }

    [Fact]
    public async Task SelfUpdateRefusesADownloadFromAnotherHost()
    {
        using var updater = new SelfUpdater();
        var release = new ReleaseInfo("99.0", "https://elsewhere.example/app.exe", "00", 10, [], null);

        UpdateResult result = await updater.DownloadAsync(release, null);

        Assert.False(result.Ok);
        Assert.NotNull(result.Error);
        Assert.False(File.Exists(Environment.ProcessPath + Resources.StringTable.GetCachedString451()));
        Assert.Null(await updater.CheckForUpdateAsync());
    }

    [Fact]
    public void PriorityRisesAfterThreeSlowTicksInARow()
    {
        long slow = System.Diagnostics.Stopwatch.Frequency / 500;
        long budget = PriorityBooster.MinimumIntervalTicks;
        var booster = new PriorityBooster();

        booster.ObserveTimings(slow, budget);
        booster.ObserveTimings(slow, budget);
        booster.ObserveTimings(1, budget);
        booster.ObserveTimings(slow, budget);
        booster.ObserveTimings(slow, budget - 1);
        booster.ObserveTimings(slow, budget);
        Assert.False(booster.Raised);

        booster.ObserveTimings(slow, budget);
        Assert.True(booster.Raised);
        booster.RestorePriority(ThreadPriority.Normal);
        Assert.False(booster.Raised);
    }
}
