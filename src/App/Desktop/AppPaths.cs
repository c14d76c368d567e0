using System.IO;

namespace App.Desktop;

/// <summary>
/// Where the program keeps its files on this machine.
/// </summary>
public static class AppPaths
{
    private static readonly string LocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// The program's folder under the local application data.
    /// </summary>
    public static string Root { get; } = Path.Combine(LocalData, "Reflex");

    /// <summary>
    /// The older program's folder beside it, whose settings are imported once.
    /// </summary>
    public static string PulseRoot { get; } = Path.Combine(LocalData, "Pulse");
}
