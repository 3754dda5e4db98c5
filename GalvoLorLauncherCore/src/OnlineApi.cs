/*
 * Adds lobby and challenge calls to LauncherClient as extension methods that go through its
 * HubApi, along with the DTOs those calls return. A lobby is created or joined first, which yields
 * its id, and that id then keys the detail, chat, role, ready, settings, start, connect and finish
 * calls. ConnectLobbyAsync returns the relay data that LauncherIpc.OpenRelayAsync uses to build
 * tunnels. Responses are read either by deserializing whole elements through As, with Web defaults
 * and quoted numbers allowed, or by reading single properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoLor.Shared;

namespace GalvoLor.Launcher.Core;

public sealed class LobbyListItem
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string State { get; set; } = "";
    public bool IsPublic { get; set; }
    public int MaxPlayers { get; set; }
    public string? Version { get; set; }
    public int Members { get; set; }
    public string? Host { get; set; }
    public bool Mine { get; set; }
}

public sealed class LobbyMemberInfo
{
    public Guid UserId { get; set; }
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public bool Ready { get; set; }
    public bool Host { get; set; }
    public bool Online { get; set; }
}

public sealed class LobbyMessageInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
    public bool System { get; set; }
    public DateTimeOffset At { get; set; }
}

public sealed class LobbyOptionInfo
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public bool On { get; set; }
}

public sealed class LobbyDetail
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    /// <summary>
    /// Keeps "beta" when the hub omits the channel, since missing JSON properties are left at their
    /// initial value.
    /// </summary>
    public string Channel { get; set; } = "beta";
    public string State { get; set; } = "";
    public bool IsPublic { get; set; }
    public int MaxPlayers { get; set; }
    public string? Version { get; set; }
    public long Revision { get; set; }
    public int MatchCount { get; set; }
    public List<LobbyOptionInfo> Options { get; set; } = new();
    public List<string> Roles { get; set; } = new();
    public List<string> Exclusive { get; set; } = new();
    public List<LobbyMemberInfo> Members { get; set; } = new();
    public List<LobbyMessageInfo> Messages { get; set; } = new();
    /// <summary>
    /// LobbyAsync sends since and afterMessage; Revision, Unchanged and message Ids are the values
    /// a caller can read back from this type.
    /// </summary>
    public bool Unchanged { get; set; }
    public string? Game { get; set; }
    public string? GameName { get; set; }
    public bool IsHost { get; set; }
    public bool IsMember { get; set; }
    public string? MyRole { get; set; }
}

public sealed class RelayInfo
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Token { get; set; } = "";
}

/// <summary>
/// LauncherIpc reads IsHost, State, Relay, GamePort, Travel and Role from this to start an agent
/// and build the travel address.
/// </summary>
public sealed class LobbyConnect
{
    public Guid LobbyId { get; set; }
    public bool IsHost { get; set; }
    public int Channel { get; set; }
    public RelayInfo Relay { get; set; } = new();
    public string Travel { get; set; } = "";
    public string? Version { get; set; }
    public int GamePort { get; set; }
    public string Role { get; set; } = "";
    public string State { get; set; } = "";
}

public static class OnlineApi
{
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web)
        { NumberHandling = JsonNumberHandling.AllowReadingFromString };

    /// <summary>
    /// The null-forgiving operator means a JSON null comes back as null despite the non-null type.
    /// </summary>
    private static T As<T>(JsonElement e) => JsonSerializer.Deserialize<T>(e, J)!;

    public static async Task<(List<LobbyListItem> Lobbies, Guid? Current)> LobbiesAsync(this LauncherClient c, string game)
    {
        var r = await c.Api.GetAsync("api/lobbies?game=" + Uri.EscapeDataString(game));
        var list = JsonSerializer.Deserialize<List<LobbyListItem>>(r.GetProperty("lobbies"), J)!;
        // "current" must be present; a JSON null maps to no current lobby, and any other value
        // must parse as a Guid.
        Guid? current = r.GetProperty("current").ValueKind == JsonValueKind.Null
            ? null : r.GetProperty("current").GetGuid();
        return (list, current);
    }

    public static async Task<Guid> CreateLobbyAsync(this LauncherClient c, string game, string name,
        bool isPublic, int maxPlayers, string channel)
    {
        var r = await c.Api.PostAsync("api/lobbies",
            new { game, name, isPublic, maxPlayers, channel });
        // Returns the id the hub assigned to the new lobby.
        return r.GetProperty("id").GetGuid();
    }

    public static async Task<Guid> JoinLobbyAsync(this LauncherClient c, Guid id)
    {
        var r = await c.Api.PostAsync($"api/lobbies/{id}/join", null);
        // The id is read from the reply rather than reused from the argument.
        return r.GetProperty("id").GetGuid();
    }

    public static async Task<Guid> JoinLobbyByCodeAsync(this LauncherClient c, string code)
    {
        var r = await c.Api.PostAsync("api/lobbies/join", new { code });
        // Resolves a join code to the lobby id returned by the hub.
        return r.GetProperty("id").GetGuid();
    }

    public static async Task<LobbyDetail> LobbyAsync(this LauncherClient c, Guid id, long since = -1, long afterMessage = 0)
        => As<LobbyDetail>(await c.Api.GetAsync($"api/lobbies/{id}?since={since}&afterMessage={afterMessage}"));

    public static Task LeaveLobbyAsync(this LauncherClient c, Guid id) =>
        c.Api.PostAsync($"api/lobbies/{id}/leave", null);

    public static Task SetRoleAsync(this LauncherClient c, Guid id, string role) =>
        c.Api.PostAsync($"api/lobbies/{id}/role", new { role });

    public static Task SetReadyAsync(this LauncherClient c, Guid id, bool ready) =>
        c.Api.PostAsync($"api/lobbies/{id}/ready", new { ready });

    public static Task ChatAsync(this LauncherClient c, Guid id, string text) =>
        c.Api.PostAsync($"api/lobbies/{id}/chat", new { text });

    public static Task KickAsync(this LauncherClient c, Guid id, Guid userId) =>
        c.Api.PostAsync($"api/lobbies/{id}/kick", new { userId });

    public static Task LobbySettingsAsync(this LauncherClient c, Guid id, string? name, bool? isPublic,
        Dictionary<string, bool>? options) =>
        c.Api.PostAsync($"api/lobbies/{id}/settings", new { name, isPublic, options });

    public static Task StartLobbyAsync(this LauncherClient c, Guid id, string version) =>
        c.Api.PostAsync($"api/lobbies/{id}/start", new { version });

    public static async Task<LobbyConnect> ConnectLobbyAsync(this LauncherClient c, Guid id) =>
        As<LobbyConnect>(await c.Api.PostAsync($"api/lobbies/{id}/connect", null));

    public static Task FinishLobbyAsync(this LauncherClient c, Guid id) =>
        c.Api.PostAsync($"api/lobbies/{id}/finish", null);

    public static async Task<List<ChallengeInfo>> ChallengesAsync(this LauncherClient c, string game) =>
        As<List<ChallengeInfo>>(await c.Api.GetAsync($"api/challenges?game={Uri.EscapeDataString(game)}"));

    public static async Task<Leaderboard> LeaderboardAsync(this LauncherClient c, Guid id) =>
        As<Leaderboard>(await c.Api.GetAsync($"api/challenges/{id}/leaderboard"));

    public static async Task<ChallengeStart> StartChallengeAsync(this LauncherClient c, Guid id) =>
        As<ChallengeStart>(await c.Api.PostAsync($"api/challenges/{id}/attempt", null));
}
