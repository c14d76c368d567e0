/*
 * Immutable result record holding a success flag and an array of BadgeBody values.
 */
namespace Reflex.Authentication;

public sealed record ProgressResultBody(bool Ok, BadgeBody[] Earned);
