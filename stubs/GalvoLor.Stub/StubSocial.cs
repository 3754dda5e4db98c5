// Stand-in hub: friends, requests, blocks, direct messages, lobby invites and notifications.
namespace GalvoLor.Stub;

public sealed partial class StubServer
{
    readonly HashSet<(Guid, Guid)> _friends = [];
    readonly List<(Guid From, Guid To, DateTimeOffset At)> _requests = [];
    readonly HashSet<(Guid By, Guid Whom)> _blocks = [];
    readonly List<Message> _messages = [];
    readonly List<Notice> _notices = [];
    readonly List<string> _reports = [];
    long _messageId, _noticeId;

    Account AccountOf(Guid? id) => _accounts.FirstOrDefault(a => a.Id == id) ?? throw new Fail(404, "not-found", "Unknown user.");
    bool Friends(Guid a, Guid b) => _friends.Contains((a, b)) || _friends.Contains((b, a));
    bool Blocked(Guid a, Guid b) => _blocks.Contains((a, b)) || _blocks.Contains((b, a));

    /// <summary>What friends see: offline (also when invisible), ingame while the lobby's match runs, else the status.</summary>
    string Presence(Account a) => !Online(a) || a.Status == "invisible" ? "offline" : CurrentLobby(a)?.State == "InGame" ? "ingame" : a.Status;

    static object Person(Account a) => new { userId = a.Id, name = a.DisplayName, friendCode = a.FriendCode, avatarColor = a.AvatarColor };

    void Notify(Account to, string kind, string text, Account from, string? reference = null) =>
        _notices.Add(new Notice { Id = ++_noticeId, UserId = to.Id, Kind = kind, Text = text, FromId = from.Id, Ref = reference, At = DateTimeOffset.UtcNow });

    void Unfriend(Guid a, Guid b)
    {
        _friends.Remove((a, b));
        _friends.Remove((b, a));
        _requests.RemoveAll(r => (r.From == a && r.To == b) || (r.From == b && r.To == a));
    }

    void Befriend(Account me, Account other)
    {
        Unfriend(me.Id, other.Id);
        _friends.Add((me.Id, other.Id));
        Notify(other, "friend-accepted", me.DisplayName + " is now your friend.", me);
    }

    Account Friend(Call c, string route = "id")
    {
        var other = AccountOf(c.RouteId(route));
        if (Blocked(c.User.Id, other.Id)) throw new Fail(403, "blocked", "This user is blocked.");
        if (!Friends(c.User.Id, other.Id)) throw new Fail(403, "not-friends", "You are not friends.");
        return other;
    }

    void MapSocial()
    {
        Map("GET", "/api/social/sync", c =>
        {
            var me = c.User;
            var sinceMessage = long.TryParse(c.Query("sinceMessage"), out var sm) ? sm : long.MaxValue;
            var sinceNotice = long.TryParse(c.Query("sinceNotification"), out var sn) ? sn : long.MaxValue;
            var mine = _messages.Where(m => m.FromId == me.Id || m.ToId == me.Id).ToList();
            var notices = _notices.Where(n => n.UserId == me.Id).ToList();
            return new
            {
                me = new { friendCode = me.FriendCode, status = me.Status, bio = me.Bio, avatarColor = me.AvatarColor, allowFriendRequests = me.AllowFriendRequests, muted = false },
                friends = _accounts.Where(a => Friends(me.Id, a.Id)).Select(a => new
                {
                    person = Person(a),
                    presence = Presence(a),
                    game = Presence(a) == "ingame" ? CurrentLobby(a)!.Game.Name : null,
                    lobby = CurrentLobby(a) is { } l ? new { l.Id, l.Name, l.Code, l.State, members = l.Members.Count, l.MaxPlayers } : null,
                    unread = mine.Count(m => m.FromId == a.Id && !m.Read),
                }),
                incoming = _requests.Where(r => r.To == me.Id).Select(r => new { person = Person(AccountOf(r.From)), at = r.At }),
                outgoing = _requests.Where(r => r.From == me.Id).Select(r => new { person = Person(AccountOf(r.To)), at = r.At }),
                blocked = _blocks.Where(b => b.By == me.Id).Select(b => Person(AccountOf(b.Whom))),
                messages = mine.Where(m => m.Id > sinceMessage),
                notifications = notices.Where(n => n.Id > sinceNotice),
                unreadNotifications = notices.Count(n => !n.Read),
                lastMessageId = mine.Count == 0 ? 0 : mine.Max(m => m.Id),
                unreadMessages = mine.Count(m => m.ToId == me.Id && !m.Read),
            };
        });

        Map("POST", "/api/social/status", c =>
        {
            var status = c.Str("status") ?? "";
            if (status is not ("online" or "away" or "busy" or "invisible")) throw new Fail(400, "invalid", "Unknown status.");
            c.User.Status = status;
            return null;
        });

        Map("PATCH", "/api/social/profile", c =>
        {
            if (c.Str("bio") is { } bio) c.User.Bio = bio.Length <= 300 ? bio : throw new Fail(400, "invalid", "The bio has at most 300 characters.");
            if (c.Str("avatarColor") is { } color) c.User.AvatarColor = color;
            if (c.Flag("allowFriendRequests") is { } allow) c.User.AllowFriendRequests = allow;
            return null;
        });

        Map("GET", "/api/social/search", c =>
        {
            var q = c.Query("q")?.Trim() ?? "";
            if (q.Length < 2) return Array.Empty<object>();
            return _accounts.Where(a => a != c.User && !Blocked(c.User.Id, a.Id)
                    && (a.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) || string.Equals(a.FriendCode, q, StringComparison.OrdinalIgnoreCase)))
                .Take(20).Select(a => new
                {
                    userId = a.Id, name = a.DisplayName, friendCode = a.FriendCode,
                    relation = Friends(c.User.Id, a.Id) ? "friend" : _requests.Any(r => r.From == c.User.Id && r.To == a.Id) ? "outgoing"
                        : _requests.Any(r => r.From == a.Id && r.To == c.User.Id) ? "incoming" : "none",
                });
        });

        Map("POST", "/api/social/friends/request", c =>
        {
            var other = c.Str("code") is { } code
                ? _accounts.FirstOrDefault(a => string.Equals(a.FriendCode, code.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new Fail(404, "not-found", "No user has this friend code.")
                : AccountOf(c.Id("userId"));
            var me = c.User;
            if (other == me) throw new Fail(400, "self", "That is you.");
            if (Blocked(me.Id, other.Id)) throw new Fail(403, "blocked", "This user is blocked.");
            if (Friends(me.Id, other.Id)) throw new Fail(409, "already-friends", "You are already friends.");
            if (_requests.Any(r => r.From == other.Id && r.To == me.Id)) { Befriend(me, other); return null; }
            if (!other.AllowFriendRequests) throw new Fail(403, "requests-off", "This user takes no friend requests.");
            if (_requests.Any(r => r.From == me.Id && r.To == other.Id)) throw new Fail(409, "already-requested", "The request is already sent.");
            _requests.Add((me.Id, other.Id, DateTimeOffset.UtcNow));
            Notify(other, "friend-request", me.DisplayName + " sent you a friend request.", me);
            return null;
        });

        Map("POST", "/api/social/friends/{id}/accept", c =>
        {
            var other = AccountOf(c.RouteId());
            if (!_requests.Any(r => r.From == other.Id && r.To == c.User.Id)) throw new Fail(404, "no-request", "There is no such request.");
            Befriend(c.User, other);
            return null;
        });

        Map("DELETE", "/api/social/friends/{id}", c => { Unfriend(c.User.Id, c.RouteId()); return null; });

        Map("POST", "/api/social/block/{id}", c =>
        {
            var other = AccountOf(c.RouteId());
            Unfriend(c.User.Id, other.Id);
            _blocks.Add((c.User.Id, other.Id));
            return null;
        });

        Map("DELETE", "/api/social/block/{id}", c => { _blocks.Remove((c.User.Id, c.RouteId())); return null; });

        Map("GET", "/api/social/messages/{id}", c =>
        {
            var other = c.RouteId();
            return _messages.Where(m => (m.FromId == c.User.Id && m.ToId == other) || (m.FromId == other && m.ToId == c.User.Id));
        });

        Map("POST", "/api/social/messages/{id}", c =>
        {
            var other = Friend(c);
            var text = c.Str("text")?.Trim() ?? "";
            if (text.Length is 0 or > 1000) throw new Fail(400, "invalid", "A message has 1–1000 characters.");
            var m = new Message { Id = ++_messageId, FromId = c.User.Id, ToId = other.Id, Text = text, At = DateTimeOffset.UtcNow };
            _messages.Add(m);
            return m;
        });

        Map("POST", "/api/social/messages/{id}/read", c =>
        {
            var other = c.RouteId();
            foreach (var m in _messages.Where(m => m.FromId == other && m.ToId == c.User.Id)) m.Read = true;
            return null;
        });

        Map("POST", "/api/social/invite/{id}", c =>
        {
            var other = Friend(c);
            var l = _lobbies.FirstOrDefault(x => x.Id == c.Id("lobbyId") && x.State != "Closed") ?? throw new Fail(404, "not-found", "Unknown lobby.");
            MemberOf(l, c.User);
            Notify(other, "lobby-invite", $"{c.User.DisplayName} invites you to {l.Name}.", c.User, l.Code);
            return null;
        });

        Map("POST", "/api/social/notifications/read", c =>
        {
            var upTo = (long)(c.Num("upTo") ?? 0);
            foreach (var n in _notices.Where(n => n.UserId == c.User.Id && n.Id <= upTo)) n.Read = true;
            return null;
        });

        Map("POST", "/api/social/report", c =>
        {
            var other = AccountOf(c.Id("userId"));
            _reports.Add($"{DateTimeOffset.UtcNow:u} {c.User.Id} reports {other.Id}: {c.Str("reason")} {c.Str("text")}");
            return null;
        });
    }
}
