/*
 * Declares sealed positional records for account operations, holding refresh tokens, device ids,
 * license keys and usage counts as immutable init-only properties.
 */
namespace Reflex.Authentication;

public sealed record DiscordCodeBody(bool Ok, string? Code, string? Message, string? LinkCode, DateTime? ExpiresUtc);
public sealed record WallBody(string RefreshToken, string? DeviceId, bool Hide);
public sealed record RedeemBody(string LicenseKey, string? DeviceId, string? RefreshToken, string? Username, string? Password);
public sealed record ReflexRedeemBody(string RefreshToken, string? DeviceId, string Key);
/// <summary>
/// Record equality compares array members by reference, not contents, so two instances holding
/// equal lists are unequal; the same holds for Last7 below.
/// </summary>
public sealed record SupportersBody(string[] Supporters);
public sealed record StatsBody(
    string RefreshToken, string? DeviceId,
    long Week, long Today, long AllTime, long Runs, long ClickerClicks,
    long[] Last7, string? TopMacro, long TopMacroWeek);
