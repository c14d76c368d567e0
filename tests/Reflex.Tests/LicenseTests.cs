using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using App.Desktop;
using App.Desktop.Resources;
using Reflex.Authentication;

namespace Reflex.Tests;

/// <summary>The licence check, with a key pair made here, and the access gate it leads to.</summary>
public class LicenseTests
{
    /// <summary>
    /// A fixed clock keeps the expiry checks independent of when the tests run.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The verifier takes the public half as Base64 SubjectPublicKeyInfo. Handing it another pair's
    /// key shows the signature is checked against that key.
    /// </summary>
    private LicenseTokenVerifier Verifier(ECDsa publicKey) =>
        new(Convert.ToBase64String(publicKey.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// Builds a compact JWT by hand: the base64url header and claims joined by a dot, then signed
    /// over the ASCII of that text. ES256 wants the raw fixed-length r||s signature, not DER, hence
    /// IeeeP1363. The alg parameter lets a test put another algorithm in the header.
    /// </summary>
    private string Token(string claims, string alg = "ES256")
    {
        string signed = Base64Url.EncodeToString(Encoding.UTF8.GetBytes($$"""{"alg":"{{alg}}","typ":"JWT"}"""))
            + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims));
        byte[] signature = key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signed + "." + Base64Url.EncodeToString(signature);
    }

    private static long Unix(DateTime t) => new DateTimeOffset(t).ToUnixTimeSeconds();

    [Fact]
    public void AValidTokenGivesItsClaims()
    {
        string token = Token($$"""{"sub":"bob","dev":"d1","exp":{{Unix(Now.AddHours(1))}},"lic":{{Unix(Now.AddDays(30))}}}""");

        Assert.Equal(new TokenPayload("bob", Now.AddDays(30), Now.AddHours(1)), Verifier(key).Verify(token, "d1", Now));
        // "lic" is optional: without it the token still verifies and AccountExpiresUtc is null.
        Assert.Null(Verifier(key).Verify(Token($$"""{"sub":"bob","dev":"d1","exp":{{Unix(Now.AddHours(1))}}}"""), "d1", Now)!.AccountExpiresUtc);
    }

    [Fact]
    public void EveryOtherTokenIsRefused()
    {
        long exp = Unix(Now.AddHours(1));
        string valid = Token($$"""{"sub":"bob","dev":"d1","exp":{{exp}}}""");
        string[] parts = valid.Split('.');
        // New claims under the old signature.
        string altered = parts[0] + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes($$"""{"sub":"eve","dev":"d1","exp":{{exp}}}""")) + "." + parts[2];
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.Null(Verifier(key).Verify(valid, "d2", Now));
        // An exp equal to the current time already counts as expired.
        Assert.Null(Verifier(key).Verify(valid, "d1", Now.AddHours(1)));
        Assert.Null(Verifier(key).Verify(altered, "d1", Now));
        Assert.Null(Verifier(other).Verify(valid, "d1", Now));
        // Signed with the right key but headed "none": the header's algorithm is checked too.
        Assert.Null(Verifier(key).Verify(Token($$"""{"sub":"bob","dev":"d1","exp":{{exp}}}""", "none"), "d1", Now));
        // A token without "sub" is refused.
        Assert.Null(Verifier(key).Verify(Token($$"""{"dev":"d1","exp":{{exp}}}"""), "d1", Now));
        Assert.Null(Verifier(key).Verify("not.a-token", "d1", Now));
        Assert.Null(Verifier(key).Verify(null, "d1", Now));
    }

    /// <summary>
    /// Keys are upper-cased, spaces and hyphens dropped, then regrouped as four groups of four.
    /// Fifteen or seventeen characters, or any other sign, give null.
    /// </summary>
    [Theory]
    [InlineData("abcd-efgh-ijkl-mnop", "ABCD-EFGH-IJKL-MNOP")]
    [InlineData(" AB12 CD34EF56-gh78 ", "AB12-CD34-EF56-GH78")]
    [InlineData("ABCD-EFGH-IJKL-MNO", null)]
    [InlineData("ABCD-EFGH-IJKL-MNOPQ", null)]
    [InlineData("ABCD-EFGH-IJKL-MN_P", null)]
    [InlineData(null, null)]
    public void LicenseKeysTakeOneForm(string? key, string? expected)
    {
        Assert.Equal(expected, LicenseKeyFormat.Normalize(key));
    }

    [Fact]
    public void TheAccessGateDeniesWithoutAVerifiedAccount()
    {
        AccessDecision denied = AccessEvaluator.Evaluate(null);

        Assert.False(denied.Allowed);
        Assert.Equal(Strings.Auth_Reason_VerifyFailed, denied.Detail);
        // Also pins the English resource text, so a wording change shows up here.
        Assert.Equal("Couldn't verify your access with the server.", denied.Detail);
        // A response that is not ok refuses even the owner role.
        Assert.False(AccessEvaluator.Evaluate(Info(ok: false, role: "owner")).Allowed);
    }

    [Fact]
    public void TheAccessGateFollowsRolePlanAndAccessList()
    {
        var wrongPc = new ReflexBody(false, "Pro", null, false, true, null, null);

        // The owner role is matched without case and is allowed even with a Reflex body that
        // denies.
        Assert.Equal(new AccessDecision(true, Strings.Auth_Plan_Owner, Strings.Auth_Detail_OwnerStyle, true),
            AccessEvaluator.Evaluate(Info(role: "OWNER", reflex: wrongPc)));
        Assert.Equal(new AccessDecision(true, "Pro", "Enjoy", false),
            AccessEvaluator.Evaluate(Info(reflex: new ReflexBody(true, "Pro", null, false, true, null, "Enjoy"))));
        // With no plan name or detail, both fall back to Auth_Plan_Active.
        Assert.Equal(new AccessDecision(true, Strings.Auth_Plan_Active, Strings.Auth_Plan_Active, false),
            AccessEvaluator.Evaluate(Info(reflex: new ReflexBody(true, null, null, false, false, null, null))));
        // An "autopilot" access entry does not override a Reflex body that denies on this PC.
        AccessDecision otherPc = AccessEvaluator.Evaluate(Info(reflex: wrongPc, access: ["autopilot"]));
        Assert.Equal((false, Strings.Auth_Reason_WrongPcFallback), (otherPc.Allowed, otherPc.Detail));
        // With no Reflex body, an "autopilot" entry in Access grants, matched without case.
        Assert.Equal(new AccessDecision(true, Strings.Auth_Plan_Granted, Strings.Auth_Detail_Granted, false),
            AccessEvaluator.Evaluate(Info(access: ["AutoPilot"])));
        AccessDecision none = AccessEvaluator.Evaluate(Info(access: ["other"]));
        Assert.Equal((false, Strings.Auth_Reason_NoPermission), (none.Allowed, none.Detail));
        // A denial carries the server's own detail text when it sends one.
        AccessDecision expired = AccessEvaluator.Evaluate(Info(reflex: new ReflexBody(false, "Pro", null, false, false, null, "Ended")));
        Assert.Equal((false, "Ended"), (expired.Allowed, expired.Detail));
    }

    private static AccountInfoBody Info(bool ok = true, string? role = null, ReflexBody? reflex = null, string[]? access = null) =>
        new(ok, null, null, "bob", null, null, null, null, false, null, false, null, false, false,
            Role: role, Access: access, Reflex: reflex);
}
