namespace Reflex.Models;

/// <summary>How a notice is shown.</summary>
public enum NoticeLevel
{
    Info,
    Success,
    Warning,
    Error
}
