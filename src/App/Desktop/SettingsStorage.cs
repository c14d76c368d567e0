using System.IO;
using System.Text.Json;

namespace App.Desktop;

/// <summary>
/// How a settings file read went.
/// </summary>
public enum LoadState
{
    Missing,
    Loaded,
    Corrupt,
    Failed
}

/// <summary>
/// The outcome of a read; Value is set only when Loaded.
/// </summary>
public sealed record LoadResult<T>(LoadState Status, T? Value);

/// <summary>
/// Reads and writes JSON settings files.
/// </summary>
public static class SettingsStorage
{
    /// <summary>
    /// The options every settings file is read and written with.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Reads <paramref name="path"/>: Missing without a file, Corrupt when its JSON doesn't parse,
    /// Failed on an I/O or access error.
    /// </summary>
    public static LoadResult<T> Load<T>(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new LoadResult<T>(LoadState.Missing, default);
            }

            return new LoadResult<T>(LoadState.Loaded, JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions));
        }
        catch (JsonException)
        {
            return new LoadResult<T>(LoadState.Corrupt, default);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new LoadResult<T>(LoadState.Failed, default);
        }
    }

    /// <summary>
    /// Writes <paramref name="value"/> to a side file that then replaces the old one, so an
    /// interrupted write leaves the previous file intact.
    /// </summary>
    public static void Save<T>(string path, T value)
    {
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOptions));
        File.Move(temp, path, true);
    }
}
