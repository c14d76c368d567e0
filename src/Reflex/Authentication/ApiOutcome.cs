namespace Reflex.Authentication;

/// <summary>
/// What the server said, in a branching-friendly shape. <see cref="Token"/> is set only on
/// a success that must verify; <see cref="RefreshToken"/> too, on login/register only:
/// the long-lived account token that mints future session tokens.
/// </summary>
public sealed record ApiOutcome(AuthResultCode Code, string? Message,
                                string? Token = null, string? RefreshToken = null);
