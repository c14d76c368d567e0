using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Reflex.Localization;

namespace Reflex.Tests;

/// <summary>The language lookups and the refresh walk over view models.</summary>
public class LocTests
{
    [Fact]
    public void LookupsFallBackToTheKey()
    {
        // Loc is static state shared by all tests. An unknown language falls back to "en", and
        // Use(null) at the end restores automatic for the rest.
        Loc.Use("xx");

        Assert.Equal("en", Loc.Setting);
        Assert.Equal("Enter your username and password.", Loc.T("accountservice.enter_your_username_and_password"));
        Assert.Equal("no.such.key", Loc.T("no.such.key"));
        Assert.Equal("Ring 46%", Loc.F("autopilot.mark_ring_fill", ("pct", 46)));
        // En looks the key up in English whatever language is in use.
        Assert.Equal("Mouse 4", Loc.En(Loc.Keys.InputMouseX1));
        Loc.Use(null);
        Assert.Equal(Loc.Automatic, Loc.Setting);
    }

    [Fact]
    public void PluralsPickTheirFormAndGroupTheCount()
    {
        // Fixed culture so the group separator is a comma: 1234 gives "1,234". Both 1 and -1 take
        // the singular form, and a text without "|" serves every count.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");

        Assert.Equal("1 set", Loc.P("{n} set|{n} sets", 1));
        Assert.Equal("-1 set", Loc.P("{n} set|{n} sets", -1));
        Assert.Equal("1,234 sets by ann", Loc.P("{n} set|{n} sets by {who}", 1234, ("who", "ann")));
        Assert.Equal("7 x", Loc.P("{n} x", 7));
    }

    [Fact]
    public void DatesTakeTheirEnglishForms()
    {
        var date = new DateTime(2026, 3, 5);

        Assert.Equal("Mar 5", Loc.Day(date));
        Assert.Equal("Mar 5, 2026", Loc.FullDate(date));
        Assert.Equal("March 5, 2026", Loc.LongDate(date));
        Assert.Equal("Thu Mar 5", Loc.WeekdayDay(date));
        Assert.Equal("Th", Loc.ShortWeekday(date));
    }

    [Fact]
    public void RefreshReachesTheViewModelsInsideTheTree()
    {
        var child = new Model();
        var root = new Model { Items = { child } };
        var changed = new List<string?>();
        child.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        LocRefresh.Run(root);

        // Refresh walks into the Items collection and raises PropertyChanged once on the child,
        // with an empty name, which by convention means every property changed.
        Assert.Equal([""], changed);
    }

    public sealed class Model : ObservableObject
    {
        public ObservableCollection<Model> Items { get; } = [];
    }
}
