using System.Net.Http;

namespace Reflex.Authentication;

// Server endpoints + baked-in public key.
//
// The key is safe to ship in a single-file exe: it can verify tokens but not forge
// them. The private half lives only on the server.
public static class AuthConfig
{
    /// <summary>
    /// The environment variable AUTH_SERVER_URL when set, else the built-in address. The trailing
    /// slash must stay. Without it, relative paths such as "v1/..." and
    /// "forgot-password/" would replace the last path segment instead of appending. Every request
    /// is refused unless this address passes IsServerUrlAllowed.
    /// </summary>
    public static Uri ServerUrl { get; } =
        new(Environment.GetEnvironmentVariable("AUTH_SERVER_URL") is { Length: > 0 } url ? url : "https://reflex-server.example/");

    // Where the login's "Forgot password?" link opens — the site's own recovery page.
    public static Uri ForgotPasswordUrl => new(ServerUrl, "forgot-password/");

    // The one check a request to ServerUrl must pass first:
    // https on the network and loopback for local testing is the whole policy.
    public static bool IsServerUrlAllowed(Uri url)
        => url.Scheme == Uri.UriSchemeHttps || url.IsLoopback;

    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwDh4jpsk0Kgui1/ONsCEogiubr12bmZl3VpHZv5Ac7ARgh2d4IwXiP/z/8qOJ46eGMtVLHzwMRTIpda6Cw7/EQ==";

    public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(30);

    // Cap on how long a request may take before it's treated as unreachable — keeps a
    // half-open connection from hanging forever instead of failing within a few seconds.
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
}
