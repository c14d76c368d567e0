using Reflex.Models;

namespace Reflex.Authentication;

/// <summary>What a sign-in or account call came to, as the server's codes map onto it.</summary>
public enum AuthResultCode
{
    Ok,
    NoSavedSession,
    BadInput,
    InvalidKey,
    KeyUsed,
    UsernameTaken,
    EmailTaken,
    WrongCredentials,
    Disabled,
    Expired,
    DeviceMismatch,
    SessionExpired,
    BadResponse,
    ServerError,
    ServerUnreachable,
    RateLimited
}

/// <summary>
/// The answer AccountService gives the UI: a code, the text to show, and the session on a sign-in.
/// </summary>
public sealed class AuthResult(AuthResultCode code, string? message = null, LicenseSession? session = null)
{
    public AuthResultCode Code { get; } = code;

    public string? Message { get; } = message;

    public LicenseSession? Session { get; } = session;

    public bool IsOk => Code == AuthResultCode.Ok;

    /// <summary>The server said no to this account or session: it is gone.</summary>
    public bool IsRejection => Code is AuthResultCode.WrongCredentials or AuthResultCode.Disabled
        or AuthResultCode.Expired or AuthResultCode.DeviceMismatch or AuthResultCode.SessionExpired;

    /// <summary>The server couldn't answer. Every other failure is inconclusive.</summary>
    public bool IsConnectivityProblem => Code is AuthResultCode.ServerUnreachable or AuthResultCode.ServerError;
}
