using System.Text.Json.Serialization;

namespace Reflex.Models;

/// <summary>
/// The read-side document model over the settings file.
/// </summary>
public sealed class PulseSettingsFile
{
    /// <summary>The autopilot section (may be absent).</summary>
    public AutopilotSettings? Autopilot { get; set; }
}
