namespace Reflex.Models;

/// <summary>
/// The built-in Reflex themes. The first id is the default; an unknown value falls back to it.
/// </summary>
public static class ThemeCatalog
{
    /// <summary>The default theme id - Circuit.</summary>
    public const string DefaultId = "circuit";

    /// <summary>All themes, in display order - Circuit first (the DEFAULT).</summary>
    public static readonly IReadOnlyList<ThemeDef> All =
    [
        new("circuit", "Circuit", "The Reflex default", "#060509", "#0C0B11", "#171C2A", "#2EE6FF", "#F2EEF7", "#8E85A0", "#04161B"),
        new("ember",   "Ember",   "Hot orange on charcoal", "#0A0706", "#15100E", "#241712", "#FF7A1A", "#F7EFEA", "#A08F86", "#1F0E02"),
        new("aurora",  "Aurora",  "Mint green, northern lights", "#050A09", "#0C1413", "#10231F", "#3DFFB4", "#ECF7F3", "#84A099", "#03190F"),
        new("sakura",  "Sakura",  "Soft pink, late night", "#0A0609", "#150E13", "#24141F", "#FF7EB6", "#F7EDF2", "#A0879A", "#24061A"),
        new("royal",   "Royal",   "Gold on deep navy", "#05070D", "#0C101A", "#131B30", "#FFD45E", "#F1F0F7", "#8A8FA6", "#1F1602"),
        new("mono",    "Mono",    "Pure black and white", "#070708", "#101012", "#1A1A1E", "#F2F2F5", "#F2F2F5", "#8C8C96", "#0A0A0C"),
    ];

    /// <summary>Resolve an id (case-insensitive) to its palette, falling back to the default for an unknown name.</summary>
    public static ThemeDef Get(string? id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];
}
