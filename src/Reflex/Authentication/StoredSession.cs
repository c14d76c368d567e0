using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Desktop;

namespace Reflex.Authentication;

/// <summary>A saved sign-in: the durable refresh token, the last access token if one is known.</summary>
public sealed record StoredSession(string RefreshToken, string Token, string? Username = null);

/// <summary>
/// Where the saved sign-ins are kept: an ordered list on this machine, most recently used first.
///
/// The refresh token is a durable credential for the account, so every one of them is worth protecting.
/// Windows seals them with DPAPI, bound to the signed-in user, so the file is useless if copied off the
/// machine or read under another account.
///
/// One file rather than one per account: a single atomic write keeps the bookkeeping consistent and
/// lets "who's last" be defined without reconciling a directory against an index.
/// </summary>
public sealed class SessionStore
{
    private readonly string _path = Path.Combine(AppPaths.Root, "accounts.dat");
    private readonly string _oldPath = Path.Combine(AppPaths.Root, "session.dat");
    private readonly object _gate = new();

    /// <summary>How many accounts this install keeps. Small on purpose: this is convenience, not an archive.</summary>
    public const int MaxAccounts = 3;

    /// <summary>
    /// Changing these bytes makes every existing file fail to unseal, and Read then deletes it. The
    /// old single-session file is sealed with the same bytes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Pulse.Session.v2");

    /// <summary>The account that's current, if there's one.</summary>
    public StoredSession? Load()
    {
        lock (_gate)
        {
            return Read().FirstOrDefault();
        }
    }

    /// <summary>Every saved account, current first.</summary>
    public IReadOnlyList<StoredSession> LoadAll()
    {
        lock (_gate)
        {
            return Read();
        }
    }

    /// <summary>Saves <paramref name="session"/> and makes it current.</summary>
    public void Save(StoredSession session)
    {
        lock (_gate)
        {
            // One entry per username, compared by Same, so saving an account again moves it to the
            // front instead of adding a duplicate. Sessions without a username all match each
            // other.
            var list = Read().Where(s => !Same(s.Username, session.Username)).ToList();
            list.Insert(0, session);

            // The oldest entry falls off the end: with three saved, a fourth new account evicts
            // the last one.
            Write(list.Take(MaxAccounts).ToList());
        }
    }

    /// <summary>Makes <paramref name="username"/> the current account. False when no such account is saved.</summary>
    public bool SetActive(string username)
    {
        lock (_gate)
        {
            var list = Read();

            if (list.FirstOrDefault(s => Same(s.Username, username)) is not { } session)
            {
                return false;
            }

            list.Remove(session);
            list.Insert(0, session);
            Write(list);

            return true;
        }
    }

    /// <summary>Drops <paramref name="username"/>. Returns the account that was dropped, so it can be signed out on the server.</summary>
    public StoredSession? Remove(string username)
    {
        lock (_gate)
        {
            var list = Read();

            if (list.FirstOrDefault(s => Same(s.Username, username)) is not { } session)
            {
                return null;
            }

            list.Remove(session);
            Write(list);

            return session;
        }
    }

    /// <summary>Drops the current account; the next one in line becomes current.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            var list = Read();

            if (list.Count == 0)
            {
                return;
            }

            list.RemoveAt(0);
            Write(list);
        }
    }

    /// <summary>
    /// Null and empty count as the same username, and case is ignored.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>Current first. A broken file reads as nobody signed in, and is deleted so it stops failing.</summary>
    private List<StoredSession> Read()
    {
        try
        {
            if (!File.Exists(_path))
            {
                if (!File.Exists(_oldPath))
                {
                    return [];
                }

                var old = JsonSerializer.Deserialize<StoredSession>(ProtectedData.Unprotect(File.ReadAllBytes(_oldPath), Entropy, DataProtectionScope.CurrentUser));

                // The old file held one session. A blank refresh token carries over as no
                // accounts.
                var migrated = string.IsNullOrWhiteSpace(old?.RefreshToken) ? [] : new List<StoredSession> { old! };
                // The new file is written first so that the next Read takes the new path. The old
                // file stays until that write has succeeded.
                if (!Write(migrated))
                {
                    return migrated;
                }

                try
                {
                    File.Delete(_oldPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }

                return migrated;
            }

            var list = JsonSerializer.Deserialize<List<StoredSession>>(ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser))
                ?? [];

            // Entries without a refresh token are dropped, and the limit is enforced on read as
            // well as on write.
            return [.. list.Where(s => !string.IsNullOrWhiteSpace(s?.RefreshToken)).Take(MaxAccounts)];
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            try
            {
                File.Delete(File.Exists(_path) ? _path : _oldPath);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
            }

            return [];
        }
    }

    /// <summary>False when the file could not be written.</summary>
    private bool Write(List<StoredSession> list)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);

            // An empty list is stored as no file at all, which Read treats as nobody signed in.
            if (list.Count == 0)
            {
                File.Delete(_path);

                return true;
            }

            var sealedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(list), Entropy, DataProtectionScope.CurrentUser);

            // Writing to a side file and then replacing means an interrupted write leaves the
            // previous file intact.
            var temp = _path + ".tmp";
            File.WriteAllBytes(temp, sealedBytes);
            File.Move(temp, _path, true);

            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
