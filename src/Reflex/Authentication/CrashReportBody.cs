namespace Reflex.Authentication;

/// <summary>A bug report as it leaves the launcher: what happened and on what.</summary>
public sealed record CrashReportBody(
    string Version,
    string Os,
    string Type,
    string Message,
    string Stack,
    bool Fatal,
    string Device);
