/*
 * Immutable record grouping a refresh token, a device id and an array of string ids.
 */
namespace Reflex.Authentication;

public sealed record FeaturedBody(string RefreshToken, string DeviceId, string[] Ids);
