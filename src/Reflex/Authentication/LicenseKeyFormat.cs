namespace Reflex.Authentication;

/// <summary>The one written form of a license key: XXXX-XXXX-XXXX-XXXX.</summary>
public static class LicenseKeyFormat
{
    /// <summary>
    /// The key in canonical form, or null when it isn't 16 letters or digits. Case, spaces and
    /// dashes in the input don't matter.
    /// </summary>
    public static string? Normalize(string? key)
    {
        string raw = new string((key ?? "").Where(c => c is not (' ' or '-')).ToArray()).ToUpperInvariant();
        if (raw.Length != 16 || !raw.All(char.IsAsciiLetterOrDigit))
            return null;
        return string.Join('-', raw.Chunk(4).Select(part => new string(part)));
    }
}
