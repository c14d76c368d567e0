using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Reflex.Models;
using Resources;

namespace App.Desktop;

/// <summary>
/// Builds the base theme dictionary with a catalog palette and merges it with the style dictionaries.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Style dictionaries merged after the base theme.
    /// </summary>
    private static readonly string[] Extra = ["Buttons", "Toggle", "Badges", "Controls"];

    /// <summary>
    /// The dictionaries the last call merged, taken out again by the next.
    /// </summary>
    private static ResourceDictionary[] Applied = [];

    /// <summary>
    /// Applies the catalog theme stored under <paramref name="themeId"/>.
    /// </summary>
    public static void ApplyTheme(Application app, string themeId)
    {
        ResourceDictionary baseTheme = new()
        {
            Source = new Uri(StringTable.GetCachedString90())
        };
        try
        {
            ApplyPalette(baseTheme, ThemeCatalog.Get(themeId));
        }
        catch
        {
            // a bad palette keeps the defaults
        }
        // The previous theme's dictionaries are replaced; any others stay. The style dictionaries go
        // in after the base, so they win for any key both define.
        Collection<ResourceDictionary> assets = app.Resources.MergedDictionaries;
        foreach (ResourceDictionary old in Applied)
            assets.Remove(old);
        int first = assets.Count;
        assets.Add(baseTheme);
        foreach (string name in Extra)
        {
            assets.Add(new ResourceDictionary
            {
                Source = new Uri("/Reflex;component/Themes/" + name + ".xaml", UriKind.Relative)
            });
        }
        Applied = [.. assets.Skip(first)];
    }

    /// <summary>
    /// Base palette brushes, plus derived tints.
    /// </summary>
    private static void ApplyPalette(ResourceDictionary dict, ThemeDef def)
    {
        // All seven colours are parsed before any entry is written, so a bad value throws while
        // the loaded dictionary is still unchanged.
        Color background = ParseColor(def.Bg);
        Color panel = ParseColor(def.Panel);
        Color stage = ParseColor(def.Stage);
        Color accent = ParseColor(def.Accent);
        Color text = ParseColor(def.Text);
        Color faint = ParseColor(def.Faint);
        Color onAccent = ParseColor(def.OnAccent);
        // Blending toward black darkens. For example, Blend(background, black, 0.25) keeps 75% of
        // each channel: 0x40 becomes 0x30.
        Color black = Colors.Black;
        Color white = Colors.White;

        // base palette
        dict[StringTable.GetCachedString97()] = background;
        dict[StringTable.GetCachedString98()] = panel;
        dict[StringTable.GetCachedString99()] = accent;
        // Derive keeps the RGB and replaces the alpha: 28/255 is about 11% opacity.
        dict[StringTable.GetCachedString100()] = Derive(accent, 28);
        dict[StringTable.GetCachedString101()] = text;

        // derived brushes
        Brush(dict, StringTable.GetCachedString102(), background);
        Brush(dict, StringTable.GetCachedString103(), Blend(background, black, 0.25));
        Brush(dict, StringTable.GetCachedString104(), panel);
        // Lightens slightly, e.g. a channel of 32 becomes 32 + 223 × 0.05 = 43.15, truncated to
        // 43.
        Brush(dict, StringTable.GetCachedString105(), Blend(panel, white, 0.05));
        Brush(dict, StringTable.GetCachedString106(), Blend(background, black, 0.25));
        Brush(dict, StringTable.GetCachedString107(), Blend(background, panel, 0.6));
        // Alpha 242 leaves this brush almost opaque.
        Brush(dict, StringTable.GetCachedString108(), Derive(Blend(panel, white, 0.04), 242));
        Brush(dict, StringTable.GetCachedString109(), Derive(background, 230));
        Brush(dict, StringTable.GetCachedString110(), Blend(panel, white, 0.08));
        Brush(dict, StringTable.GetCachedString111(), Blend(panel, white, 0.13));
        Brush(dict, StringTable.GetCachedString112(), accent);
        Brush(dict, StringTable.GetCachedString113(), Derive(accent, 36));
        Brush(dict, StringTable.GetCachedString114(), Derive(accent, 46));
        Brush(dict, StringTable.GetCachedString115(), Derive(accent, 77));
        Brush(dict, StringTable.GetCachedString116(), Derive(accent, 144));
        Brush(dict, StringTable.GetCachedString117(), Blend(background, accent, 0.16));
        Brush(dict, StringTable.GetCachedString118(), onAccent);
        Brush(dict, StringTable.GetCachedString119(), text);
        // 0.3 stays close to the text colour, and 0.7 leans toward the faint colour.
        Brush(dict, StringTable.GetCachedString120(), Blend(text, faint, 0.3));
        Brush(dict, StringTable.GetCachedString121(), Blend(text, faint, 0.7));
        Brush(dict, StringTable.GetCachedString122(), faint);
        Brush(dict, StringTable.GetCachedString123(), Derive(text, 36));

        // Horizontal fade of the accent, from alpha 36 on the left to 8 on the right.
        dict["CardAccentTintBg"] = Freeze(new LinearGradientBrush(Derive(accent, 36), Derive(accent, 8), new Point(0.0, 0.0), new Point(1.0, 0.0)));
        LinearGradientBrush heroGradient = new() { StartPoint = new Point(0.0, 0.0), EndPoint = new Point(0.6, 1.0) };
        heroGradient.GradientStops.Add(new GradientStop(Blend(background, accent, 0.26), 0.0));
        heroGradient.GradientStops.Add(new GradientStop(Blend(background, accent, 0.1), 0.6));
        heroGradient.GradientStops.Add(new GradientStop(Blend(background, accent, 0.04), 1.0));
        dict["HeroGradientBg"] = Freeze(heroGradient);
        LinearGradientBrush dashboardCard = new() { StartPoint = new Point(0.0, 0.0), EndPoint = new Point(0.0, 1.0) };
        dashboardCard.GradientStops.Add(new GradientStop(Blend(panel, accent, 0.07), 0.0));
        dashboardCard.GradientStops.Add(new GradientStop(panel, 0.55));
        dict["DashboardCardBrush"] = Freeze(dashboardCard);
        LinearGradientBrush subCard = new() { StartPoint = new Point(0.0, 0.0), EndPoint = new Point(0.8, 1.0) };
        subCard.GradientStops.Add(new GradientStop(Blend(panel, accent, 0.1), 0.0));
        subCard.GradientStops.Add(new GradientStop(Blend(panel, black, 0.05), 0.7));
        dict["SubCardBrush"] = Freeze(subCard);
        // Stage glow centred in the element, narrower (0.62) than tall (0.8) in relative units.
        RadialGradientBrush stageGradient = new()
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.62,
            RadiusY = 0.8
        };
        stageGradient.GradientStops.Add(new GradientStop(stage, 0.0));
        stageGradient.GradientStops.Add(new GradientStop(Blend(background, stage, 0.25), 1.0));
        dict["StageGradientBrush"] = Freeze(stageGradient);
        RadialGradientBrush stageInner = new()
        {
            Center = new Point(0.5, 0.35),
            GradientOrigin = new Point(0.5, 0.35),
            RadiusX = 0.75,
            RadiusY = 0.75
        };
        stageInner.GradientStops.Add(new GradientStop(Blend(panel, accent, 0.1), 0.0));
        stageInner.GradientStops.Add(new GradientStop(Blend(background, black, 0.1), 1.0));
        dict["StageInnerBrush"] = Freeze(stageInner);
        // The origin sits at the top centre, so the accent tint spreads down from the top edge.
        RadialGradientBrush windowBackground = new()
        {
            Center = new Point(0.5, 0.0),
            GradientOrigin = new Point(0.5, 0.0),
            RadiusX = 0.9,
            RadiusY = 0.9
        };
        windowBackground.GradientStops.Add(new GradientStop(Blend(panel, accent, 0.11), 0.0));
        windowBackground.GradientStops.Add(new GradientStop(panel, 1.0));
        dict["WindowBackgroundBrush"] = Freeze(windowBackground);

        // ShadowDepth 0 keeps the shadow centred, so it reads as a glow on all sides.
        dict["AccentGlow"] = Freeze(new DropShadowEffect
        {
            Color = accent,
            BlurRadius = 26.0,
            ShadowDepth = 0.0,
            Opacity = 0.4
        });
    }

    /// <summary>
    /// Adds frozen solid brush at <paramref name="color"/> to <paramref name="dictionary"/>.
    /// </summary>
    private static void Brush(ResourceDictionary dictionary, string key, Color color)
    {
        // Frozen brushes cannot be changed afterwards and can be shared across threads.
        dictionary[key] = Freeze(new SolidColorBrush(color));
    }

    /// <summary>
    /// Parses <c>#RRGGBB</c>.
    /// </summary>
    public static Color ParseColor(string hex)
    {
        // ColorConverter throws on an unparseable string, which the catch in ApplyTheme relies on.
        // It also accepts #AARRGGBB and named colours.
        return (Color)ColorConverter.ConvertFromString(hex);
    }

    /// <summary>
    /// Builds a brush from <c>#RRGGBB</c>.
    /// </summary>
    public static Brush ParseBrush(string hex)
    {
        return Freeze(new SolidColorBrush(ParseColor(hex)));
    }

    /// <summary>
    /// Derives a tint of base color with an explicit alpha.
    /// </summary>
    private static Color Derive(Color color, byte alpha)
    {
        return Color.FromArgb(alpha, color.R, color.G, color.B);
    }

    /// <summary>
    /// Linearly interpolates in straight sRGB (no linearization).
    /// </summary>
    private static Color Blend(Color from, Color to, double t)
    {
        // The (byte) cast truncates. For t in 0..1 each channel stays between its endpoints. The
        // result is always opaque, because the input alpha is dropped.
        return Color.FromRgb(
            (byte)(from.R + ((to.R - from.R) * t)),
            (byte)(from.G + ((to.G - from.G) * t)),
            (byte)(from.B + ((to.B - from.B) * t)));
    }

    /// <summary>
    /// Freezes the freezable and returns it.
    /// </summary>
    private static T Freeze<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }
}
