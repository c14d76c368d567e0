using App.Desktop.Resources;
using Reflex.Authentication;
using Resources;

namespace App.Desktop;

/// <summary>
/// Gate evaluation result with optional plan/detail for i18n binding.
/// </summary>
public sealed record AccessDecision(bool Allowed, string? Plan, string? Detail, bool IsOwner);

/// <summary>
/// Maps account <c>/info</c> to UI gate decision.
/// </summary>
public static class AccessEvaluator
{
    /// <summary>
    /// Access entry granting autopilot control.
    /// </summary>
    public const string FeatureName = "autopilot";

    /// <summary>
    /// Computes the gate state from <c>/info</c>.
    /// </summary>
    /// <param name="info">Account envelope; may be <see langword="null"/>.</param>
    /// <returns>The gate decision.</returns>
    public static AccessDecision Evaluate(AccountInfoBody? info)
    {
        // A missing envelope or one with Ok false is denied before role, plan or access list are
        // read.
        if (info is null || !info.Ok)
            return new AccessDecision(false, StringTable.GetCachedString72(), Strings.Auth_Reason_VerifyFailed, false);

        // The owner role is checked first, so it grants even when the plan below is disabled or
        // flagged for a wrong PC.
        if (string.Equals(info.Role, "owner", StringComparison.OrdinalIgnoreCase))
            return new AccessDecision(true, Strings.Auth_Plan_Owner, Strings.Auth_Detail_OwnerStyle, true);

        ReflexBody? reflex = info.Reflex;
        if (reflex is not null)
        {
            // Enabled is tested before WrongPc, so an enabled plan grants even if WrongPc is also
            // set.
            if (reflex.Enabled)
                return new AccessDecision(true, reflex.Plan ?? Strings.Auth_Plan_Active,
                    reflex.Message ?? Strings.Auth_Plan_Active, false);
            if (reflex.WrongPc)
                return new AccessDecision(false, StringTable.GetCachedString72(), reflex.Message ?? Strings.Auth_Reason_WrongPcFallback, false);
        }

        // A null access list counts as empty, and the feature name matches case-insensitively.
        if ((info.Access ?? []).Contains(FeatureName, StringComparer.OrdinalIgnoreCase))
            return new AccessDecision(true, Strings.Auth_Plan_Granted, Strings.Auth_Detail_Granted, false);

        // A plan message is still shown here when one exists, even though the plan neither granted
        // nor failed on the PC check.
        return new AccessDecision(false, StringTable.GetCachedString72(), info.Reflex?.Message ?? Strings.Auth_Reason_NoPermission, false);
    }
}
