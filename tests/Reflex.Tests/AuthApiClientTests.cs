using Reflex.Authentication;
using Reflex.Localization;

namespace Reflex.Tests;

/// <summary>How AuthApiClient reads the server's answers, signed out and behind a sign-in (a token in hand).</summary>
public class AuthApiClientTests
{
    private readonly AuthApiClient api = new();

    [Theory]
    [InlineData("bad_request", AuthResultCode.BadInput)]
    [InlineData("invalid_key", AuthResultCode.InvalidKey)]
    [InlineData("key_used", AuthResultCode.KeyUsed)]
    [InlineData("username_taken", AuthResultCode.UsernameTaken)]
    [InlineData("email_taken", AuthResultCode.EmailTaken)]
    [InlineData("wrong_credentials", AuthResultCode.WrongCredentials)]
    [InlineData("disabled", AuthResultCode.Disabled)]
    [InlineData("expired", AuthResultCode.Expired)]
    [InlineData("device_mismatch", AuthResultCode.DeviceMismatch)]
    [InlineData("session_expired", AuthResultCode.SessionExpired)]
    [InlineData("Session_Expired", AuthResultCode.BadResponse)]
    public async Task ServerCodesMapOntoResults(string code, AuthResultCode expected)
    {
        Server.Reply(403, $$"""{"ok":false,"code":"{{code}}"}""");

        ApiOutcome outcome = await api.LoginAsync("bob", "pw", "dev");

        Assert.Equal(new ApiOutcome(expected, Loc.T("common.something_went_wrong")), outcome);
    }

    [Theory]
    [InlineData(429, """{"ok":true,"token":"t"}""", "application/json", AuthResultCode.RateLimited, "authapiclient.too_many_attempts_wait_a")]
    [InlineData(502, "", "text/plain", AuthResultCode.ServerError, "authapiclient.the_login_server_had_a")]
    [InlineData(200, "<html>proxy</html>", "text/html", AuthResultCode.BadResponse, "authapiclient.unexpected_reply_from_the_login")]
    [InlineData(0, "", "", AuthResultCode.ServerUnreachable, "authapiclient.can_t_reach_the_login")]
    public async Task UnreadableAnswersAreClassedByStatus(int status, string body, string type, AuthResultCode expected, string key)
    {
        Server.Reply(status, body, type);

        ApiOutcome outcome = await api.RefreshAsync("refresh", "dev");

        Assert.Equal(new ApiOutcome(expected, Loc.T(key)), outcome);
    }

    [Fact]
    public async Task ASuccessPassesTheTokensOnWhateverTheStatus()
    {
        Server.Reply(201, """{"ok":true,"token":"signed","refreshToken":"durable"}""");

        Assert.Equal(new ApiOutcome(AuthResultCode.Ok, null, "signed", "durable"), await api.LoginAsync("bob", "pw", "dev"));
    }

    [Fact]
    public async Task CommunitySubmitAndWithdrawPreferTheServersMessage()
    {
        Server.Reply(200, """{"ok":true}""");
        Assert.Equal((true, Loc.T("authapiclient.submitted")),
            await api.SubmitCommunityAsync(new CommunitySubmitBody("tok", "dev", "T", "G", "D", ["c"])));
        Server.Reply(400, """{"ok":false,"message":"Title taken."}""");
        Assert.Equal((false, "Title taken."),
            await api.SubmitCommunityAsync(new CommunitySubmitBody("tok", "dev", "T", "G", "D", ["c"])));
        Server.Reply(200, """{"ok":false}""");
        Assert.Equal((false, Loc.T("authapiclient.couldn_t_withdraw_that_try")), await api.WithdrawCommunityAsync(4, "tok", "dev"));
        Server.Reply(500, "oops", "text/plain");
        Assert.Equal((false, Loc.T("authapiclient.couldn_t_withdraw_that_try")), await api.WithdrawCommunityAsync(4, "tok", "dev"));
        Assert.Equal(["/v1/community/4/withdraw"], Server.Paths);
        Server.Reply(0);
        Assert.Equal((false, Loc.T("authapiclient.couldn_t_reach_pulse")), await api.WithdrawCommunityAsync(4, "tok", "dev"));
    }

    [Fact]
    public async Task LikeFallsBackToUnchangedWithTheServersMessage()
    {
        Server.Reply(200, """{"ok":true,"liked":true,"likes":5,"likesWeek":2}""");
        Assert.Equal(new CommunityLikeResultBody(true, true, 5, 2), await api.LikeCommunityAsync(9, true, "tok", "dev"));
        Assert.Equal(["/v1/community/9/like"], Server.Paths);
        Server.Reply(403, """{"ok":false,"liked":false,"likes":0,"likesWeek":0,"message":"Not yours to like."}""");
        Assert.Equal(new CommunityLikeResultBody(false, false, 0, 0, "Not yours to like."),
            await api.LikeCommunityAsync(9, true, "tok", "dev"));
        Server.Reply(500, "", "text/plain");
        Assert.Equal(new CommunityLikeResultBody(false, true, 0, 0, Loc.T("authapiclient.couldn_t_save_that_try")),
            await api.LikeCommunityAsync(9, false, "tok", "dev"));
        Server.Reply(0);
        Assert.Null(await api.LikeCommunityAsync(9, true, "tok", "dev"));
    }

    [Fact]
    public async Task LikedAndProgressTellFailureFromNothing()
    {
        Server.Reply(200, """{"ok":true,"ids":null}""");
        Assert.Empty((await api.GetLikedCommunityAsync("tok", "dev"))!);
        Server.Reply(200, """{"ok":true,"ids":[1,2]}""");
        Assert.Equal(new[] { 1, 2 }, await api.GetLikedCommunityAsync("tok", "dev"));
        Server.Reply(200, "{}");
        Assert.Empty((await api.SendProgressAsync(new ProgressBody("tok", "dev", 1, 2, 3)))!);
        Server.Reply(200, """{"ok":true,"earned":[{"id":"b1","name":"First"}]}""");
        Assert.Equal("b1", Assert.Single((await api.SendProgressAsync(new ProgressBody("tok", "dev", 1, 2, 3)))!).Id);
        Server.Reply(401, """{"ok":false}""");
        Assert.Null(await api.GetLikedCommunityAsync("tok", "dev"));
        Assert.Null(await api.SendProgressAsync(new ProgressBody("tok", "dev", 1, 2, 3)));
    }

    [Fact]
    public async Task AvatarsComeOnlyFromTheAvatarPathAndUnderTheCap()
    {
        Server.Reply(200, new string('a', 716800), "image/png");
        Assert.Null(await api.GetAvatarAsync("/v1/other/a.png"));
        Assert.Null(await api.GetAvatarAsync("/v1/avatars/" + new string('a', 80)));
        Assert.Empty(Server.Paths);

        Assert.Equal(716800, (await api.GetAvatarAsync("/v1/avatars/a.png"))!.Length);
        Assert.Equal(["/v1/avatars/a.png"], Server.Paths);
        Server.Reply(200, new string('a', 716801), "image/png");
        Assert.Null(await api.GetAvatarAsync("/v1/avatars/a.png"));
        Server.Reply(200, "", "image/png");
        Assert.Null(await api.GetAvatarAsync("/v1/avatars/a.png"));
    }

    [Fact]
    public async Task ProfileCallsNameWhyTheyFailed()
    {
        Server.Reply(200, """{"ok":true,"code":null,"message":"Saved."}""");
        Assert.True((await api.UploadAvatarAsync("tok", "dev", [1, 2])).Ok);
        Assert.Contains("\"png\":\"AQI=\"", Server.LastBody);
        Server.Reply(429, """{"ok":true}""");
        Assert.Equal("rate_limited", (await api.RemoveAvatarAsync("tok", "dev")).Code);
        Server.Reply(502, "", "text/plain");
        Assert.Equal("server_error", (await api.SetProfileStyleAsync("tok", "dev", "a", "b", "c", "d")).Code);
        Server.Reply(0);
        Assert.Equal("offline", (await api.RemoveAvatarAsync("tok", "dev")).Code);
    }

    [Fact]
    public async Task FeaturedBadgesNeedAnOkBodyAndASuccessStatus()
    {
        var body = new FeaturedBody("tok", "dev", ["b1"]);
        Server.Reply(200, """{"ok":true}""");
        Assert.Equal((true, Loc.T("common.saved_dot")), await api.SetFeaturedAsync(body));
        Server.Reply(400, """{"ok":true,"message":"Only three."}""");
        Assert.Equal((false, "Only three."), await api.SetFeaturedAsync(body));
        Server.Reply(500, "<html/>", "text/html");
        Assert.Equal((false, Loc.T("authapiclient.couldn_t_save_that_try")), await api.SetFeaturedAsync(body));
        Server.Reply(0);
        Assert.Equal((false, Loc.T("authapiclient.couldn_t_reach_the_pulse")), await api.SetFeaturedAsync(body));
    }

    [Fact]
    public async Task AccountInfoIsReturnedOnlyWhenTheBodySaysOk()
    {
        Server.Reply(401, """{"ok":true,"username":"bob","deviceLocked":true,"isSupporter":false,"supporterLifetime":false,"hideFromWall":false,"role":"owner"}""");
        var info = await api.GetAccountInfoAsync("tok", "dev");
        Assert.Equal("bob", info!.Username);
        Assert.True(info.ClickerEnabled);
        Assert.Null(info.Badges);
        Server.Reply(200, """{"ok":false,"username":"bob"}""");
        Assert.Null(await api.GetAccountInfoAsync("tok", "dev"));
        Server.Reply(200, "null");
        Assert.Null(await api.GetAccountInfoAsync("tok", "dev"));
    }

    [Fact]
    public async Task AccountCallsGoToTheirPaths()
    {
        Server.Reply(200, """{"ok":true}""");
        await api.SetWallAsync("tok", "dev", true);
        await api.SendStatsAsync(new StatsBody("tok", "dev", 1, 2, 3, 4, 5, [1, 2], null, 0));
        await api.HideStatsAsync("tok", "dev");
        await api.UnlinkDiscordAsync("tok", "dev");
        await api.ChangePasswordAsync("tok", "dev", "old", "new");
        await api.CountCommunityInstallAsync(6, "tok", "dev");
        Assert.Equal(["/v1/account/wall", "/v1/account/stats", "/v1/account/stats/hide", "/v1/account/discord/unlink",
            "/v1/account/change-password", "/v1/community/6/installed"], Server.Paths);

        Server.Reply(400, """{"ok":false,"code":"already_linked","message":"Linked.","linkCode":null}""");
        Assert.Equal("already_linked", (await api.GetDiscordCodeAsync("tok", "dev"))!.Code);
        Server.Reply(200, """[{"id":1,"title":"T","game":"G","status":"pending","reason":null,"macroCount":1,"installs":0,"createdUtc":"2026-01-02T00:00:00Z","decidedUtc":null}]""");
        Assert.Equal("pending", Assert.Single((await api.GetMySubmissionsAsync("tok", "dev"))!).Status);
        Server.Reply(401, "[]");
        Assert.Null(await api.GetMySubmissionsAsync("tok", "dev"));
    }
}
