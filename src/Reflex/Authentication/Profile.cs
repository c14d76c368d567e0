/*
 * Immutable records describing a profile's appearance: the current avatar, decoration, banner,
 * name style and title, with optional arrays of those same item kinds.
 */
namespace Reflex.Authentication;

/// <summary>
/// Only the first five values are required; Title and every array default to null when omitted, so
/// readers must handle null.
/// </summary>
public sealed record ProfileBody(bool Enabled, string AvatarUrl, DecorationBody Decoration, BannerBody Banner, NameStyleBody NameStyle, DecorationBody[] Decorations = null, BannerBody[] Banners = null, NameStyleBody[] NameStyles = null, TitleBody Title = null, TitleBody[] Titles = null);
public sealed record TitleBody(string Id, string Name, string[] Colors, string Effect = null, bool Exclusive = false);
/// <summary>
/// Speed defaults to 3 when not given.
/// </summary>
public sealed record DecorationBody(string Id, string Name, string Kind, string[] Colors, double Speed = 3, string Category = null, bool Exclusive = false);
public sealed record BannerBody(string Id, string Name, string[] Colors, double Angle = 0, string Pattern = null, bool Shine = false, string Effect = null, bool Exclusive = false);
