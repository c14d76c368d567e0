namespace Reflex.Models;

/// <summary>A signed-in-license snapshot: <see cref="LicenseExpiresUtc"/> is null for a license without
/// an expiry, <see cref="TokenExpiresUtc"/> the session token's expiry, and <see cref="IsOffline"/> marks
/// a session that did not come from the network.
/// </summary>
public sealed record LicenseSession(
    string Username,
    DateTime? LicenseExpiresUtc,
    DateTime TokenExpiresUtc,
    bool IsOffline);
