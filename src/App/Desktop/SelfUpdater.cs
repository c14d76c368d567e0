/*
 * Checks the server's version manifest for a newer release, downloads that release next to the
 * running executable, verifies its SHA-256 and swaps it in, keeping the old binary as a backup.
 * The usual order is CheckForUpdateAsync, then DownloadAsync with the returned release, then
 * Restart. The temporary and backup paths are the process path plus fixed string-table suffixes.
 * ScheduleDeleteOnExit builds the same two paths to clear leftovers in the background.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Reflex;
using Reflex.Authentication;
using Reflex.Models;
using Resources;

namespace App.Desktop;

/// <summary>
/// Ok is true with a null Error on success; every failure carries a message instead of throwing.
/// </summary>
public sealed record UpdateResult (bool Ok, string? Error = null);

public sealed class SelfUpdater : IDisposable 
{
    public const string UpdatedFlag = "--updated";
    public const string VersionManifestPath = "download/reflex/version.json";

    /// <summary>
    /// The long timeout matters because this same client streams the whole binary. BaseAddress lets
    /// the manifest and download paths be relative to the server URL.
    /// </summary>
    private readonly HttpClient httpClient = new HttpClient 
                                             {
                                                 BaseAddress = AuthConfig.ServerUrl,
                                                 Timeout     = TimeSpan.FromMinutes (10),
                                             };

    /// <summary>
    /// The User-Agent is a string-table prefix followed by the app version.
    /// </summary>
    public SelfUpdater () => httpClient.DefaultRequestHeaders.UserAgent.ParseAdd (StringTable.GetCachedString139 () + AppInfo.Version);
    
    /// <summary>
    /// True only when the assembly has no file location, as in a single-file publish, where the
    /// executable itself is the file to replace.
    /// </summary>
    public static bool CanSelfUpdate => string.IsNullOrEmpty (typeof (SelfUpdater).Assembly.Location);

    public async Task<ReleaseInfo?> CheckForUpdateAsync (CancellationToken cancellationToken = default) 
    {
        if (!CanSelfUpdate)
            return null;
        
        try 
        {
            // Appending the current UTC ticks makes every manifest request URL differ from the
            // last.
            var release = await httpClient.GetFromJsonAsync <ReleaseInfo> (
                                 StringTable.GetCachedString447 () + StringTable.GetCachedString448 () + DateTime.UtcNow.Ticks,
                                 cancellationToken);

            // A release missing its hash or URL counts as no update, since DownloadAsync needs
            // both to fetch and verify it.
            if (release == null || string.IsNullOrWhiteSpace (release.Sha256) || string.IsNullOrWhiteSpace (release.Url))
                return null;

            return AppInfo.IsNewerVersion (release.Version)
                       ? release
                       : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or
                                       JsonException or NotSupportedException)
        {
            return null;
        }
    }

    public async Task<UpdateResult> DownloadAsync (ReleaseInfo release, IProgress <double>? progress, CancellationToken cancellationToken = default) 
    {
        var processPath = Environment.ProcessPath;
        
        if (string.IsNullOrEmpty (processPath))
            return new UpdateResult (Ok: false, Error: StringTable.GetCachedString449 ());

        // An absolute release URL replaces the base entirely, which is why the host is checked
        // next.
        var downloadUri = new Uri (AuthConfig.ServerUrl, release.Url);
        
        if (downloadUri.Host != AuthConfig.ServerUrl.Host || !AuthConfig.IsServerUrlAllowed (downloadUri))   // keep the SHA-256-verified binary off anywhere but our own download endpoint
            return new UpdateResult (Ok: false, Error: StringTable.GetCachedString450 ());

        var tempPath = processPath + StringTable.GetCachedString451 ();
        var backupPath = processPath + StringTable.GetCachedString338 ();

        try
        {
            using (var response = await httpClient.GetAsync (downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode ();
                
                // Falls back to the manifest's size when the response gives no Content-Length. If
                // both are zero or absent, no progress is reported.
                var totalBytes = response.Content.Headers.ContentLength ?? release.Size;
                
                await using (var source = await response.Content.ReadAsStreamAsync (cancellationToken))
                await using (var target = new FileStream (tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;

                    while ((read = await source.ReadAsync (buffer, cancellationToken)) > 0) 
                    {
                        await target.WriteAsync (buffer.AsMemory (0, read), cancellationToken);
                        received += read;

                        if (totalBytes > 0)
                            progress?.Report (Math.Min (100.0, received * 100.0 / totalBytes));
                    }
                }
            }

            string hash;

            // The file is hashed only after the write stream is closed, so every written byte is
            // included.
            await using (var downloaded = File.OpenRead (tempPath))
            {
                var hashBytes = await SHA256.HashDataAsync (downloaded, cancellationToken);
                hash = Convert.ToHexString (hashBytes);
            }

            // Convert.ToHexString gives uppercase hex, so the comparison ignores case to accept a
            // lowercase manifest hash.
            if (!hash.Equals (release.Sha256, StringComparison.OrdinalIgnoreCase)) 
            {
                TryDelete (tempPath);
                
                return new UpdateResult (Ok: false, Error: StringTable.GetCachedString452 ());
            }

            // An old backup is removed first, since File.Move throws when the destination already
            // exists.
            TryDelete (backupPath);
            File.Move (processPath, backupPath);
            
            // If the new binary can't be moved into place, the backup is restored so the process
            // path isn't left empty. The exception is then rethrown to the catches below.
            try { File.Move (tempPath, processPath); }
            catch 
            {
                File.Move (backupPath, processPath);
                throw;
            }

            return new UpdateResult (true);
        }
        catch (OperationCanceledException)
        {
            TryDelete (tempPath);
            
            return new UpdateResult (Ok: false, Error: StringTable.GetCachedString453 ());
        }
        catch (UnauthorizedAccessException)
        {
            TryDelete (tempPath);
            
            return new UpdateResult (Ok: false, Error: StringTable.GetCachedString454 ());
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            TryDelete (tempPath);
            
            return new UpdateResult (Ok: false, Error: StringTable.GetCachedString455 () + ex.Message);
        }
    }

    public static void Restart () 
    {
        var processPath = Environment.ProcessPath;
        
        // Only launches a new instance with a string-table argument; ending the current process is
        // left to the caller.
        if (processPath != null) Process.Start (new ProcessStartInfo (processPath, StringTable.GetCachedString140 ()) { UseShellExecute = false });
    }

    public static void ScheduleDeleteOnExit () 
    {
        var processPath = Environment.ProcessPath;
        
        // Runs unawaited, making up to ten attempts one second apart. It stops early once both the
        // backup and the temporary file are gone.
        if (processPath != null) Task.Run (async () => 
                                 {
                                     for (var attempt = 0; attempt < 10; attempt++) 
                                     {
                                         if (!File.Exists (processPath + StringTable.GetCachedString338 ()) && !File.Exists (processPath + StringTable.GetCachedString451 ()))
                                             break;
                                          
                                         TryDelete (processPath + StringTable.GetCachedString338 ());
                                         TryDelete (processPath + StringTable.GetCachedString451 ());
                                         await Task.Delay (1000);
                                     }
                                 });
    }

    private static void TryDelete (string path) 
    { 
        // Swallows IO and access errors so cleanup never throws; any other exception still
        // propagates.
        try { if (File.Exists (path)) File.Delete (path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    
    public void Dispose () => httpClient.Dispose ();
}
