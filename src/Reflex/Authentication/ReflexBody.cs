/*
 * Immutable record of plan, expiry and key-hint state, nested in AccountInfoBody.Reflex.
 */
namespace Reflex.Authentication;

public sealed record ReflexBody(
    bool Enabled, string? Plan, DateTime? UntilUtc, bool Lifetime,
    bool WrongPc, string? KeyHint, string? Message);
