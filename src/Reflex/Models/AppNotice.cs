namespace Reflex.Models;

/// <summary>One transient app notice.</summary>
/// <remarks>
/// A plain immutable message value. Notices that are equal - same level and text - compare equal.
/// </remarks>
public sealed record AppNotice(NoticeLevel Level, string Message);
