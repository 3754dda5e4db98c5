using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;

namespace GalvoLor.Launcher.Core;

/// <summary>
/// Ganzes Match: Lobby beitreten → Relay → Spiel starten (Mitglieder verbinden sich mit dem lokalen
/// Relay-Port, der Host spielt auf seinem GamePort) → Spiel läuft → Lobby abschließen.
/// </summary>
public static class LobbyMatch
{
    public static async Task<GameExit> RunAsync(LauncherClient client, string slug, string channel,
        string installDir, InstalledState state, Guid lobbyId,
        Action<string>? status, CancellationToken ct)
    {
        // The first connect only tells whether this launcher is the host; members reconnect once
        // the lobby reaches InGame to get their full role.
        var con = await OnlineApi.ConnectLobbyAsync(client, lobbyId);
        // Der Host startet das Match sofort; Clients warten, bis die Lobby auf InGame steht,
        // und melden sich erst danach mit ihrer (dann vollen) Rolle an.
        if (!con.IsHost)
        {
            status?.Invoke("wait-host");
            var sw = Stopwatch.StartNew();
            while (con.State != "InGame")
            {
                // Members give up after five minutes of waiting; the 1.5 s poll delay is
                // cancellable through ct, the lobby request itself is not.
                if (sw.Elapsed > TimeSpan.FromMinutes(5)) throw new TimeoutException("Der Host ist nicht bereit geworden.");
                await Task.Delay(1500, ct);
                var l = await OnlineApi.LobbyAsync(client, lobbyId, -1, 0);
                // A lobby falling back to Open or Closed means the host called off the start, so
                // the wait is abandoned instead of timing out.
                if (l.State is "Open" or "Closed") throw new OperationCanceledException("Der Start wurde abgebrochen.");
                con.State = l.State;
            }
            // Reconnect after InGame so Role, Relay, Travel and Version reflect the running match
            // rather than the pre-start state.
            con = await OnlineApi.ConnectLobbyAsync(client, lobbyId);
        }
        // A null lobby version skips the check; any other mismatch stops before the relay is
        // opened.
        if (con.Version != null && con.Version != state.Version)
            throw new InvalidOperationException($"Version passt nicht: Lobby {con.Version}, installiert {state.Version}. Bitte aktualisieren.");

        status?.Invoke("relay");
        // The agent is disposed when this method returns, so the relay lives exactly as long as
        // the game process is awaited.
        await using var agent = con.IsHost
            ? await RelayAgent.StartHostAsync(con.Relay.Host, con.Relay.Port, con.Relay.Token, con.GamePort, ct)
            : await RelayAgent.StartClientAsync(con.Relay.Host, con.Relay.Port, con.Relay.Token, ct: ct);

        // Übergabe an das Spiel: Mitglieder direkt aufs lokale Relay, der Host hört auf dem GamePort selbst.
        var travel = con.IsHost ? con.Travel : $"127.0.0.1:{agent.LocalPort}{con.Travel}";
        var order = JsonSerializer.Serialize(new { lobbyId = con.LobbyId, host = con.IsHost, travel, role = con.Role });
        status?.Invoke("launch");
        var info = await client.LaunchAsync(slug, channel, state.Version);
        // The start time is pushed back two seconds so output the game writes right at startup is
        // still counted as newer than since.
        var since = DateTime.UtcNow.AddSeconds(-2);
        var proc = GameRunner.Start(installDir, state.Manifest, info, client.BaseUrl,
            extraEnv: new() { ["GALVOLOR_LOBBY"] = order });
        status?.Invoke("running");
        var exit = await GameRunner.WaitAsync(proc, installDir, state.Manifest, since, ct);

        // Only the host closes the lobby; failures are swallowed so the game's exit result is
        // still returned.
        if (con.IsHost)
            try { await OnlineApi.FinishLobbyAsync(client, lobbyId); } catch { }
        return exit;
    }

    /// <summary>Aufgabe starten: Versuch holen und dem Spiel übergeben.</summary>
    public static async Task<GameExit> RunChallengeAsync(LauncherClient client, string slug, string channel,
        string installDir, InstalledState state, Guid challengeId, CancellationToken ct)
    {
        // The attempt comes from the server before launching, so a failed start throws before any
        // game process exists.
        var start = await OnlineApi.StartChallengeAsync(client, challengeId);
        var order = JsonSerializer.Serialize(new { attemptId = start.AttemptId, travel = start.Travel });
        var info = await client.LaunchAsync(slug, channel, state.Version);
        // Same two-second margin as the lobby start, so early game output is not missed.
        var since = DateTime.UtcNow.AddSeconds(-2);
        var proc = GameRunner.Start(installDir, state.Manifest, info, client.BaseUrl,
            extraEnv: new() { ["GALVOLOR_CHALLENGE"] = order });
        return await GameRunner.WaitAsync(proc, installDir, state.Manifest, since, ct);
    }
}
