/*
 * Immutable record holding a refresh token, a device id and a like flag.
 */
namespace Reflex.Authentication;

public sealed record CommunityLikeBody(string RefreshToken, string DeviceId, bool Like);
