/*
 * Immutable positional records carry the community request and response data: a submission with
 * refresh token, device id and codes, a generic result, a liked-id list, and like results with
 * counts.
 */
namespace Reflex.Authentication;

public sealed record CommunitySubmitBody(string RefreshToken, string DeviceId,
    string Title, string Game, string Description, string[] Codes);

public sealed record CommunityResultBody(bool Ok, string? Message, int? Id);

/// <summary>Creator-facing record of a submission and its review state.</summary>
public sealed record MySubmissionBody(int Id, string Title, string Game, string Status,
    string? Reason, int MacroCount, int Installs, DateTime CreatedUtc,
    DateTime? DecidedUtc, string? Description = null, string[]? Codes = null);

public sealed record CommunityLikedBody(bool Ok, int[]? Ids);

/// <summary>
/// Message is optional in the constructor and defaults to null when a caller omits it.
/// </summary>
public sealed record CommunityLikeResultBody(bool Ok, bool Liked, int Likes, int LikesWeek, string? Message = null);
