namespace Reflex.Models;

/// <summary>One built-in look: an accent + background + panel palette.</summary>
/// <param name="Id">The persisted theme id (<c>ReflexSettings.Theme</c>).</param>
/// <param name="Name">The display name.</param>
/// <param name="Tagline">A short flavor line.</param>
/// <param name="Bg">Page background hex.</param>
/// <param name="Panel">Card/panel background hex.</param>
/// <param name="Stage">Stage background hex.</param>
/// <param name="Accent">The accent hex.</param>
/// <param name="Text">Primary text hex.</param>
/// <param name="Faint">Low-contrast sublabel hex.</param>
/// <param name="OnAccent">Text drawn ON the accent fill.</param>
public sealed record ThemeDef(
    string Id,
    string Name,
    string Tagline,
    string Bg,
    string Panel,
    string Stage,
    string Accent,
    string Text,
    string Faint,
    string OnAccent);
