using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GalvoLor.Launcher.Core;
using GalvoLor.Shared;

namespace GalvoLor.Tests;

/// <summary>
/// The "hub" collection makes xUnit share one HubFixture across these tests and run them one after
/// another rather than in parallel, which matters for the hub state and for the fixed UDP port 7777
/// bound below.
/// </summary>
[Collection("hub")]
public class GameJobTests(HubFixture hub)
{
    /// <summary>Bit rot: bytes change while size and write time stay, so only a hash notices.</summary>
    static void Damage(string path)
    {
        // The write time is saved before and restored after, because writing would change it.
        // File.OpenWrite does not truncate, so 16 zero bytes at offset 1000 keep the length
        // unchanged for any file longer than 1016 bytes.
        var stamp = File.GetLastWriteTimeUtc(path);
        using (var fs = File.OpenWrite(path)) { fs.Position = 1000; fs.Write(new byte[16]); }
        File.SetLastWriteTimeUtc(path, stamp);
    }

    [Fact]
    public async Task Install_update_repair_and_uninstall()
    {
        using var c = await hub.SignUpAsync("ada@example.test", "Ada");
        var dir = hub.NewDir("install");
        var (first, v1) = await HubFixture.InstallAsync(c, dir, "stable");
        // The stable channel gives 1.0: all four files are written into the empty folder and
        // nothing local can be reused.
        Assert.Equal(("1.0", 4, 0), (v1.Version, first.FilesWritten, first.BytesReused));
        Assert.Equal("Unparteiisch 1.0 – stand-in build of the sample data.\n", File.ReadAllText(Path.Combine(dir, "Content", "readme.txt")));

        // Installing the beta channel into the same folder updates it in place to 1.1.
        var (update, v2) = await HubFixture.InstallAsync(c, dir, "beta");
        Assert.Equal("1.1", v2.Version);
        // Of the four files, two change in 1.1 and are rewritten; the other two are kept as they
        // are.
        Assert.Equal((2, 2), (update.FilesWritten, update.FilesKept));
        // Only the changed tail of data.pak comes over the network; its first chunks are read locally.
        Assert.True(update.BytesReused >= 2 << 20, $"reused {update.BytesReused}");
        // 2 << 20 is 2,097,152 bytes (2 MiB): at least that much of data.pak comes from the local
        // copy, and less than that is downloaded.
        Assert.True(update.BytesDownloaded < 2 << 20, $"downloaded {update.BytesDownloaded}");

        var pak = Path.Combine(dir, "Content", "data.pak");
        // The damaged data.pak keeps its size and write time, so the plain install that follows
        // writes no file at all.
        Damage(pak);
        var (quick, _) = await HubFixture.InstallAsync(c, dir, "beta");
        Assert.Equal(0, quick.FilesWritten);
        // With repair: true the damage is found and exactly one file, data.pak, is rewritten; its
        // hash then matches the manifest's Sha256 again.
        var (repair, _) = await HubFixture.InstallAsync(c, dir, "beta", repair: true);
        Assert.Equal(1, repair.FilesWritten);
        Assert.Equal(v2.Manifest.Files.Single(f => f.Path == "Content/data.pak").Sha256, await InstallEngine.HashFileAsync(pak, default));

        // Uninstall reports 4, the same as the four installed files, and removes the install
        // folder itself.
        Assert.Equal(4, InstallEngine.Uninstall(dir));
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public async Task A_corrupt_chunk_stops_the_update_and_leaves_the_old_files()
    {
        using var c = await hub.SignUpAsync("ada@example.test", "Ada");
        var dir = hub.NewDir("corrupt");
        await HubFixture.InstallAsync(c, dir, "stable");
        // The damage sits in data.pak before the update to beta, which reuses local parts of that
        // file, so the update has a corrupt chunk to run into.
        Damage(Path.Combine(dir, "Content", "data.pak"));
        var readme = File.ReadAllText(Path.Combine(dir, "Content", "readme.txt"));

        // The failed update throws InvalidDataException. Afterwards the saved state still says 1.0
        // and readme.txt, read before the attempt, is unchanged, so no old file was replaced.
        await Assert.ThrowsAsync<InvalidDataException>(() => HubFixture.InstallAsync(c, dir, "beta"));
        Assert.Equal("1.0", InstallEngine.LoadState(dir)!.Version);
        Assert.Equal(readme, File.ReadAllText(Path.Combine(dir, "Content", "readme.txt")));
    }

    [Fact]
    public async Task Launch_runs_the_game_with_its_ticket_and_a_crash_is_uploaded()
    {
        using var c = await hub.SignUpAsync("ada@example.test", "Ada");
        var dir = hub.NewDir("play");
        var (_, state) = await HubFixture.InstallAsync(c, dir, "stable");
        var launch = await c.LaunchAsync(HubFixture.Game, "stable", state.Version);
        // The hub's TicketKey, supplied through the key callback, must verify the launch ticket.
        // The ticket's User must be the signed-in account's id as a string.
        Assert.True(TicketCodec.TryVerify(launch.Ticket, _ => hub.Server.TicketKey, out var ticket, out _));
        Assert.Equal((await c.MeAsync()).Id.ToString(), ticket.User);

        var since = DateTime.UtcNow.AddSeconds(-2);
        var exit = await GameRunner.WaitAsync(GameRunner.Start(dir, state.Manifest, launch, c.BaseUrl), dir, state.Manifest, since);
        Assert.Equal((0, false), (exit.ExitCode, exit.LikelyCrash));
        var log = File.ReadAllText(exit.LogFile!);
        Assert.Contains("args: -log -GalvoLor", log);
        Assert.Contains(GameRunner.TicketEnv + "=" + launch.Ticket, log);
        Assert.Contains(GameRunner.ApiEnv + "=" + c.BaseUrl, log);

        var crash = await GameRunner.WaitAsync(GameRunner.Start(dir, state.Manifest, launch, c.BaseUrl, "-crash"), dir, state.Manifest, DateTime.UtcNow.AddSeconds(-2));
        Assert.True(crash.LikelyCrash);
        Assert.NotNull(crash.CrashDir);
        var id = await GameRunner.UploadCrashAsync(c.Api, HubFixture.Game, state.Version, crash, "it broke");
        var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(hub.Server.CrashDir, id!, "report.json"))).RootElement;
        Assert.Equal(("Stand-in crash on request", "it broke", "1.0"),
            (report.GetProperty("summary").GetString(), report.GetProperty("comment").GetString(), report.GetProperty("buildVersion").GetString()));
        Assert.True(new FileInfo(Path.Combine(hub.Server.CrashDir, id!, "crash.zip")).Length > 0);
    }

    [Fact]
    public async Task Lobby_from_create_to_start()
    {
        using var host = await hub.SignUpAsync("ada@example.test", "Ada");
        using var member = await hub.SignUpAsync("ben@example.test", "Ben");
        var id = await host.CreateLobbyAsync(HubFixture.Game, "Friday", true, 4, "stable");
        var code = (await host.LobbyAsync(id)).Code;
        // The member finds the lobby in the game's list with Ada as host and joins it by its code.
        // The list then names it as the member's current lobby.
        Assert.Contains((await member.LobbiesAsync(HubFixture.Game)).Lobbies, l => l.Id == id && l.Host == "Ada");
        Assert.Equal(id, await member.JoinLobbyByCodeAsync(code));
        Assert.Equal(id, (await member.LobbiesAsync(HubFixture.Game)).Current);

        await host.SetRoleAsync(id, "Referee");
        // A role belongs to one member at a time: once the host holds Referee, the member's claim
        // fails with role-taken.
        Assert.Equal("role-taken", (await Assert.ThrowsAsync<HubApiException>(() => member.SetRoleAsync(id, "Referee"))).Code);
        await member.SetRoleAsync(id, "Home");
        await member.ChatAsync(id, "Ready soon");
        // Both refusals come before the member is ready: the host gets not-ready, and the member,
        // who may not start at all, gets not-host.
        Assert.Equal("not-ready", (await Assert.ThrowsAsync<HubApiException>(() => host.StartLobbyAsync(id, "1.0"))).Code);
        Assert.Equal("not-host", (await Assert.ThrowsAsync<HubApiException>(() => member.StartLobbyAsync(id, "1.0"))).Code);
        await member.SetReadyAsync(id, true);
        var before = await host.LobbyAsync(id);
        // Asking with the revision just read reports Unchanged, since nothing happened in between.
        Assert.True((await host.LobbyAsync(id, before.Revision)).Unchanged);

        await host.StartLobbyAsync(id, "1.0");
        // Passing the old revision and the last message id returns what changed since. Here that
        // is the start: match 1 on version 1.0, with the member still Home and the system line
        // "The match starts." last.
        var started = await member.LobbyAsync(id, before.Revision, before.Messages.Max(m => m.Id));
        Assert.Equal(("Starting", 1, "1.0", "Home"), (started.State, started.MatchCount, started.Version, started.MyRole));
        Assert.Equal("The match starts.", started.Messages.Last().Text);
        var waiting = await member.ConnectLobbyAsync(id);
        // The member connecting before the host only gets state Starting and an empty relay token.
        // The host's connect then moves the lobby to InGame with game port 7777, and only after
        // that does the member get a real connection as Home.
        Assert.Equal(("Starting", ""), (waiting.State, waiting.Relay.Token));
        var hostCon = await host.ConnectLobbyAsync(id);
        Assert.Equal((true, "InGame", 7777), (hostCon.IsHost, hostCon.State, hostCon.GamePort));
        var memberCon = await member.ConnectLobbyAsync(id);
        Assert.Equal((false, "Home"), (memberCon.IsHost, memberCon.Role));

        await host.FinishLobbyAsync(id);
        await member.LeaveLobbyAsync(id);
        await host.LeaveLobbyAsync(id);
        // After finishing the match and both leaving, the host has no current lobby.
        Assert.Null((await host.LobbiesAsync(HubFixture.Game)).Current);
    }

    /// <summary>Host and member each install and start the match as the launcher does; the member's
    /// stand-in game sends "ping" through its relay agent, the host's game server (this test's socket
    /// on the game port) answers, and the answer comes back the same way.</summary>
    [Fact]
    public async Task Match_through_the_relay_and_the_refusals_it_rests_on()
    {
        using var host = await hub.SignUpAsync("ada@example.test", "Ada");
        using var member = await hub.SignUpAsync("ben@example.test", "Ben");
        var hostDir = hub.NewDir("host");
        var memberDir = hub.NewDir("member");
        var (_, hostState) = await HubFixture.InstallAsync(host, hostDir, "stable");
        var (_, memberState) = await HubFixture.InstallAsync(member, memberDir, "stable");
        var id = await host.CreateLobbyAsync(HubFixture.Game, "Match", false, 4, "stable");
        await member.JoinLobbyByCodeAsync((await host.LobbyAsync(id)).Code);
        await member.SetReadyAsync(id, true);

        // A lobby started with another version stops the match before the relay.
        await host.StartLobbyAsync(id, "0.9");
        // Both clients installed 1.0, so a match started for 0.9 makes RunAsync throw
        // InvalidOperationException before any relay is opened.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            LobbyMatch.RunAsync(host, HubFixture.Game, "stable", hostDir, hostState, id, null, CancellationToken.None));
        // The second start repeats the first sequence, with the member setting ready again and the
        // start using the installed 1.0.
        await host.FinishLobbyAsync(id);
        await member.SetReadyAsync(id, true);
        await host.StartLobbyAsync(id, "1.0");

        // This socket plays the host's game server on loopback port 7777. It is bound before the
        // host's run starts, so the relayed ping has somewhere to arrive.
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 7777));
        var hostSteps = new List<string>();
        var hostRun = LobbyMatch.RunAsync(host, HubFixture.Game, "stable", hostDir, hostState, id, hostSteps.Add, CancellationToken.None);
        var got = server.ReceiveAsync();
        var memberRun = LobbyMatch.RunAsync(member, HubFixture.Game, "stable", memberDir, memberState, id, null, CancellationToken.None);
        // Each wait is capped at 20 seconds, so a broken relay fails the test instead of hanging
        // it.
        var ping = await got.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("ping\n", Encoding.ASCII.GetString(ping.Buffer));
        // The answer goes to the endpoint the ping came from, which sends it back through the
        // relay to the member's game.
        await server.SendAsync("pong\n"u8.ToArray(), ping.RemoteEndPoint);

        var memberExit = await memberRun.WaitAsync(TimeSpan.FromSeconds(20));
        var memberLog = File.ReadAllText(memberExit.LogFile!);
        Assert.Contains("answer: pong", memberLog);
        Assert.Contains("\"travel\":\"127.0.0.1:", memberLog);
        await hostRun.WaitAsync(TimeSpan.FromSeconds(20));
        // Through hostSteps.Add the host's run reports relay, launch and running in that order;
        // after the match the lobby is Open again.
        Assert.Equal(["relay", "launch", "running"], hostSteps);
        Assert.Equal("Open", (await host.LobbyAsync(id)).State);

        // The token is signed with a key that is not the hub's random relay key, so the relay
        // refuses the host agent with UnauthorizedAccessException.
        var forged = RelayToken.Create(new RelayTokenPayload { User = "x", Room = id.ToString("N"), Match = "2", Role = "host", Exp = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds() }, new byte[32]);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => RelayAgent.StartHostAsync("localhost", hub.Server.Relay.Port, forged, 7777));
    }

    [Fact]
    public async Task The_games_IPC_endpoint_opens_the_relay_only_with_the_secret()
    {
        using var host = await hub.SignUpAsync("ben@example.test", "Ben");
        await using var ipc = new LauncherIpc(() => host);
        ipc.Start();
        // EnvValue carries the endpoint URL and the secret joined by '|'. The endpoint answers 403
        // until the X-GalvoLor-Secret header is set.
        var (url, secret) = (ipc.EnvValue.Split('|')[0], ipc.EnvValue.Split('|')[1]);
        using var http = new HttpClient { BaseAddress = new Uri(url) };
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("status")).StatusCode);
        http.DefaultRequestHeaders.Add("X-GalvoLor-Secret", secret);
        Assert.Equal("{\"connected\":true,\"lobbies\":0}", await http.GetStringAsync("status"));

        var id = await host.CreateLobbyAsync(HubFixture.Game, "IPC", false, 2, "stable");
        // Asking for the relay before the lobby has started gives 409 Conflict with the code
        // not-started.
        var notStarted = await http.PostAsync("relay", JsonContent(new { lobbyId = id }));
        Assert.Equal(HttpStatusCode.Conflict, notStarted.StatusCode);
        Assert.Contains("not-started", await notStarted.Content.ReadAsStringAsync());

        // With the host alone in the lobby nobody is unready, so the start succeeds.
        await host.StartLobbyAsync(id, "1.0");
        // The host is told to open the map as a listen server, and the status then counts one
        // lobby.
        var opened = JsonDocument.Parse(await (await http.PostAsync("relay", JsonContent(new { lobbyId = id }))).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(("/Game/Maps/Stadium?listen", true), (opened.GetProperty("travel").GetString(), opened.GetProperty("isHost").GetBoolean()));
        Assert.Equal("{\"connected\":true,\"lobbies\":1}", await http.GetStringAsync("status"));
        await host.FinishLobbyAsync(id);
        await host.LeaveLobbyAsync(id);
    }

    /// <summary>
    /// The body is serialized with default options, so property names keep their C# casing; lobbyId
    /// is already camelCase.
    /// </summary>
    static StringContent JsonContent(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
}
