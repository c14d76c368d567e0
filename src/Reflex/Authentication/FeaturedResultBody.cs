/*
 * Immutable result record whose Message and Featured values are nullable and default to null when
 * omitted.
 */
namespace Reflex.Authentication;

public sealed record FeaturedResultBody(bool Ok, string? Message = null, string[]? Featured = null);
