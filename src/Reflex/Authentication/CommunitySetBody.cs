/*
 * Immutable record of set details; VerifiedUtc may be null, and the last three values default to
 * zero, zero and false.
 */
using System;

namespace Reflex.Authentication;

public sealed record CommunitySetBody(int Id, string Title, string Game, string Description, string Author, int MacroCount, int Installs, DateTime? VerifiedUtc, string[] Codes, int Likes = 0, int LikesWeek = 0, bool Spotlight = false);
