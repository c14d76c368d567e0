/*
 * Immutable record pairing a token and device id with 64-bit macro, run and click counts.
 */
namespace Reflex.Authentication;

public sealed record ProgressBody(string RefreshToken, string DeviceId, long Macros, long Runs, long Clicks);
