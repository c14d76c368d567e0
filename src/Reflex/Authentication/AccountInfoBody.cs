/*
 * Immutable record of an account-info result: an Ok flag with Code and Message, then account, key,
 * supporter, feature and profile data, nesting BadgeBody, ProfileBody and ReflexBody.
 */
namespace Reflex.Authentication;

/// <summary>
/// Trailing parameters have defaults so callers may omit them; only ClickerEnabled defaults to
/// true.
/// </summary>
public sealed record AccountInfoBody(
    bool Ok, string? Code, string? Message,
    string? Username, string? Email,
    DateTime? CreatedUtc, string? KeyHint, DateTime? ExpiresUtc,
    bool DeviceLocked, DateTime? LastSeenUtc,
    bool IsSupporter, DateTime? SupporterUntilUtc, bool SupporterLifetime,
    bool HideFromWall, bool IsBetaTester = false,
    bool DiscordLinked = false, int BugReports = 0, string? Role = null,
    bool LibraryEnabled = false, bool ClickerEnabled = true,
    string[]? EventBadges = null, string? ActiveEvent = null,
    bool LibraryPreview = false,
    BadgeBody[]? Badges = null, string[]? Access = null,
    ProfileBody? Profile = null, string[]? Featured = null,
    ReflexBody? Reflex = null);
