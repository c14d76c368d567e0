/*
 * Wraps the app's calls to its account server in one HttpClient and turns each answer into a value
 * the caller can branch on. Every method first checks AuthConfig.IsServerUrlAllowed against
 * AuthConfig.ServerUrl and sends nothing when that check fails. Account actions that return tokens
 * or a result code go through PostAsync, which maps the server's code string to AuthResultCode.
 * Profile edits go through PostProfileAsync, and the remaining methods parse their own reply and
 * fall back to null, an empty array or a (false, message) pair. Each method catches its own set of
 * transport and parse exceptions; anything outside that set reaches the caller.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Reflex.Localization;

namespace Reflex.Authentication;

// Typed client for the backend at AuthConfig.ServerUrl. Each call maps the DTO
// answer to AuthResultCode.* and collapses transport failures into one "couldn't
// reach the server" outcome.
public sealed class AuthApiClient : IDisposable
{
    /// <summary>
    /// Owned by this instance and shared by every request; Dispose releases it, so no method works
    /// after Dispose.
    /// </summary>
    private readonly HttpClient _http;

    public AuthApiClient()
    {
        // BaseAddress is fixed here once, and ServerUrl is a get-only static computed once, so
        // every later IsServerUrlAllowed check tests the same address these requests actually go
        // to. A request that runs past RequestTimeout surfaces as TaskCanceledException, which
        // each method below catches.
        _http = new HttpClient { BaseAddress = AuthConfig.ServerUrl, Timeout = AuthConfig.RequestTimeout };
        // Tag our calls with the client version.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Reflex/" + AppInfo.Version);
    }

    /// <summary>
    /// Both the license key and AppInfo.ServerVersion travel in the body; the reply's code string
    /// becomes an AuthResultCode in PostAsync.
    /// </summary>
    public Task<ApiOutcome> RegisterAsync(
        string username, string email, string password, string licenseKey, string deviceId,
        CancellationToken ct = default)
        => PostAsync("v1/account/register",
            new RegisterBody(username, email, password, licenseKey, deviceId, AppInfo.ServerVersion), ct);

    /// <summary>
    /// On success the ApiOutcome carries the token pair from the reply; on failure, PostAsync gives
    /// a mapped code and a message.
    /// </summary>
    public Task<ApiOutcome> LoginAsync(string username, string password, string deviceId, CancellationToken ct = default)
        => PostAsync("v1/account/login", new LoginBody(username, password, deviceId, AppInfo.ServerVersion), ct);

    /// <summary>
    /// Exchanges a stored refresh token for a new pair; a "session_expired" or "device_mismatch"
    /// reply maps to its own AuthResultCode for the caller to act on.
    /// </summary>
    public Task<ApiOutcome> RefreshAsync(string refreshToken, string deviceId, CancellationToken ct = default)
        => PostAsync("v1/account/refresh", new RefreshBody(refreshToken, deviceId, AppInfo.ServerVersion), ct);

    /// <summary>
    /// Sends only the refresh token, with no device id or version.
    /// </summary>
    public Task<ApiOutcome> LogoutAsync(string refreshToken, CancellationToken ct = default)
        => PostAsync("v1/account/logout", new LogoutBody(refreshToken), ct);

    /// <summary>
    /// Unlike register, login and refresh, this body carries no AppInfo.ServerVersion.
    /// </summary>
    public Task<ApiOutcome> ChangePasswordAsync(
        string refreshToken, string deviceId, string currentPassword, string newPassword,
        CancellationToken ct = default)
        => PostAsync("v1/account/change-password",
            new ChangePasswordBody(refreshToken, deviceId, currentPassword, newPassword), ct);

    /// <summary>Live profile for the signed-in account, or null when the server answers
    /// no (invalid/expired session) or can't be reached.</summary>
    public async Task<AccountInfoBody?> GetAccountInfoAsync(
        string refreshToken, string deviceId, CancellationToken ct = default)
    {
        // Same refusal as PostAsync, or this call would ship the session to any URL set in config.
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            // The same refusal is reported as null, the same value as a rejected session or a
            // network failure.
            return null;
        }

        try
        {
            // The session goes in a POST body rather than the URL.
            using var response = await _http.PostAsJsonAsync(
                "v1/account/me", new SessionBody(refreshToken, deviceId), ct).ConfigureAwait(false);
            // The body is parsed whatever the status code, so an error reply that still
            // deserializes is judged only by its Ok flag on the next line.
            var info = await response.Content.ReadFromJsonAsync<AccountInfoBody>(ct).ConfigureAwait(false);
            // A reply with Ok false, or a JSON null, becomes null, so callers see one "no profile"
            // value for every failure.
            return info is { Ok: true } ? info : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The parameters arrive as key, deviceId, refreshToken but the body is built as refreshToken,
    /// deviceId, key, so the argument order here differs from the body's order.
    /// </summary>
    public Task<ApiOutcome> RedeemReflexAsync(string key, string deviceId, string refreshToken, CancellationToken ct = default)
        => PostAsync("v1/reflex/redeem", new ReflexRedeemBody(refreshToken, deviceId, key), ct);

    /// <summary>Extends the signed-in account's own license.</summary>
    public Task<ApiOutcome> RedeemAsync(
        string licenseKey, string deviceId, string? refreshToken, string? username = null, string? password = null,
        CancellationToken ct = default)
        => PostAsync("v1/account/redeem",
            new RedeemBody(licenseKey, deviceId, refreshToken, username, password), ct);

    /// <summary>One-time code to link a Discord account, or null when the server isn't reachable or allowed.</summary>
    public async Task<DiscordCodeBody?> GetDiscordCodeAsync(string refreshToken, string deviceId, CancellationToken ct = default)
    {
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            // Null here, on a transport error or on unparseable JSON; the reply's own contents are
            // returned as parsed, with no status check.
            return null;
        }

        try
        {
            using var response = await _http.PostAsJsonAsync(
                "v1/account/discord/code", new SessionBody(refreshToken, deviceId), ct).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<DiscordCodeBody>(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Goes through PostAsync, so the result is an AuthResultCode and not a Discord-specific body.
    /// </summary>
    public Task<ApiOutcome> UnlinkDiscordAsync(string refreshToken, string deviceId, CancellationToken ct = default)
        => PostAsync("v1/account/discord/unlink", new SessionBody(refreshToken, deviceId), ct);

    /// <summary>Turns hiding on or off for this account's public wall.</summary>
    public Task<ApiOutcome> SetWallAsync(
        string refreshToken, string deviceId, bool hide, CancellationToken ct = default)
        => PostAsync("v1/account/wall", new WallBody(refreshToken, deviceId, hide), ct);

    /// <summary>Sends the opt-in per-player stats.</summary>
    public Task<ApiOutcome> SendStatsAsync(StatsBody body, CancellationToken ct = default)
        => PostAsync("v1/account/stats", body, ct);

    /// <summary>Stops sharing the signed-in account's stats.</summary>
    public Task<ApiOutcome> HideStatsAsync(string refreshToken, string deviceId, CancellationToken ct = default)
        => PostAsync("v1/account/stats/hide", new SessionBody(refreshToken, deviceId), ct);

    /// <summary>Sets the signed-in account's featured badges.</summary>
    public async Task<(bool Ok, string Message)> SetFeaturedAsync(FeaturedBody body, CancellationToken ct = default)
    {
        // The refusal uses the same localized message as PostAsync, returned as a (false, message)
        // pair instead of an ApiOutcome.
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            return (false, Loc.T("authapiclient.the_login_server_address_is"));
        }

        try
        {
            using var response = await _http.PostAsJsonAsync("v1/account/badges/featured", body, ct).ConfigureAwait(false);
            // Starts as null so an unparseable body falls through to the fallback messages below
            // instead of throwing.
            FeaturedResultBody? outcome = null;
            try
            {
                outcome = await response.Content.ReadFromJsonAsync<FeaturedResultBody>(ct).ConfigureAwait(false);
            }
            catch (JsonException)
            {
            }

            // Success needs both a 2xx status and Ok true in the body; a 2xx with an unreadable
            // body is not counted as success.
            var ok = response.IsSuccessStatusCode && outcome is { Ok: true };
            // The server's own Message wins whenever it parsed; only without it does the status
            // code pick between the "saved" and "couldn't save" texts.
            return (ok, outcome?.Message ?? (response.IsSuccessStatusCode ? Loc.T("common.saved_dot") : Loc.T("authapiclient.couldn_t_save_that_try")));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NotSupportedException)
        {
            // JsonException is not in this filter, but the inner catch has already handled it
            // during reading.
            return (false, Loc.T("authapiclient.couldn_t_reach_the_pulse"));
        }
    }

    // Not ApiOutcome-shaped: returns the badges that just unlocked, and a
    // failure yields null rather than a message.
    public async Task<BadgeBody[]?> SendProgressAsync(ProgressBody body, CancellationToken ct = default)
    {
        // Null means "no answer", which the caller can tell apart from the empty array returned
        // when nothing unlocked.
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            return null;
        }

        try
        {
            using var response = await _http.PostAsJsonAsync("v1/account/progress", body, ct).ConfigureAwait(false);
            // Any non-2xx reply counts as a failure before the body is read.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var result = await response.Content.ReadFromJsonAsync<ProgressResultBody>(ct).ConfigureAwait(false);
            // A 2xx reply whose body is null or has no Earned list gives an empty array, meaning
            // "nothing new", not a failure.
            return result?.Earned ?? Array.Empty<BadgeBody>();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NotSupportedException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Uploads a PNG as the signed-in account's community avatar.</summary>
    public Task<ProfileUpdateBody> UploadAvatarAsync(
        string refreshToken, string deviceId, byte[] png, CancellationToken ct = default)
        => PostProfileAsync("v1/account/profile/avatar",
            new AvatarBody(refreshToken, deviceId, Convert.ToBase64String(png)), ct);

    /// <summary>Takes the avatar back down.</summary>
    public Task<ProfileUpdateBody> RemoveAvatarAsync(
        string refreshToken, string deviceId, CancellationToken ct = default)
        => PostProfileAsync("v1/account/profile/avatar/remove", new SessionBody(refreshToken, deviceId), ct);

    /// <summary>Replaces the profile style (decoration, banner, name style and title).</summary>
    public Task<ProfileUpdateBody> SetProfileStyleAsync(
        string refreshToken, string deviceId, string decoration, string banner, string nameStyle,
        string title, CancellationToken ct = default)
        => PostProfileAsync("v1/account/profile/style",
            new ProfileStyleBody(refreshToken, deviceId, decoration, banner, nameStyle, title), ct);

    /// <summary>
    /// Shared by the avatar and style calls; it always returns a ProfileUpdateBody, never null,
    /// using the string codes "rate_limited", "server_error" and "offline" for its own failures.
    /// </summary>
    private async Task<ProfileUpdateBody> PostProfileAsync<TBody>(
        string path, TBody body, CancellationToken ct)
    {
        // The same refusal as PostAsync: the session goes nowhere but an allowed address.
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            // The refusal is reported with the same "server_error" code as an unparseable reply,
            // so the caller cannot tell the two apart by code.
            return new ProfileUpdateBody(false, "server_error", Loc.T("authapiclient.the_login_server_address_is"), null);
        }

        try
        {
            using var response = await _http.PostAsJsonAsync(path, body, ct).ConfigureAwait(false);
            // 429 is checked before the body is read, so any body on a rate-limited reply is
            // ignored.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return new ProfileUpdateBody(false, "rate_limited", Loc.T("authapiclient.slow_down_a_little_and"), null);
            }

            // Apart from 429 there is no status check: any body that parses is returned as the
            // server wrote it, including the server's own failure bodies.
            ProfileUpdateBody? result = null;
            try
            {
                result = await response.Content.ReadFromJsonAsync<ProfileUpdateBody>(ct).ConfigureAwait(false);
            }
            catch (JsonException)
            {
            }
            catch (NotSupportedException)
            {
            }

            // Reached when the body was empty, not JSON or a JSON null.
            return result ?? new ProfileUpdateBody(false, "server_error", Loc.T("authapiclient.couldn_t_save_that_right"), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Here a timeout or a caller cancellation both report "offline"; neither is rethrown.
            return new ProfileUpdateBody(false, "offline", Loc.T("authapiclient.couldn_t_reach_pulse_check"), null);
        }
    }

    /// <summary>Fetches an uploaded avatar PNG from a server-served <paramref name="avatarUrl"/>.
    /// Any failure — refused path or server address, transport error, oversized body — yields null.</summary>
    public async Task<byte[]?> GetAvatarAsync(string avatarUrl, CancellationToken ct = default)
    {
        // Refuse anything outside "/v1/avatars/" so a tampered entry can't make us GET an arbitrary path/host.
        if (!avatarUrl.StartsWith("/v1/avatars/", StringComparison.Ordinal) || avatarUrl.Length > 80)
        {
            // Both checks run before the address check. For example "/v1/avatars/abc.png" passes,
            // while "/v1/other" or any string longer than 80 characters gets null without a
            // request.
            return null;
        }

        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            return null;
        }

        try
        {
            // The leading slash is removed so the path resolves under BaseAddress. With a base
            // ending in a slash, "v1/avatars/abc.png" is appended to the base path, where
            // "/v1/..." would reset it to the host root.
            using var response = await _http.GetAsync(avatarUrl.TrimStart('/'), ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // The whole body is read before its size is judged. Only 1 to 716800 bytes (700 ×
            // 1024) is returned, and an empty body also gives null.
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // Refuse anything bigger than 700 KB rather than trusting it.
            return bytes.Length is > 0 and <= 716800 ? bytes : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // JsonException cannot occur here since no JSON is parsed.
            return null;
        }
    }

    /// <summary>Public list of recorded supporters (no auth), or an empty array on a refused
    /// server address or transport/parse failure.</summary>
    public async Task<string[]> GetSupportersAsync(CancellationToken ct = default)
    {
        // An empty array stands for every failure, the same value as a real empty list.
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            return Array.Empty<string>();
        }

        try
        {
            // GetFromJsonAsync throws HttpRequestException on a non-2xx status, so a server error
            // also ends in the empty array below.
            var body = await _http.GetFromJsonAsync<SupportersBody>("v1/supporters", ct).ConfigureAwait(false);
            // A JSON null body or a missing Supporters field also gives an empty array.
            return body?.Supporters ?? Array.Empty<string>();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>The community set feed, or null on failure.</summary>
    public async Task<CommunitySetBody[]?> GetCommunityAsync(CancellationToken ct = default)
    {
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            return null;
        }

        try
        {
            // A non-2xx status throws inside GetFromJsonAsync and lands in the catch, so null
            // covers both HTTP and parse failures.
            return await _http.GetFromJsonAsync<CommunitySetBody[]>("v1/community", ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The signed-in user's own submissions, or null on failure.</summary>
    public async Task<MySubmissionBody[]?> GetMySubmissionsAsync(string refreshToken, string deviceId, CancellationToken ct = default)
    {
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            return null;
        }

        try
        {
            using var response = await _http.PostAsJsonAsync(
                "v1/community/mine", new SessionBody(refreshToken, deviceId), ct).ConfigureAwait(false);
            // A 2xx body of JSON null also gives null, the same as a failure.
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<MySubmissionBody[]>(ct).ConfigureAwait(false)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>A set submission (needs a signed-in account). Not ApiOutcome-shaped:
    /// the caller only needs the raw server message.</summary>
    public async Task<(bool Ok, string Message)> SubmitCommunityAsync(CommunitySubmitBody body, CancellationToken ct = default)
    {
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            return (false, Loc.T("authapiclient.the_login_server_address_is"));
        }

        try
        {
            // No status check comes first; the body is parsed on errors too, so the server's
            // rejection message can be shown.
            using var response = await _http.PostAsJsonAsync("v1/community", body, ct).ConfigureAwait(false);
            CommunityResultBody? result = null;
            try
            {
                result = await response.Content.ReadFromJsonAsync<CommunityResultBody>(ct).ConfigureAwait(false);
            }
            catch (JsonException)
            {
            }

            // Success needs both a 2xx status and Ok true. The server's Message is preferred on
            // either branch, and the localized text only fills in when it is missing.
            return response.IsSuccessStatusCode && result?.Ok == true
                ? (true, result.Message ?? Loc.T("authapiclient.submitted"))
                : (false, result?.Message ?? Loc.T("authapiclient.couldn_t_submit_right"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NotSupportedException)
        {
            // Caller cancellation is caught here as well, so this method returns a failure pair
            // instead of throwing.
            return (false, Loc.T("authapiclient.couldn_t_reach_pulse"));
        }
    }

    /// <summary>Fire-and-forget install count; failures are ignored entirely.</summary>
    public async Task CountCommunityInstallAsync(int id, string refreshToken, string deviceId, CancellationToken ct = default)
    {
        // Returns without any signal, matching the ignored outcome of the request itself.
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            return;
        }

        try
        {
            // The set id goes into the path; the response is disposed unread, so its status and
            // body have no effect.
            using var response = await _http.PostAsJsonAsync(
                $"v1/community/{id}/installed", new SessionBody(refreshToken, deviceId), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NotSupportedException)
        {
        }
    }

    /// <summary>Like/unlike a set, signed in. Null on transport failure or a refused server address; on a rejected
    /// action the result comes back false with the server's own message.</summary>
    public async Task<CommunityLikeResultBody?> LikeCommunityAsync(
        int id, bool like, string refreshToken, string deviceId, CancellationToken ct = default)
    {
        // Null is kept for "couldn't send"; a server refusal instead comes back as a result with
        // Ok false, built below.
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            return null;
        }

        try
        {
            using var response = await _http.PostAsJsonAsync(
                $"v1/community/{id}/like", new CommunityLikeBody(refreshToken, deviceId, like), ct).ConfigureAwait(false);
            // Stays null when the body is not JSON, which forces the synthesized failure result
            // below even on a 2xx status.
            CommunityLikeResultBody? result = null;
            try
            {
                result = await response.Content.ReadFromJsonAsync<CommunityLikeResultBody>(ct).ConfigureAwait(false);
            }
            catch (JsonException)
            {
            }

            // A parsed body on a 2xx status is returned as is. Otherwise the synthesized result
            // has Ok false, the opposite of the requested like flag, two zeros and the server's
            // message when one parsed.
            return response.IsSuccessStatusCode && result is not null
                ? result
                : new CommunityLikeResultBody(
                    false, !like, 0, 0, result?.Message ?? Loc.T("authapiclient.couldn_t_save_that_try"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NotSupportedException)
        {
            // JsonException is handled by the inner catch, so only transport errors, timeouts,
            // cancellation and NotSupportedException reach here.
            return null;
        }
    }

    /// <summary>The signed-in user's own liked-set ids. Null on failure rather than an
    /// empty array, so "couldn't tell" isn't mistaken for "you've liked nothing".</summary>
    public async Task<int[]?> GetLikedCommunityAsync(string refreshToken, string deviceId, CancellationToken ct = default)
    {
        // Null for a refused address, matching every other failure of this method.
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            return null;
        }

        try
        {
            using var response = await _http.PostAsJsonAsync(
                "v1/community/liked", new SessionBody(refreshToken, deviceId), ct).ConfigureAwait(false);
            // A non-2xx status gives null. A 2xx with a JSON null body or a missing Ids list gives
            // an empty array, meaning "liked nothing".
            return response.IsSuccessStatusCode
                ? (await response.Content.ReadFromJsonAsync<CommunityLikedBody>(ct).ConfigureAwait(false))?.Ids ?? Array.Empty<int>()
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NotSupportedException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Withdraws one of the signed-in user's submissions. Not ApiOutcome-shaped:
    /// the caller only needs the raw server message, and a refusal comes as a normal
    /// (false, message) answer, not a transport failure.</summary>
    public async Task<(bool Ok, string Message)> WithdrawCommunityAsync(
        int id, string refreshToken, string deviceId, CancellationToken ct = default)
    {
        // The refusal shares its message with the other (false, message) methods.
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            return (false, Loc.T("authapiclient.the_login_server_address_is"));
        }

        try
        {
            // The set id goes into the path, as in the like and install calls.
            using var response = await _http.PostAsJsonAsync(
                $"v1/community/{id}/withdraw", new SessionBody(refreshToken, deviceId), ct).ConfigureAwait(false);
            CommunityResultBody? result = null;
            try
            {
                result = await response.Content.ReadFromJsonAsync<CommunityResultBody>(ct).ConfigureAwait(false);
            }
            catch (JsonException)
            {
            }

            // Uses the same rule as SubmitCommunityAsync: a 2xx status and Ok true are both
            // needed, and the server's Message is preferred on either branch.
            return response.IsSuccessStatusCode && result?.Ok == true
                ? (true, result.Message ?? Loc.T("authapiclient.withdrawn"))
                : (false, result?.Message ?? Loc.T("authapiclient.couldn_t_withdraw_that_try"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NotSupportedException)
        {
            // The same unreachable message is used for timeouts, cancellation and transport
            // errors.
            return (false, Loc.T("authapiclient.couldn_t_reach_pulse"));
        }
    }

    /// <summary>
    /// Disposes the shared client; later calls throw ObjectDisposedException, which none of the
    /// catch filters include.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// The common route for calls that answer with an AuthResponseBody. The order is: address
    /// check, then 429, then parse, then the Ok flag, then the code string. Only the Ok path
    /// carries tokens; every other ApiOutcome leaves both token slots null.
    /// </summary>
    private async Task<ApiOutcome> PostAsync<TBody>(string path, TBody body, CancellationToken ct)
    {
        // Refuse to send anything to a server address that isn't https or loopback.
        if (!AuthConfig.IsServerUrlAllowed(AuthConfig.ServerUrl))
        {
            // The refusal reports ServerError, so the caller treats it like a server fault rather
            // than as retryable ServerUnreachable.
            return new ApiOutcome(AuthResultCode.ServerError, Loc.T("authapiclient.the_login_server_address_is"), null, null);
        }

        try
        {
            // Request and response use the default System.Text.Json web options that the Json
            // extension methods apply.
            using var response = await _http.PostAsJsonAsync(path, body, ct).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // Returned before parsing, so a rate-limit body with its own code or message is
                // never read.
                return new ApiOutcome(AuthResultCode.RateLimited, Loc.T("authapiclient.too_many_attempts_wait_a"), null,
                    null);
            }

            AuthResponseBody? dto = null;
            try
            {
                // The body is read on any status, since failure replies carry their code and
                // message in the same shape.
                dto = await response.Content.ReadFromJsonAsync<AuthResponseBody>(ct).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                // Unparseable body (empty 502 page, HTML error from a proxy): fall through to a generic server error.
            }
            catch (NotSupportedException)
            {
            }

            if (dto is null)
            {
                // Without a usable body, the status picks the code. For example, a 502 with an
                // HTML page gives ServerError, while a 404 with the same page gives BadResponse.
                return response.StatusCode >= HttpStatusCode.InternalServerError
                    ? new ApiOutcome(AuthResultCode.ServerError, Loc.T("authapiclient.the_login_server_had_a"), null, null)
                    : new ApiOutcome(AuthResultCode.BadResponse, Loc.T("authapiclient.unexpected_reply_from_the_login"), null, null);
            }

            // Ok is trusted over the HTTP status, so a body with Ok true yields tokens even on a
            // non-2xx reply.
            if (dto.Ok)
            {
                return new ApiOutcome(AuthResultCode.Ok, null, dto.Token, dto.RefreshToken);
            }

            // Exact, case-sensitive matches only. An unknown or null code, say "banned", falls to
            // BadResponse but still keeps the server's message.
            var code = dto.Code switch
            {
                "bad_request" => AuthResultCode.BadInput,
                "invalid_key" => AuthResultCode.InvalidKey,
                "key_used" => AuthResultCode.KeyUsed,
                "username_taken" => AuthResultCode.UsernameTaken,
                "email_taken" => AuthResultCode.EmailTaken,
                "wrong_credentials" => AuthResultCode.WrongCredentials,
                "disabled" => AuthResultCode.Disabled,
                "expired" => AuthResultCode.Expired,
                "device_mismatch" => AuthResultCode.DeviceMismatch,
                "session_expired" => AuthResultCode.SessionExpired,
                _ => AuthResultCode.BadResponse
            };
            // The server's message is shown when present; otherwise a generic localized text fills
            // in.
            return new ApiOutcome(code, dto.Message ?? Loc.T("common.something_went_wrong"), null, null);
        }
        catch (HttpRequestException)
        {
            // DNS, connection and TLS failures all land here as the retryable ServerUnreachable.
            return new ApiOutcome(AuthResultCode.ServerUnreachable, Loc.T("authapiclient.can_t_reach_the_login"), null, null);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Not cancelled by the caller, so this is the request's own timeout.
            // Mark it retryable (ServerUnreachable), like the HttpRequestException above.
            return new ApiOutcome(AuthResultCode.ServerUnreachable,
                Loc.T("authapiclient.the_login_server_didn_t"), null, null);
        }
    }
}
