/*
 * Immutable positional records holding the fields of account and profile calls (sign-up, sign-in,
 * refresh, logout, password change, avatar and style updates) and of name styles, badges and call
 * results.
 */
namespace Reflex.Authentication;

/// <summary>
/// Only Id, Name and Colors are required; Colors is an array, so record equality compares it by
/// reference, not by content.
/// </summary>
public sealed record NameStyleBody(
    string Id,
    string Name,
    string[] Colors,
    bool Glow = false,
    bool Shimmer = false,
    bool Exclusive = false,
    string? Plate = null,
    string? Effect = null);

/// <summary>
/// Profile defaults to null, so a result can be built from Ok, Code and Message alone.
/// </summary>
public sealed record ProfileUpdateBody(
    bool Ok,
    string? Code,
    string? Message,
    ProfileBody? Profile = null);

public sealed record AvatarBody(
    string RefreshToken,
    string DeviceId,
    string Png);

/// <summary>
/// The style fields are nullable yet have no defaults, so each must still be passed, even as null.
/// </summary>
public sealed record ProfileStyleBody(
    string RefreshToken,
    string DeviceId,
    string? Decoration,
    string? Banner,
    string? NameStyle,
    string? Title);

public sealed record BadgeBody(
    string Id,
    string Name,
    string? Emoji = null,
    string? Description = null,
    string? Category = null,
    string? Color = null,
    string? Color2 = null,
    string? Icon = null);

public sealed record RegisterBody(
    string Username,
    string Email,
    string Password,
    string LicenseKey,
    string DeviceId,
    string Version);

public sealed record LoginBody(
    string Username,
    string Password,
    string DeviceId,
    string Version);

public sealed record RefreshBody(
    string RefreshToken,
    string DeviceId,
    string Version);

/// <summary>
/// Needs only the refresh token, with no DeviceId.
/// </summary>
public sealed record LogoutBody(string RefreshToken);

public sealed record ChangePasswordBody(
    string RefreshToken,
    string DeviceId,
    string CurrentPassword,
    string NewPassword);

public sealed record SessionBody(
    string RefreshToken,
    string DeviceId);

/// <summary>
/// The server's answer to the account calls. Token and RefreshToken come only with Ok.
/// </summary>
public sealed record AuthResponseBody(
    bool Ok,
    string? Code,
    string? Message,
    string? Token,
    string? RefreshToken);
