namespace Reflex.Models;

/// <summary>An update release: version string, asset URL, SHA-256, byte size, notes and release date.</summary>
public sealed record ReleaseInfo(
    string Version,
    string Url,
    string Sha256,
    long Size,
    string[] Notes,
    DateTime? Released);
