using Reflex.Localization;
using Reflex.Models;

namespace Reflex.Authentication;

/// <summary>
/// The app's one view of "am I allowed to use this right now".
///
/// All session policy lives here: how the token is checked, what happens on connection
/// loss, when the session is given up. The UI asks this class one question — Current —
/// and the answer is already reconciled with the clock, the verified token and the
/// network knowledge we have.
///
/// Threading: every field lives under _gate; methods are safe to call from any thread.
/// SessionRevoked and SessionUpdated are raised OUTSIDE the lock, because a handler may
/// re-enter this class.
/// </summary>
public sealed class AccountService : IDisposable
{
    // The server's PUBLIC key only. A token carrying a valid signature is necessarily
    // our server speaking.
    private const string PublicKeyB64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwDh4jpsk0Kgui1/ONsCEogiubr12bmZl3VpHZv5Ac7ARgh2d4IwXiP/z/8qOJ46eGMtVLHzwMRTIpda6Cw7/EQ==";

    /// <summary>
    /// Built once for the whole type, so its message is translated in whatever language is active
    /// the first time AccountService is touched. Every profile call returns this same instance
    /// while signed out.
    /// </summary>
    private static readonly ProfileUpdateBody LoggedOut =
        new(false, "session_expired", Loc.T("accountservice.please_log_in_again"), null);

    private readonly AuthApiClient _api = new();
    private readonly LicenseTokenVerifier _verifier = new(PublicKeyB64);
    private readonly SessionStore _store = new();
    /// <summary>
    /// Every server call and every token check carries this id. Tokens are verified against it, so
    /// a token issued for another device never verifies here.
    /// </summary>
    private readonly string _deviceId = DeviceId.Get();
    private readonly object _gate = new();

    private string? _refreshToken;
    private bool _remember;
    private CancellationTokenSource? _recheckCts;
    private LicenseSession? _current;

    /// <summary>The session went from signed-in to signed-out by itself: the session is gone.</summary>
    public event Action<string>? SessionRevoked;

    /// <summary>The session was reconfirmed or changed (carries the new state).</summary>
    public event Action<LicenseSession>? SessionUpdated;

    /// <summary>The usable session right now, or null when signed out. The single question the UI asks.</summary>
    public LicenseSession? Current { get { lock (_gate) return _current; } }

    /// <summary>The username whose sign-in is saved (for pre-filling the sign-in form), or null.</summary>
    public string? SavedUsername => _store.Load()?.Username;

    /// <summary>True when "stay logged in" is on — i.e. there is something to resume.</summary>
    public bool HasSavedSession => _store.Load() is not null;

    /// <summary>Usernames with a saved session.</summary>
    public IReadOnlyList<string> SavedAccounts =>
        _store.LoadAll().Select(s => s.Username ?? "").Where(u => u.Length > 0).ToList();

    /// <summary>
    /// Make a saved account the one the app signs in as. The caller must call TryResumeAsync
    /// right after, which validates it and falls back to signed-out when the session's gone.
    /// </summary>
    public bool SetActiveAccount(string username) => _store.SetActive(username);

    /// <summary>
    /// Forget one specific saved account: delete its session and best-effort tell the server.
    /// </summary>
    public async Task ForgetSavedAccountAsync(string username)
    {
        // The local row goes first, so the account is forgotten even when the server call below
        // fails or times out. If no row matched, nothing is sent.
        StoredSession? removed = _store.Remove(username);
        if (removed is null) return;
        // A three-second cap keeps a slow or absent server from stalling the UI.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await _api.LogoutAsync(removed.RefreshToken, timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* server couldn't be reached in time: row still removed */ }
    }

    /// <summary>Startup path: silently resume a remembered session, offline-capable.</summary>
    public async Task<AuthResult> TryResumeAsync()
    {
        StoredSession? stored = _store.Load();
        if (stored is null) return new AuthResult(AuthResultCode.NoSavedSession);

        // A success goes through Complete with remember forced on, which re-verifies the new token
        // and saves it with the same refresh token.
        ApiOutcome o = await _api.RefreshAsync(stored.RefreshToken, _deviceId).ConfigureAwait(false);
        if (o.Code == AuthResultCode.Ok)
            return Complete(o.Token!, stored.RefreshToken, remember: true);

        AuthResult fromServer = new(o.Code, o.Message);

        // The server says no: the session is gone. Offline with a verified, unexpired
        // stored token is the one case that still lets the app open.
        if (fromServer.IsRejection)
        {
            // A rejection from the server wins over any locally valid token: this account's saved
            // session is dropped and no offline fallback is tried.
            _store.Remove(stored.Username ?? "");
            return fromServer;
        }

        TokenPayload? offline;
        // Verify runs only on a connectivity problem (short-circuit), and it checks against the
        // current time, so an expired stored token gives null and falls through.
        if (fromServer.IsConnectivityProblem
            && (offline = _verifier.Verify(stored.Token, _deviceId, DateTime.UtcNow)) is not null)
        {
            var session = new LicenseSession(offline.Username, offline.AccountExpiresUtc,
                                             offline.ExpiresUtc, IsOffline: true);
            // The recheck loop starts even offline. Its first successful refresh replaces this
            // session with one whose IsOffline is false.
            Begin(stored.RefreshToken, remember: true, session);
            return new AuthResult(AuthResultCode.Ok, Loc.T("accountservice.offline_mode_the_login_server"), session);
        }

        // Also reached for any inconclusive code that is neither a rejection nor a connectivity
        // problem.
        return fromServer; // offline and the token has expired too
    }

    /// <summary>Username + password sign-in.</summary>
    public async Task<AuthResult> LoginAsync(string username, string password, bool remember)
    {
        // The username is trimmed before sending but the password is not. A whitespace-only
        // password passes this check and goes to the server as typed.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            return new AuthResult(AuthResultCode.BadInput, Loc.T("accountservice.enter_your_username_and_password"));

        ApiOutcome o = await _api.LoginAsync(username.Trim(), password, _deviceId).ConfigureAwait(false);
        return o.Code == AuthResultCode.Ok
            ? Complete(o.Token!, o.RefreshToken!, remember)
            : new AuthResult(o.Code, o.Message);
    }

    /// <summary>
    /// Account creation: username + optional email + password + a license key.
    /// </summary>
    public async Task<AuthResult> RegisterAsync(string username, string email, string password,
                                                string licenseKey, bool remember)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            return new AuthResult(AuthResultCode.BadInput, Loc.T("accountservice.choose_a_username_and_password"));

        // Email is optional; given, it must at least look like one.
        email = email?.Trim() ?? string.Empty;
        // This only looks for an '@' and a '.' anywhere in the string, so "a.b@c" passes.
        if (email.Length > 0 && (!email.Contains('@') || !email.Contains('.')))
            return new AuthResult(AuthResultCode.BadInput, Loc.T("accountservice.that_email_doesn_t_look"));

        // Normalize returns null when the key doesn't fit the expected format. The normalized
        // form, not the raw input, is sent.
        string? key = LicenseKeyFormat.Normalize(licenseKey);
        if (key is null)
            return new AuthResult(AuthResultCode.BadInput, Loc.T("accountservice.enter_your_license_key_like"));

        ApiOutcome o = await _api.RegisterAsync(username.Trim(), email, password, key, _deviceId)
                                 .ConfigureAwait(false);
        return o.Code == AuthResultCode.Ok
            ? Complete(o.Token!, o.RefreshToken!, remember)
            : new AuthResult(o.Code, o.Message);
    }

    // ---- profile -----------------------------------------------------------

    /// <summary>Freshly-read profile data for the logged-in account, or null logged out.</summary>
    public async Task<AccountInfoBody?> GetAccountInfoAsync()
    {
        // The token is copied under the lock and the call is made outside it, because a lock
        // cannot be held across an await. The same pattern runs through every account call below.
        // If the session ends mid-call, the request still goes out with the copied token.
        string? tok; lock (_gate) tok = _refreshToken;
        return tok is null ? null : await _api.GetAccountInfoAsync(tok, _deviceId).ConfigureAwait(false);
    }

    /// <summary>Add a license key to the signed-in account.</summary>
    public async Task<AuthResult> RedeemAsync(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new AuthResult(AuthResultCode.BadInput, Loc.T("accountservice.paste_your_license_key_first"));

        string? tok; lock (_gate) tok = _refreshToken;
        if (tok is null)
            return new AuthResult(AuthResultCode.SessionExpired, Loc.T("accountservice.please_log_in_again"));

        ApiOutcome o = await _api.RedeemAsync(licenseKey.Trim(), _deviceId, tok).ConfigureAwait(false);
        // A redeemed key can change the account's expiry, so the session is re-read and published
        // now rather than at the next background tick.
        if (o.Code == AuthResultCode.Ok)
            await RefreshNowAsync().ConfigureAwait(false);
        return new AuthResult(o.Code, o.Message);
    }

    /// <summary>Claim a Reflex key on the signed-in account.</summary>
    public async Task<AuthResult> RedeemReflexAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return new AuthResult(AuthResultCode.BadInput, "Type your Reflex key first.");

        string? tok; lock (_gate) tok = _refreshToken;
        if (tok is null)
            return new AuthResult(AuthResultCode.SessionExpired, Loc.T("accountservice.please_log_in_again"));

        ApiOutcome o = await _api.RedeemReflexAsync(key.Trim(), _deviceId, tok).ConfigureAwait(false);
        return new AuthResult(o.Code, o.Message);
    }

    /// <summary>The login screen's alternative redeem path: username + password, no session needed.</summary>
    public async Task<AuthResult> RedeemWithPasswordAsync(string username, string password, string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            return new AuthResult(AuthResultCode.BadInput, Loc.T("accountservice.type_your_username_and_password"));
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new AuthResult(AuthResultCode.BadInput, Loc.T("accountservice.paste_your_new_license_key"));

        ApiOutcome o = await _api.RedeemAsync(licenseKey.Trim(), _deviceId, null, username.Trim(), password)
                                 .ConfigureAwait(false);
        return new AuthResult(o.Code, o.Message);
    }

    /// <summary>
    /// Re-read the account's session right now and publish the result, instead of
    /// waiting for the next background tick. Inconclusive answers are ignored.
    /// </summary>
    public async Task RefreshNowAsync()
    {
        string? tok; lock (_gate) tok = _refreshToken;
        if (tok is null) return;

        ApiOutcome o = await _api.RefreshAsync(tok, _deviceId).ConfigureAwait(false);
        if (o.Code != AuthResultCode.Ok) return;
        // A token that fails verification is ignored like any inconclusive answer: the current
        // session stays as it is.
        if (_verifier.Verify(o.Token!, _deviceId, DateTime.UtcNow) is not { } p) return;

        var session = new LicenseSession(p.Username, p.AccountExpiresUtc, p.ExpiresUtc, false);
        lock (_gate)
        {
            // Signed out or switched while the request was in flight: the answer is stale.
            if (_refreshToken != tok) return;
            _current = session;
        }
        // The new signed token is stored next to the unchanged refresh token, so a later offline
        // resume checks the latest one.
        if (_remember) _store.Save(new StoredSession(tok, o.Token!, p.Username));
        SessionUpdated?.Invoke(session);
    }

    /// <summary>
    /// Tell the server whether the account's profile goes on the public wall. False when
    /// signed out or when the server didn't confirm.
    /// </summary>
    public async Task<bool> SetWallVisibilityAsync(bool hide)
    {
        string? tok; lock (_gate) tok = _refreshToken;
        if (tok is null) return false;
        ApiOutcome o = await _api.SetWallAsync(tok, _deviceId, hide).ConfigureAwait(false);
        return o.Code == AuthResultCode.Ok;
    }

    /// <summary>The wall's supporter entries.</summary>
    public Task<string[]> GetSupportersAsync() => _api.GetSupportersAsync();

    public async Task<ProfileUpdateBody> UploadAvatarAsync(byte[] png)
    {
        string? tok; lock (_gate) tok = _refreshToken;
        return tok is null ? LoggedOut : await _api.UploadAvatarAsync(tok, _deviceId, png).ConfigureAwait(false);
    }

    public async Task<ProfileUpdateBody> RemoveAvatarAsync()
    {
        string? tok; lock (_gate) tok = _refreshToken;
        return tok is null ? LoggedOut : await _api.RemoveAvatarAsync(tok, _deviceId).ConfigureAwait(false);
    }

    public async Task<ProfileUpdateBody> SetProfileStyleAsync(string? decoration, string? banner,
                                                              string? nameStyle, string? title)
    {
        string? tok; lock (_gate) tok = _refreshToken;
        return tok is null ? LoggedOut
            : await _api.SetProfileStyleAsync(tok, _deviceId, decoration, banner, nameStyle, title).ConfigureAwait(false);
    }

    public Task<byte[]> GetAvatarAsync(string avatarUrl) => _api.GetAvatarAsync(avatarUrl);

    /// <summary>
    /// Send this device's usage snapshot to the server, tied to the signed-in account.
    /// Returns false while signed out.
    /// </summary>
    public async Task<bool> SendStatsAsync(StatsBody stats, CancellationToken ct = default)
    {
        string? tok; lock (_gate) tok = _refreshToken;
        if (tok is null) return false;
        // The `with` copy overwrites any RefreshToken or DeviceId the caller put in stats.
        return (await _api.SendStatsAsync(stats with { RefreshToken = tok, DeviceId = _deviceId }, ct)
                          .ConfigureAwait(false)).Code == AuthResultCode.Ok;
    }

    /// <summary>Set this account's wall trophy display. False + the server's message when it can't.</summary>
    public async Task<(bool Ok, string Msg)> SetFeaturedBadgesAsync(string[] ids)
    {
        string? tok; lock (_gate) tok = _refreshToken;
        return tok is null ? (false, Loc.T("accountservice.log_in_first"))
            : await _api.SetFeaturedAsync(new FeaturedBody(tok, _deviceId, ids)).ConfigureAwait(false);
    }

    /// <summary>
    /// Send whole-number lifetime totals; returns the account's badge list afterwards.
    /// Null while logged out or unreachable.
    /// </summary>
    public async Task<BadgeBody[]?> SendProgressAsync(long macros, long runs, long clicks)
    {
        string? tok; lock (_gate) tok = _refreshToken;
        if (tok is null) return null;
        return await _api.SendProgressAsync(new ProgressBody(tok, _deviceId, macros, runs, clicks))
                         .ConfigureAwait(false);
    }

    /// <summary>Take the current account's stats off the wall (local data untouched).</summary>
    public async Task<bool> HideStatsAsync(CancellationToken ct = default)
    {
        string? tok; lock (_gate) tok = _refreshToken;
        if (tok is null) return false;
        return (await _api.HideStatsAsync(tok, _deviceId, ct).ConfigureAwait(false)).Code == AuthResultCode.Ok;
    }

    /// <summary>True while a session is held.</summary>
    public bool IsLoggedIn { get { lock (_gate) return _refreshToken is not null; } }

    /// <summary>The community sets; null when unreachable.</summary>
    public Task<CommunitySetBody[]?> GetCommunityAsync() => _api.GetCommunityAsync();

    /// <summary>
    /// The signed-in account's own submitted sets. Null while signed out or unreachable.
    /// </summary>
    public async Task<MySubmissionBody[]?> GetMySubmissionsAsync()
    {
        string? tok; lock (_gate) tok = _refreshToken;
        return tok is null ? null
            : await _api.GetMySubmissionsAsync(tok, _deviceId).ConfigureAwait(false);
    }

    /// <summary>
    /// Send a set to the review queue with the signed-in account.
    /// </summary>
    public async Task<(bool Ok, string Msg)> SubmitCommunityAsync(
        string title, string game, string description, string[] codes)
    {
        string? tok; lock (_gate) tok = _refreshToken;
        return tok is null
            ? (false, Loc.T("accountservice.log_in_first"))
            : await _api.SubmitCommunityAsync(
                new CommunitySubmitBody(tok, _deviceId, title, game, description, codes))
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Record that this account installed a set. Records only while logged in.
    /// </summary>
    public async Task CountCommunityInstallAsync(int id)
    {
        string? tok; lock (_gate) tok = _refreshToken;
        if (tok is null) return;
        await _api.CountCommunityInstallAsync(id, tok, _deviceId).ConfigureAwait(false);
    }

    /// <summary>
    /// Like or un-like a community set. Must be logged in.
    /// </summary>
    public async Task<CommunityLikeResultBody> LikeCommunityAsync(int id, bool like)
    {
        string? tok; lock (_gate) tok = _refreshToken;
        // The signed-out reply reports the liked state as the opposite of the request, meaning
        // unchanged, with zero counts.
        return tok is null
            ? new CommunityLikeResultBody(false, !like, 0, 0, Loc.T("accountservice.log_in_to_like_sets"))
            : await _api.LikeCommunityAsync(id, like, tok, _deviceId).ConfigureAwait(false);
    }

    /// <summary>The ids this account currently likes; empty while signed out.</summary>
    public async Task<int[]> GetLikedCommunityAsync()
    {
        string? tok; lock (_gate) tok = _refreshToken;
        return tok is null ? Array.Empty<int>()
            : await _api.GetLikedCommunityAsync(tok, _deviceId).ConfigureAwait(false);
    }

    /// <summary>
    /// Take a published set back down.
    /// </summary>
    public async Task<(bool Ok, string Msg)> WithdrawCommunityAsync(int id)
    {
        string? tok; lock (_gate) tok = _refreshToken;
        return tok is null
            ? (false, Loc.T("accountservice.log_in_first"))
            : await _api.WithdrawCommunityAsync(id, tok, _deviceId).ConfigureAwait(false);
    }

    /// <summary>This account's Discord link code + link state. Null while signed out.</summary>
    public async Task<DiscordCodeBody?> GetDiscordCodeAsync()
    {
        string? tok; lock (_gate) tok = _refreshToken;
        return tok is null ? null : await _api.GetDiscordCodeAsync(tok, _deviceId).ConfigureAwait(false);
    }

    /// <summary>Remove the Discord link. False until actually unlinked.</summary>
    public async Task<bool> UnlinkDiscordAsync()
    {
        string? tok; lock (_gate) tok = _refreshToken;
        return tok is not null && (await _api.UnlinkDiscordAsync(tok, _deviceId).ConfigureAwait(false)).Code == AuthResultCode.Ok;
    }

    /// <summary>
    /// Change the signed-in account's password (needs the current one).
    /// </summary>
    public async Task<AuthResult> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        if (string.IsNullOrEmpty(currentPassword) || string.IsNullOrEmpty(newPassword))
            return new AuthResult(AuthResultCode.BadInput, Loc.T("accountservice.fill_in_your_current_and"));

        string? tok; lock (_gate) tok = _refreshToken;
        if (tok is null)
            return new AuthResult(AuthResultCode.SessionExpired, Loc.T("accountservice.please_log_in_again"));

        ApiOutcome o = await _api.ChangePasswordAsync(tok, _deviceId, currentPassword, newPassword)
                                 .ConfigureAwait(false);
        return new AuthResult(o.Code, o.Code == AuthResultCode.Ok ? Loc.T("accountservice.password_changed") : o.Message);
    }

    /// <summary>Deliberate sign-out: forget this account's saved session and revoke server-side.</summary>
    public async Task LogoutAsync()
    {
        string? tok; lock (_gate) tok = _refreshToken;
        // Current takes the lock itself, so it must be read before End() sets _current to null.
        string? was = Current?.Username;          // capture BEFORE End() clears _current
        End();
        // With no current session there is no username to target, so the whole store is cleared
        // instead.
        if (was is null) _store.Clear();
        else _store.Remove(was);
        if (tok is not null)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await _api.LogoutAsync(tok, timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { /* server couldn't be reached in time: local logout already done */ }
        }
    }

    // ---- internals ---------------------------------------------------------

    private AuthResult Complete(string token, string refreshToken, bool remember)
    {
        // An empty refresh token counts the same as a failed signature check: the reply is refused
        // and no session starts.
        TokenPayload? p = string.IsNullOrEmpty(refreshToken) ? null
                        : _verifier.Verify(token, _deviceId, DateTime.UtcNow);
        if (p is null) // the server handed us something we cannot prove came from it
            return new AuthResult(AuthResultCode.BadResponse, Loc.T("accountservice.the_login_server_s_reply"));

        var session = new LicenseSession(p.Username, p.AccountExpiresUtc, p.ExpiresUtc, false);
        // Only when remember is on is the verified token persisted, so TryResumeAsync finds it
        // next start.
        if (remember) _store.Save(new StoredSession(refreshToken, token, p.Username));
        else _store.Remove(p.Username); // signing in with "don't remember" doesn't erase an earlier account's saved session
        // Begin runs after the store is updated, so a recheck tick can never save over a fresher
        // entry written here.
        Begin(refreshToken, remember, session);
        return new AuthResult(AuthResultCode.Ok, session: session);
    }

    private void Begin(string refreshToken, bool remember, LicenseSession session)
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            // The previous loop is cancelled before the fields are replaced, so at most one
            // recheck loop ever acts on the current session.
            _recheckCts?.Cancel();
            _recheckCts = cts = new CancellationTokenSource();
            _refreshToken = refreshToken;
            _remember = remember;
            _current = session;
        }
        // Fire-and-forget: the loop's lifetime is tied to cts, which End() or the next Begin()
        // cancels. The loop captures the refresh token here, not the field.
        _ = RecheckLoopAsync(refreshToken, cts.Token);
    }

    private void End()
    {
        lock (_gate)
        {
            // Cancelling makes the loop leave through OperationCanceledException at its next await
            // or check.
            _recheckCts?.Cancel();
            _recheckCts = null;
            _refreshToken = null;
            _current = null;
        }
    }

    private async Task RecheckLoopAsync(string refreshToken, CancellationToken ct)
    {
        // PeriodicTimer's first tick comes one full interval after start, so a fresh session is
        // not re-checked at once.
        using var timer = new PeriodicTimer(AuthConfig.RecheckInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                ApiOutcome o = await _api.RefreshAsync(refreshToken, _deviceId, ct).ConfigureAwait(false);
                // The session may have ended or been replaced while the request was in flight.
                // Throwing here stops a stale answer from overwriting the new state.
                ct.ThrowIfCancellationRequested();

                if (o.Code == AuthResultCode.Ok &&
                    _verifier.Verify(o.Token!, _deviceId, DateTime.UtcNow) is { } p)
                {
                    var session = new LicenseSession(p.Username, p.AccountExpiresUtc, p.ExpiresUtc, false);
                    lock (_gate) { ct.ThrowIfCancellationRequested(); _current = session; }
                    // Keeps the stored token fresh so the offline window on the next start counts
                    // from the latest token.
                    if (_remember) _store.Save(new StoredSession(refreshToken, o.Token!, p.Username));
                    SessionUpdated?.Invoke(session);
                    continue;
                }

                var verdict = new AuthResult(o.Code, o.Message);
                if (verdict.IsRejection)
                {
                    // This account's saved session is removed before Revoke, so a handler reacting
                    // to the event already sees no session of it to resume.
                    if (Current?.Username is { } name) _store.Remove(name);
                    Revoke(o.Message ?? Loc.T("accountservice.your_account_is_no_longer"));
                    return;
                }

                // Inconclusive (connection lost / server in a bad moment): hold the
                // session while its token is still valid, just say we're offline.
                LicenseSession? cur = Current;
                // The offline grace lasts until the token's own expiry. For example, a token
                // expiring at 12:00 is still held on an offline tick at 11:55, but an offline tick
                // at 12:05 revokes it.
                if (cur is not null && cur.TokenExpiresUtc > DateTime.UtcNow)
                {
                    // SessionUpdated fires only on the switch to offline, not on every failed tick
                    // that follows.
                    if (!cur.IsOffline)
                    {
                        var degraded = cur with { IsOffline = true };
                        // Begin and End cancel ct under the same lock, so a session replaced after
                        // Current was read is left alone.
                        lock (_gate) { ct.ThrowIfCancellationRequested(); _current = degraded; }
                        SessionUpdated?.Invoke(degraded);
                    }
                }
                else
                {
                    Revoke(Loc.T("accountservice.couldn_t_reach_the_login"));
                    return;
                }
            }
        }
        catch (OperationCanceledException) { /* session ended / replaced */ }
    }

    private void Revoke(string message)
    {
        End();
        // End() has already released the lock, so handlers may call back in. A throwing handler is
        // swallowed so it cannot break the loop's exit.
        try { SessionRevoked?.Invoke(message); } catch { /* handler must not take us down */ }
    }

    /// <summary>
    /// End() runs first, so the recheck loop is cancelled before the HTTP client it uses is
    /// disposed.
    /// </summary>
    public void Dispose() { End(); _api.Dispose(); }
}
