// Stand-in hub: the community hub's home page, profiles, posts (events, ideas, feedback, studio posts)
// and group chats, all computed from the stand-in's own state.
using System.Text.Json;

namespace GalvoLor.Stub;

public sealed partial class StubServer
{
    readonly List<(Account User, string Game, DateTimeOffset At)> _starts = [];
    readonly List<Post> _posts = [];
    readonly List<Room> _rooms = [];
    long _roomLineId;

    static readonly string[] PostKinds = ["event", "idea", "feedback", "devlog"];
    static readonly string[] PostStates = ["open", "planned", "working", "done", "declined"];

    static bool Staff(Account a) => a.Role is "Admin" or "Support";

    /// <summary>Monday 00:00 UTC of the current week; the weekly goals reset a week later.</summary>
    static DateTimeOffset WeekStart()
    {
        var today = DateTimeOffset.UtcNow.UtcDateTime.Date;
        return new DateTimeOffset(today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), TimeSpan.Zero);
    }

    /// <summary>Whether the account holds a first place of the challenge (shared first places count).</summary>
    bool Won(HubChallenge ch, Account a)
    {
        var ranking = Ranking(ch);
        return ranking.Any(x => x.User == a && (x.Score ?? x.Grade) == (ranking[0].Score ?? ranking[0].Grade));
    }

    Dictionary<string, object> Stats(Account a) => new()
    {
        // Nothing in the launcher or the sample game reports minutes played, so play time stays 0.
        ["minutes"] = 0,
        ["sessions"] = _starts.Count(s => s.User == a),
        ["challenges"] = _attempts.Count(x => x.User == a && (x.Score ?? x.Grade) is not null),
        ["challengeWins"] = _data.Challenges.Count(ch => ch.EndsAt <= DateTimeOffset.UtcNow && Won(ch, a)),
    };

    bool Sees(Account a, Post p) => p.Kind != "feedback" || p.Owner == a || Staff(a);

    Post PostOf(Call c, string kind)
    {
        var p = _posts.FirstOrDefault(p => p.Id == c.RouteId() && Sees(c.User, p)) ?? throw new Fail(404, "not-found", "Unknown post.");
        return kind == "" || p.Kind == kind ? p : throw new Fail(400, "wrong-kind", $"Only a post of kind {kind} takes this.");
    }

    static object PostJson(Post p, Account me) => new
    {
        p.Id, ownerId = p.Owner.Id, p.Title, p.Body, p.Status, p.Image, votes = p.Votes.Count, voted = p.Votes.Contains(me),
        p.StartsAt, participants = p.Participants.Count, joined = p.Participants.Contains(me),
    };

    static void Toggle(HashSet<Account> set, Account a)
    {
        if (!set.Remove(a)) set.Add(a);
    }

    Room RoomOf(Call c) => _rooms.FirstOrDefault(r => r.Id == c.RouteId() && r.Members.ContainsKey(c.User)) ?? throw new Fail(404, "not-found", "Unknown group.");

    static RoomMember Joined(Room r, Account a) =>
        r.Members[a] is { Accepted: true } m ? m : throw new Fail(403, "not-member", "Accept the invitation first.");

    /// <summary>Drops the account's ties to group chats: its own rooms go, it leaves the others.</summary>
    void LeaveRooms(Account a)
    {
        _rooms.RemoveAll(r => r.Owner == a);
        foreach (var r in _rooms) r.Members.Remove(a);
    }

    void MapCommunity()
    {
        Map("GET", "/api/community/home", c =>
        {
            var me = c.User;
            var week = WeekStart();
            return new
            {
                stats = Stats(me),
                recent = _starts.Where(s => s.User == me).Reverse().Select(s => new { game = s.Game }),
                weekEnds = week.AddDays(7),
                weekly = _data.Weekly.Select(g => new
                {
                    g.Title, g.Goal, g.Badge,
                    progress = g.Counts == "attempts" ? _attempts.Count(a => a.User == me && a.At >= week) : _starts.Count(s => s.User == me && s.At >= week),
                }),
            };
        });

        Map("GET", "/api/community/profiles/{id}", c =>
        {
            var a = AccountOf(c.RouteId());
            var p = a.Profile;
            if (a != c.User && (p.Visibility == "private" || (p.Visibility == "friends" && !Friends(a.Id, c.User.Id))))
                return new { name = a.DisplayName, hidden = true };
            var profile = new { p.Character, p.Picture, p.About, p.Favorite, p.Visibility, p.ShowStats, p.ReadReceipts };
            if (!p.ShowStats) return new { name = a.DisplayName, hidden = false, profile };
            var stats = Stats(a);
            stats["note"] = "Play time is not recorded yet.";
            return new { name = a.DisplayName, hidden = false, profile, stats };
        });

        Map("PUT", "/api/community/profile", c =>
        {
            var p = c.User.Profile;
            var visibility = c.Str("visibility") ?? p.Visibility;
            if (visibility is not ("private" or "friends" or "public")) throw new Fail(400, "invalid", "Unknown visibility.");
            p.Visibility = visibility;
            p.About = c.Str("about") ?? p.About;
            p.Favorite = c.Str("favorite") ?? p.Favorite;
            p.Character = c.Str("character") ?? p.Character;
            p.Picture = c.Str("picture") ?? p.Picture;
            p.ShowStats = c.Flag("showStats") ?? p.ShowStats;
            p.ReadReceipts = c.Flag("readReceipts") ?? p.ReadReceipts;
            return null;
        });

        Map("POST", "/api/community/posts", c =>
        {
            var kind = c.Str("kind") ?? "";
            if (!PostKinds.Contains(kind)) throw new Fail(400, "invalid", "Unknown kind of post.");
            if (kind == "devlog" && c.User.Role != "Admin") throw new Fail(403, "forbidden", "Only an admin writes studio posts.");
            var title = c.Str("title")?.Trim() ?? "";
            if (title.Length == 0) throw new Fail(400, "invalid", "A title is required.");
            DateTimeOffset? startsAt = c.Prop("startsAt") is { ValueKind: JsonValueKind.String } s && s.TryGetDateTimeOffset(out var at) ? at : null;
            if (kind == "event" && startsAt is null) throw new Fail(400, "invalid", "An event needs its start time.");
            _posts.Add(new Post
            {
                Owner = c.User, Kind = kind, Title = title, Body = c.Str("body") ?? "", Image = c.Str("image") ?? "",
                StartsAt = kind == "event" ? startsAt : null,
            });
            return null;
        });

        Map("GET", "/api/community/posts", c =>
            _posts.Where(p => p.Kind == c.Query("kind") && Sees(c.User, p)).Reverse().Select(p => PostJson(p, c.User)));

        Map("POST", "/api/community/posts/{id}/vote", c => { Toggle(PostOf(c, "idea").Votes, c.User); return null; });

        Map("POST", "/api/community/posts/{id}/join", c => { Toggle(PostOf(c, "event").Participants, c.User); return null; });

        Map("PATCH", "/api/community/posts/{id}", c =>
        {
            var p = PostOf(c, "");
            if (!Staff(c.User)) throw new Fail(403, "forbidden", "Only the studio sets a status.");
            p.Status = c.Str("status") is { } status && PostStates.Contains(status) ? status : throw new Fail(400, "invalid", "Unknown status.");
            return null;
        });

        Map("DELETE", "/api/community/posts/{id}", c =>
        {
            var p = PostOf(c, "");
            if (p.Owner != c.User && c.User.Role != "Admin") throw new Fail(403, "forbidden", "Only its author or an admin removes a post.");
            _posts.Remove(p);
            return null;
        });

        Map("POST", "/api/community/rooms", c =>
        {
            var me = c.User;
            var name = c.Str("name")?.Trim() ?? "";
            if (name.Length == 0) throw new Fail(400, "invalid", "A group needs a name.");
            var invited = c.Prop("friends") is { ValueKind: JsonValueKind.Array } list
                ? list.EnumerateArray().Select(x => AccountOf(x.ValueKind == JsonValueKind.String && x.TryGetGuid(out var g) ? g : null)).ToList()
                : [];
            if (invited.Any(a => !Friends(me.Id, a.Id))) throw new Fail(403, "not-friends", "Only friends can be invited.");
            var room = new Room { Owner = me, Name = name };
            room.Members[me] = new RoomMember { Accepted = true };
            foreach (var a in invited) room.Members.TryAdd(a, new RoomMember());
            _rooms.Add(room);
            return null;
        });

        Map("GET", "/api/community/rooms", c => _rooms.Where(r => r.Members.ContainsKey(c.User)).Select(r => new
        {
            r.Id, r.Name, ownerId = r.Owner.Id, accepted = r.Members[c.User].Accepted,
            unread = r.Messages.Count(m => m.UserId != c.User.Id && m.Id > r.Members[c.User].ReadThrough),
        }));

        Map("POST", "/api/community/rooms/{id}/accept", c => { RoomOf(c).Members[c.User].Accepted = true; return null; });

        Map("DELETE", "/api/community/rooms/{id}", c =>
        {
            var r = RoomOf(c);
            if (r.Owner == c.User) _rooms.Remove(r);
            else r.Members.Remove(c.User);
            return null;
        });

        Map("GET", "/api/community/rooms/{id}/messages", c =>
        {
            var r = RoomOf(c);
            Joined(r, c.User);
            return new
            {
                // A member who turned read receipts off shares no read mark.
                members = r.Members.Where(m => m.Value.Accepted).Select(m => new { id = m.Key.Id, readThrough = m.Key.Profile.ReadReceipts ? m.Value.ReadThrough : 0 }),
                messages = r.Messages,
            };
        });

        Map("POST", "/api/community/rooms/{id}/messages", c =>
        {
            var r = RoomOf(c);
            Joined(r, c.User);
            var text = c.Str("text")?.Trim() ?? "";
            if (text.Length is 0 or > 1000) throw new Fail(400, "invalid", "A message has 1–1000 characters.");
            r.Messages.Add(new RoomLine(++_roomLineId, c.User.Id, c.User.DisplayName, text, DateTimeOffset.UtcNow));
            return null;
        });

        Map("POST", "/api/community/rooms/{id}/read", c =>
        {
            var m = Joined(RoomOf(c), c.User);
            m.ReadThrough = Math.Max(m.ReadThrough, (long)(c.Num("through") ?? 0));
            return null;
        });
    }
}
