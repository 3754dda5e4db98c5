// Stand-in hub: lobbies from creation to a started match, with relay tokens for the stand-in relay.
using GalvoLor.Shared;

namespace GalvoLor.Stub;

public sealed partial class StubServer
{
    readonly List<Lobby> _lobbies = [];
    long _lobbyLineId;

    Lobby LobbyOf(Call c) => _lobbies.FirstOrDefault(l => l.Id == c.RouteId() && l.State != "Closed") ?? throw new Fail(404, "not-found", "Unknown lobby.");
    Lobby? CurrentLobby(Account a) => _lobbies.FirstOrDefault(l => l.State != "Closed" && l.Members.Any(m => m.User == a));
    static LobbyMember MemberOf(Lobby l, Account a) => l.Members.FirstOrDefault(m => m.User == a) ?? throw new Fail(403, "not-member", "You are not in this lobby.");

    static LobbyMember HostOf(Lobby l, Account a) =>
        MemberOf(l, a) is { Host: true } m ? m : throw new Fail(403, "not-host", "Only the host can do that.");

    static void NeedOpen(Lobby l)
    {
        if (l.State != "Open") throw new Fail(409, "not-open", "The lobby is not open.");
    }

    void Say(Lobby l, string name, string text, bool system)
    {
        l.Messages.Add(new LobbyLine(++_lobbyLineId, name, text, system, DateTimeOffset.UtcNow));
        l.Revision++;
    }

    /// <summary>A role nobody holds exclusively; the first role when all are taken.</summary>
    static string FreeRole(Lobby l) =>
        l.Game.Roles.FirstOrDefault(r => !l.Game.Exclusive.Contains(r) || l.Members.All(m => m.Role != r)) ?? l.Game.Roles.FirstOrDefault() ?? "";

    void Join(Lobby l, Account a)
    {
        if (l.Members.Any(m => m.User == a)) return;
        NeedOpen(l);
        if (l.Members.Count >= l.MaxPlayers) throw new Fail(409, "full", "The lobby is full.");
        NeedAccess(a, l.Game);
        if (CurrentLobby(a) is { } old) Leave(old, a);
        l.Members.Add(new LobbyMember { User = a, Role = FreeRole(l), Host = l.Members.Count == 0, Ready = l.Members.Count == 0 });
        Say(l, a.DisplayName, a.DisplayName + " joined.", true);
    }

    void Leave(Lobby l, Account a)
    {
        var m = MemberOf(l, a);
        l.Members.Remove(m);
        if (l.Members.Count == 0) { l.State = "Closed"; l.Revision++; return; }
        if (m.Host) l.Members[0].Host = l.Members[0].Ready = true;
        Say(l, a.DisplayName, a.DisplayName + " left.", true);
    }

    object LobbyJson(Lobby l, Account me, long afterMessage)
    {
        var mine = l.Members.FirstOrDefault(m => m.User == me);
        return new
        {
            l.Id, l.Name, l.Code, l.Channel, l.State, l.IsPublic, l.MaxPlayers, l.Version, l.Revision, l.MatchCount,
            options = l.Game.Options.Select(o => new { o.Key, o.Label, on = l.Options.GetValueOrDefault(o.Key, o.On) }),
            roles = l.Game.Roles, exclusive = l.Game.Exclusive,
            members = l.Members.Select(m => new { userId = m.User.Id, name = m.User.DisplayName, m.Role, m.Ready, m.Host, online = Online(m.User) }),
            messages = l.Messages.Where(x => x.Id > afterMessage),
            unchanged = false, game = l.Game.Slug, gameName = l.Game.Name,
            isHost = mine?.Host == true, isMember = mine is not null, myRole = mine?.Role,
        };
    }

    void MapLobbies()
    {
        Map("GET", "/api/lobbies", c => new
        {
            lobbies = _lobbies.Where(l => l.Game.Slug == c.Query("game") && l.State != "Closed" && (l.IsPublic || l.Members.Any(m => m.User == c.User)))
                .Select(l => new
                {
                    l.Id, l.Name, l.State, l.IsPublic, l.MaxPlayers, l.Version, members = l.Members.Count,
                    host = l.Members.FirstOrDefault(m => m.Host)?.User.DisplayName, mine = l.Members.Any(m => m.User == c.User),
                }),
            current = CurrentLobby(c.User)?.Id,
        });

        Map("POST", "/api/lobbies", c =>
        {
            var g = GameOf(c.Str("game") ?? "");
            NeedAccess(c.User, g);
            var l = new Lobby
            {
                Code = NewCode(6), Game = g,
                Channel = ChannelOf(g, c.Str("channel")).Name, Name = c.Str("name")?.Trim() is { Length: > 0 } n ? n : g.Name,
                IsPublic = c.Flag("isPublic") ?? false, MaxPlayers = Math.Clamp((int)(c.Num("maxPlayers") ?? 8), 1, 64),
            };
            _lobbies.Add(l);
            Join(l, c.User);
            return new { id = l.Id };
        });

        Map("POST", "/api/lobbies/join", c =>
        {
            var l = _lobbies.FirstOrDefault(x => x.State != "Closed" && string.Equals(x.Code, c.Str("code")?.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new Fail(404, "not-found", "No lobby has this code.");
            Join(l, c.User);
            return new { id = l.Id };
        });

        Map("POST", "/api/lobbies/{id}/join", c =>
        {
            var l = LobbyOf(c);
            Join(l, c.User);
            return new { id = l.Id };
        });

        Map("GET", "/api/lobbies/{id}", c =>
        {
            var l = LobbyOf(c);
            if (long.TryParse(c.Query("since"), out var since) && since == l.Revision) return new { unchanged = true, revision = l.Revision };
            return LobbyJson(l, c.User, long.TryParse(c.Query("afterMessage"), out var after) ? after : 0);
        });

        Map("POST", "/api/lobbies/{id}/leave", c => { Leave(LobbyOf(c), c.User); return null; });

        Map("POST", "/api/lobbies/{id}/role", c =>
        {
            var l = LobbyOf(c);
            var m = MemberOf(l, c.User);
            NeedOpen(l);
            var role = c.Str("role") ?? "";
            if (!l.Game.Roles.Contains(role)) throw new Fail(400, "unknown-role", "The game has no such role.");
            if (l.Game.Exclusive.Contains(role) && l.Members.Any(x => x != m && x.Role == role))
                throw new Fail(409, "role-taken", "Someone else has this role.");
            m.Role = role;
            l.Revision++;
            return null;
        });

        Map("POST", "/api/lobbies/{id}/ready", c =>
        {
            var l = LobbyOf(c);
            NeedOpen(l);
            MemberOf(l, c.User).Ready = c.Flag("ready") ?? false;
            l.Revision++;
            return null;
        });

        Map("POST", "/api/lobbies/{id}/chat", c =>
        {
            var l = LobbyOf(c);
            MemberOf(l, c.User);
            var text = c.Str("text")?.Trim() ?? "";
            if (text.Length is 0 or > 500) throw new Fail(400, "invalid", "A message has 1–500 characters.");
            Say(l, c.User.DisplayName, text, false);
            return null;
        });

        Map("POST", "/api/lobbies/{id}/kick", c =>
        {
            var l = LobbyOf(c);
            HostOf(l, c.User);
            NeedOpen(l);
            var m = l.Members.FirstOrDefault(x => x.User.Id == c.Id("userId") && !x.Host) ?? throw new Fail(404, "not-member", "No such member.");
            l.Members.Remove(m);
            Say(l, m.User.DisplayName, m.User.DisplayName + " was removed.", true);
            return null;
        });

        Map("POST", "/api/lobbies/{id}/settings", c =>
        {
            var l = LobbyOf(c);
            HostOf(l, c.User);
            NeedOpen(l);
            if (c.Str("name")?.Trim() is { Length: > 0 } name) l.Name = name;
            if (c.Flag("isPublic") is { } pub) l.IsPublic = pub;
            if (c.Prop("options") is { ValueKind: System.Text.Json.JsonValueKind.Object } o)
                foreach (var p in o.EnumerateObject().Where(p => l.Game.Options.Any(x => x.Key == p.Name)))
                    l.Options[p.Name] = p.Value.GetBoolean();
            l.Revision++;
            return null;
        });

        Map("POST", "/api/lobbies/{id}/start", c =>
        {
            var l = LobbyOf(c);
            HostOf(l, c.User);
            NeedOpen(l);
            if (l.Members.Any(m => !m.Ready)) throw new Fail(409, "not-ready", "Not everyone is ready.");
            l.Version = c.Str("version") ?? throw new Fail(400, "invalid", "The version is missing.");
            l.State = "Starting";
            l.MatchCount++;
            Say(l, c.User.DisplayName, "The match starts.", true);
            return null;
        });

        Map("POST", "/api/lobbies/{id}/connect", c =>
        {
            var l = LobbyOf(c);
            var m = MemberOf(l, c.User);
            if (l.State == "Open") throw new Fail(409, "not-started", "The match has not started.");
            if (m.Host && l.State == "Starting") { l.State = "InGame"; l.Revision++; }
            // Members learn the state until the host is in the game; only then do they get a relay token.
            var inGame = l.State == "InGame";
            var room = l.Id.ToString("N");
            var match = l.MatchCount.ToString();
            var token = !inGame ? "" : RelayToken.Create(new RelayTokenPayload
            {
                User = c.User.Id.ToString(), Build = l.Version ?? "", Room = room, Match = match,
                Role = m.Host ? "host" : "member", Exp = DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds(),
            }, _relayKey);
            return new
            {
                lobbyId = l.Id, isHost = m.Host, channel = Relay.ChannelFor(room + "/" + match, c.User.Id.ToString(), m.Host),
                relay = new { host = _options.RelayHost, port = Relay.Port, token },
                travel = l.Game.Travel + (m.Host ? "?listen" : ""), version = l.Version, gamePort = l.Game.GamePort, role = m.Role, state = l.State,
            };
        });

        Map("POST", "/api/lobbies/{id}/finish", c =>
        {
            var l = LobbyOf(c);
            HostOf(l, c.User);
            l.State = "Open";
            foreach (var m in l.Members) m.Ready = m.Host;
            Say(l, c.User.DisplayName, "The match is over.", true);
            return null;
        });
    }
}
