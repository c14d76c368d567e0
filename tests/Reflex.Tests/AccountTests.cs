using Reflex.Authentication;
using Reflex.Localization;
using Reflex.ViewModels;

namespace Reflex.Tests;

/// <summary>Sign-in, account creation, keys and session upkeep, as the program joins them.</summary>
public class AccountTests
{
    [Fact]
    public async Task SignInRefusedByTheServerShowsItsMessage()
    {
        Server.Reply(401, """{"ok":false,"code":"wrong_credentials","message":"No such account here."}""");
        using var account = new AccountService();
        var login = new LoginViewModel(account) { Username = " bob ", Password = "secret" };
        bool loggedIn = false;
        login.LoggedIn += (_, _) => loggedIn = true;

        await login.SignInCommand.ExecuteAsync(null);

        Assert.Equal("No such account here.", login.Error);
        Assert.True(login.HasError);
        Assert.False(loggedIn);
        Assert.Equal(["/v1/account/login"], Server.Paths);
        Assert.Contains("\"username\":\"bob\"", Server.LastBody);
    }

    [Fact]
    public async Task SignInWithAnEmptyFieldAsksForBothAndSendsNothing()
    {
        Server.Reply(500);
        using var account = new AccountService();
        var login = new LoginViewModel(account) { Username = "bob" };

        await login.SignInCommand.ExecuteAsync(null);

        Assert.Equal(Loc.T("accountservice.enter_your_username_and_password"), login.Error);
        Assert.DoesNotContain("accountservice.", login.Error);
        Assert.Empty(Server.Paths);
    }

    [Fact]
    public async Task ContinueWithNothingSavedHidesTheSavedAccount()
    {
        using var account = new AccountService();
        var login = new LoginViewModel(account) { SavedUsername = "bob" };
        Assert.True(login.HasSaved);

        await login.ContinueCommand.ExecuteAsync(null);

        Assert.False(login.HasSaved);
        Assert.True(login.HasError);
    }

    [Fact]
    public async Task RegisterChecksEmailAndKeyAndSendsTheKeyInCanonicalForm()
    {
        Server.Reply(401, """{"ok":false,"code":"invalid_key","message":"Unknown key."}""");
        using var account = new AccountService();

        var badEmail = await account.RegisterAsync("bob", "bob@example", "pw", "ABCD-EFGH-IJKL-MNOP", false);
        var badKey = await account.RegisterAsync("bob", "", "pw", "ABCD-EFGH", false);
        Assert.Equal(Loc.T("accountservice.that_email_doesn_t_look"), badEmail.Message);
        Assert.Equal(Loc.T("accountservice.enter_your_license_key_like"), badKey.Message);
        Assert.Empty(Server.Paths);

        var sent = await account.RegisterAsync("bob", " bob@example.com ", "pw", "abcd efgh-ijkl mnop", false);

        Assert.Equal(AuthResultCode.InvalidKey, sent.Code);
        Assert.Equal("Unknown key.", sent.Message);
        Assert.Equal(["/v1/account/register"], Server.Paths);
        Assert.Contains("\"licenseKey\":\"ABCD-EFGH-IJKL-MNOP\"", Server.LastBody);
        Assert.Contains("\"email\":\"bob@example.com\"", Server.LastBody);
    }

    [Fact]
    public async Task RedeemChecksItsInputBeforeAnyRequest()
    {
        Server.Reply(401, """{"ok":false,"code":"key_used","message":"Already used."}""");
        using var account = new AccountService();

        Assert.Equal(Loc.T("accountservice.paste_your_license_key_first"), (await account.RedeemAsync(" ")).Message);
        Assert.Equal(AuthResultCode.SessionExpired, (await account.RedeemAsync("KEY")).Code);
        Assert.Equal(AuthResultCode.SessionExpired, (await account.RedeemReflexAsync("KEY")).Code);
        Assert.Equal(Loc.T("accountservice.type_your_username_and_password"),
            (await account.RedeemWithPasswordAsync("bob", "", "KEY")).Message);
        Assert.Equal(Loc.T("accountservice.paste_your_new_license_key"),
            (await account.RedeemWithPasswordAsync("bob", "pw", "")).Message);
        Assert.Empty(Server.Paths);

        var used = await account.RedeemWithPasswordAsync(" bob ", "pw", " KEY ");

        Assert.Equal(AuthResultCode.KeyUsed, used.Code);
        Assert.Equal(["/v1/account/redeem"], Server.Paths);
        Assert.Contains("\"licenseKey\":\"KEY\"", Server.LastBody);
        Assert.Contains("\"refreshToken\":null,\"username\":\"bob\"", Server.LastBody);
    }

    [Fact]
    public async Task SignedOutCallsAnswerWithoutARequest()
    {
        Server.Reply(500);
        using var account = new AccountService();

        Assert.Null(await account.GetAccountInfoAsync());
        Assert.Equal("session_expired", (await account.UploadAvatarAsync([1])).Code);
        Assert.False((await account.RemoveAvatarAsync()).Ok);
        Assert.False((await account.SetProfileStyleAsync("a", "b", "c", "d")).Ok);
        Assert.False(await account.SetWallVisibilityAsync(true));
        Assert.Equal((false, Loc.T("accountservice.log_in_first")), await account.SetFeaturedBadgesAsync(["a"]));
        Assert.Null(await account.SendProgressAsync(1, 2, 3));
        Assert.False(await account.SendStatsAsync(new StatsBody("", null, 1, 1, 1, 1, 1, [], null, 0)));
        Assert.False(await account.HideStatsAsync());
        Assert.Null(await account.GetMySubmissionsAsync());
        Assert.Equal((false, Loc.T("accountservice.log_in_first")), await account.SubmitCommunityAsync("t", "g", "d", []));
        await account.CountCommunityInstallAsync(3);
        var like = await account.LikeCommunityAsync(3, true);
        Assert.Equal(new CommunityLikeResultBody(false, false, 0, 0, Loc.T("accountservice.log_in_to_like_sets")), like);
        Assert.Empty(await account.GetLikedCommunityAsync());
        Assert.False((await account.WithdrawCommunityAsync(3)).Ok);
        Assert.Null(await account.GetDiscordCodeAsync());
        Assert.False(await account.UnlinkDiscordAsync());
        Assert.Empty(Server.Paths);
    }

    [Fact]
    public async Task SessionUpkeepWithNoSessionTouchesNothing()
    {
        Server.Reply(500);
        using var account = new AccountService();

        Assert.Equal(AuthResultCode.NoSavedSession, (await account.TryResumeAsync()).Code);
        Assert.Equal(AuthResultCode.BadInput, (await account.ChangePasswordAsync("", "new")).Code);
        Assert.Equal(AuthResultCode.SessionExpired, (await account.ChangePasswordAsync("old", "new")).Code);
        Assert.False(account.SetActiveAccount("bob"));
        await account.ForgetSavedAccountAsync("bob");
        await account.LogoutAsync();
        await account.RefreshNowAsync();
        Assert.Empty(account.SavedAccounts);
        Assert.Null(account.Current);
        Assert.Empty(Server.Paths);
    }

    [Fact]
    public async Task PublicListsComeFromTheServer()
    {
        Server.Reply(200, """
            [{"id":7,"title":"Set","game":"G","description":"D","author":"A","macroCount":2,"installs":5,
              "verifiedUtc":null,"codes":["x"],"likes":3}]
            """);
        using var account = new AccountService();

        var sets = await account.GetCommunityAsync();

        Assert.Equal(7, Assert.Single(sets!).Id);
        Assert.Equal(3, sets![0].Likes);
        Assert.Equal(0, sets[0].LikesWeek);
        Server.Reply(200, """{"supporters":["ann","ben"]}""");
        Assert.Equal(["ann", "ben"], await account.GetSupportersAsync());
        Server.Reply(502);
        Assert.Null(await account.GetCommunityAsync());
        Assert.Empty(await account.GetSupportersAsync());
    }
}
