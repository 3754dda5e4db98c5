/*
 * Drives the hub end to end through LauncherClient, covering accounts, two-factor sign-in, library
 * and redeem codes, news, challenges with leaderboards, and friends. All tests share one
 * HubFixture server through the "hub" collection, so hub state persists from test to test. For
 * that reason each test signs up its own addresses, and SignUpAsync only signs in an address that
 * already exists. Mail codes are read back from the server's outbox files by MailCode, which picks
 * the newest mail for the address, so a code must be requested before it is read.
 */
using GalvoLor.Launcher.Core;
using GalvoLor.Shared;

namespace GalvoLor.Tests;

/// <summary>
/// Tests in one xUnit collection share a single fixture instance and are not run in parallel with
/// each other.
/// </summary>
[Collection("hub")]
public class HubJobTests(HubFixture hub)
{
    [Fact]
    public async Task Sign_up_mail_code_sign_in_profile_and_sign_out()
    {
        using var c = new LauncherClient(hub.Server.BaseUrl);
        await c.RegisterAsync("dora@example.test", "secret-pass", "Dora", "de");
        // Signing in before verification fails with 403 and code "unverified", which is distinct
        // from the 401 a wrong password gets further down.
        var early = await Assert.ThrowsAsync<HubApiException>(() => c.LoginAsync("dora@example.test", "secret-pass", null));
        Assert.Equal((403, "unverified"), (early.Status, early.Code));
        // A wrong code is refused, and the real code read from the outbox afterwards still
        // verifies the account.
        await Assert.ThrowsAsync<HubApiException>(() => c.VerifyEmailAsync("WRONG123"));
        await c.VerifyEmailAsync(hub.MailCode("dora@example.test"));
        var bad = await Assert.ThrowsAsync<HubApiException>(() => c.LoginAsync("dora@example.test", "wrong-pass", null));
        Assert.Equal(401, bad.Status);

        var login = await c.LoginAsync("dora@example.test", "secret-pass", null);
        Assert.Equal("Dora", login.User!.DisplayName);
        Assert.True((await c.MeAsync()).EmailVerified);
        // Passing only the language keeps the name, and the next call with only the name keeps the
        // language just set, so fields left out are not cleared.
        var english = await c.UpdateMeAsync(language: "en");
        Assert.Equal(("Dora", "en"), (english.DisplayName, english.Language));
        var renamed = await c.UpdateMeAsync("Dora B.");
        Assert.Equal(("Dora B.", "en"), (renamed.DisplayName, renamed.Language));

        await c.LogoutAsync();
        // After LogoutAsync the same client's token no longer works, so MeAsync gets 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<HubApiException>(c.MeAsync)).Status);

        // The reset runs without a session. Its mail is newer than the verification mail, so
        // MailCode returns the reset code.
        await c.ForgotPasswordAsync("dora@example.test");
        await c.ResetPasswordAsync(hub.MailCode("dora@example.test"), "new-secret");
        Assert.NotNull((await c.LoginAsync("dora@example.test", "new-secret", null)).Token);
    }

    [Fact]
    public async Task Two_factor_sign_in_asks_for_the_code_and_checks_it()
    {
        using var c = await hub.SignUpAsync("hal@example.test", "Hal");
        // Setup returns a base32 secret. A Totp built from it computes the same codes the hub
        // checks, and enabling requires one current code.
        var secret = (await c.Api.PostAsync("api/me/2fa/setup")).GetProperty("secret").GetString()!;
        var totp = new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(secret));
        await c.Api.PostAsync("api/me/2fa/enable", new { code = totp.ComputeTotp() });

        using var device = new LauncherClient(hub.Server.BaseUrl);
        // A fresh client with the right password but no code gets Requires2fa with no token, and
        // MeAsync still answers 401.
        var asked = await device.LoginAsync("hal@example.test", "secret-pass", null);
        Assert.Equal((true, null), (asked.Requires2fa, asked.Token));
        Assert.Equal(401, (await Assert.ThrowsAsync<HubApiException>(device.MeAsync)).Status);
        // Adding 500000 modulo 1000000 always gives a different six-digit number, for example
        // 123456 becomes 623456 and 734567 becomes 234567. The D6 format keeps any leading zeros.
        var wrong = (int.Parse(totp.ComputeTotp()) + 500000) % 1000000;
        Assert.Equal(401, (await Assert.ThrowsAsync<HubApiException>(() => device.LoginAsync("hal@example.test", "secret-pass", wrong.ToString("D6")))).Status);
        var signedIn = await device.LoginAsync("hal@example.test", "secret-pass", totp.ComputeTotp());
        Assert.NotNull(signedIn.Token);
        Assert.True((await device.MeAsync()).TotpEnabled);
    }

    [Fact]
    public async Task Library_news_and_redeem()
    {
        using var c = await hub.SignUpAsync("eve@example.test", "Eve");
        // A newly signed-up user sees the game with access code "none", and the channels come in
        // the order stable then beta. Each channel has a build larger than the 3 MiB generated
        // file.
        var game = (await c.LibraryAsync()).Single(g => g.Slug == HubFixture.Game);
        Assert.False(game.Access.CanPlay);
        Assert.Equal("none", game.Access.Code);
        Assert.Equal(["stable", "beta"], game.Channels.Select(ch => ch.Name));
        Assert.True(game.Channels.All(ch => ch.BuildId is not null && ch.Size > 3 << 20 && ch.DownloadSize > 0));
        // Without access, the manifest request is refused with 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<HubApiException>(() => c.ManifestAsync(HubFixture.Game, "stable"))).Status);

        // Redeeming returns the slug and display name and grants access. Each code works only
        // once, which is why the friends test redeems a different one, and an unknown code gives
        // 404.
        Assert.Equal((HubFixture.Game, "Unparteiisch"), await c.RedeemAsync("UNPA-0001-TEST"));
        Assert.True((await c.LibraryAsync()).Single(g => g.Slug == HubFixture.Game).Access.CanPlay);
        Assert.Equal("code-used", (await Assert.ThrowsAsync<HubApiException>(() => c.RedeemAsync("UNPA-0001-TEST"))).Code);
        Assert.Equal(404, (await Assert.ThrowsAsync<HubApiException>(() => c.RedeemAsync("NOPE-NOPE"))).Status);

        // A null game filter returns news across games in English, and the German request filtered
        // to the game returns only its German item.
        var en = await c.NewsAsync(null, "en");
        Assert.Equal(["Beta 1.1", "Welcome"], en.Select(n => n.Title));
        Assert.Equal("patch", en[0].Kind);
        Assert.Equal(["Willkommen"], (await c.NewsAsync(HubFixture.Game, "de")).Select(n => n.Title));
    }

    [Fact]
    public async Task Challenge_attempt_and_leaderboard()
    {
        using var ada = await hub.SignUpAsync("ada@example.test", "Ada");
        using var ben = await hub.SignUpAsync("ben@example.test", "Ben");
        // The game has exactly one active and one ended challenge. The active one allows two
        // attempts per user, and the ended one reports no attempt count.
        var list = await ada.ChallengesAsync(HubFixture.Game);
        var active = list.Single(x => x.Active);
        var over = list.Single(x => !x.Active);
        Assert.Equal(2, active.AttemptsLeft);
        Assert.Null(over.AttemptsLeft);

        // The game reports its result for the attempt the launcher handed it.
        async Task Play(LauncherClient c, double score)
        {
            // The attempt id also appears in the Travel string handed to the game. The result is
            // posted against that id through the raw Api, as the game itself would post it.
            var start = await c.StartChallengeAsync(active.Id);
            Assert.Equal(HubFixture.Game, start.Game);
            Assert.Contains(start.AttemptId.ToString("N"), start.Travel);
            await c.Api.PostAsync($"api/challenges/attempts/{start.AttemptId}/result", new { score });
        }
        await Play(ada, 40);
        await Play(ben, 55);
        await Play(ada, 70);
        // The first user has now used both attempts, so a third start fails with
        // "no-attempts-left", and starting the ended challenge fails with "not-active".
        Assert.Equal("no-attempts-left", (await Assert.ThrowsAsync<HubApiException>(() => ada.StartChallengeAsync(active.Id))).Code);
        Assert.Equal("not-active", (await Assert.ThrowsAsync<HubApiException>(() => ada.StartChallengeAsync(over.Id))).Code);

        // The board ranks each user's best score, so the first user ranks with 70 rather than 40,
        // above the second user's 55. Mine is the second user's own row at rank 2, marked Me.
        var board = await ben.LeaderboardAsync(active.Id);
        Assert.Equal([("Ada", 70.0, 1), ("Ben", 55.0, 2)], board.Top.Select(r => (r.Name, r.Score!.Value, r.Rank)));
        Assert.Equal((2, true), (board.Mine!.Rank, board.Mine.Me));
        // From the first user's view: 2 attempts made, 0 left, rank 1, best 70, and 2
        // participants.
        var mine = (await ada.ChallengesAsync(HubFixture.Game)).Single(x => x.Active);
        Assert.Equal((2, 0, 1, 70.0, 2), (mine.Attempts, mine.AttemptsLeft!.Value, mine.Rank!.Value, mine.Best!.Score!.Value, mine.Participants));
    }

    [Fact]
    public async Task Friends_request_accept_message_invite_and_block()
    {
        using var fay = await hub.SignUpAsync("cem@example.test", "Fay");
        using var gus = await hub.SignUpAsync("gus@example.test", "Gus");
        var found = (await fay.SearchAsync("gu")).Single(r => r.Name == "Gus");
        Assert.Equal("none", found.Relation);
        await fay.RequestFriendAsync(found.UserId);
        // The arguments are the message and notification cursors. Starting from 0, 0 returns the
        // pending request together with its friend-request notification.
        var gusSync = await gus.SyncAsync(0, 0);
        Assert.Equal("Fay", gusSync.Incoming.Single().Person.Name);
        Assert.Equal("friend-request", gusSync.Notifications.Single().Kind);
        // Messages need an accepted friendship, so sending before acceptance fails with
        // "not-friends".
        Assert.Equal("not-friends", (await Assert.ThrowsAsync<HubApiException>(() => fay.SendMessageAsync(found.UserId, "hi"))).Code);

        var fayId = gusSync.Incoming.Single().Person.UserId;
        await gus.AcceptFriendAsync(fayId);
        await fay.SendMessageAsync(found.UserId, "Hallo Gus");
        // Passing the previous cursors returns only newer items, here the one new message, counted
        // in both the total unread and the friend's unread.
        gusSync = await gus.SyncAsync(gusSync.LastMessageId, gusSync.Notifications.Max(n => n.Id));
        Assert.Equal((1, 1), (gusSync.UnreadMessages, gusSync.Friends.Single().Unread));
        Assert.Equal("Hallo Gus", gusSync.Messages.Single().Text);
        // A sync without cursors returns no messages, and the unread count stays until
        // MarkReadAsync. The conversation still holds the message afterwards.
        Assert.Empty((await gus.SyncAsync()).Messages);
        await gus.MarkReadAsync(fayId);
        Assert.Equal(0, (await gus.SyncAsync()).UnreadMessages);
        Assert.Equal("Hallo Gus", (await gus.ConversationAsync(fayId)).Single().Text);

        // The lobby owner redeems a code first, then invites the other user.
        await gus.RedeemAsync("UNPA-0002-TEST");
        var lobby = await gus.CreateLobbyAsync(HubFixture.Game, "Gus' lobby", false, 4, "stable");
        await gus.InviteAsync(fayId, lobby);
        // The invite arrives as a "lobby-invite" notification whose Ref works as a join code for
        // the same lobby.
        var invite = (await fay.SyncAsync(0, 0)).Notifications.Single(n => n.Kind == "lobby-invite");
        Assert.Equal(lobby, await fay.JoinLobbyByCodeAsync(invite.Ref!));

        // After the block, sending fails with "blocked", the friendship is gone from the blocked
        // user's list, and the blocker sees that user under Blocked.
        await gus.BlockAsync(fayId);
        Assert.Equal("blocked", (await Assert.ThrowsAsync<HubApiException>(() => fay.SendMessageAsync(found.UserId, "?"))).Code);
        Assert.Empty((await fay.SyncAsync()).Friends);
        Assert.Equal("Fay", (await gus.SyncAsync()).Blocked.Single().Name);
    }
}
