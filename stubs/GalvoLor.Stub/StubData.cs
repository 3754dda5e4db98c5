// Stand-in hub's data: what hub.json holds, and the in-memory state the stand-in keeps.
namespace GalvoLor.Stub;

public sealed class HubData
{
    public string LauncherVersion { get; set; } = "1.0.0";
    public List<HubGame> Games { get; set; } = [];
    public List<HubGrant> Grants { get; set; } = [];
    public List<HubGrant> Codes { get; set; } = [];
    public List<HubNews> News { get; set; } = [];
    public List<HubChallenge> Challenges { get; set; } = [];
    /// <summary>Email → role (<c>Admin</c>, <c>Support</c>) of the staff accounts; everyone else is <c>User</c>.</summary>
    public Dictionary<string, string> Staff { get; set; } = new();
    public List<HubGoal> Weekly { get; set; } = [];
}

/// <summary>A weekly goal of the community hub's home page: <c>Counts</c> is <c>starts</c> (game starts) or
/// <c>attempts</c> (challenge attempts) of the current week.</summary>
public sealed class HubGoal { public string Title { get; set; } = ""; public string Counts { get; set; } = "starts"; public int Goal { get; set; } = 1; public string Badge { get; set; } = ""; }

public sealed class HubGame
{
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string Tagline { get; set; } = "";
    public string Description { get; set; } = "";
    public string Accent { get; set; } = "#B6F23A";
    public string Executable { get; set; } = "";
    public string LaunchArgs { get; set; } = "";
    public int GamePort { get; set; } = 7777;
    public string Travel { get; set; } = "";
    public List<string> Roles { get; set; } = [];
    public List<string> Exclusive { get; set; } = [];
    public List<HubOption> Options { get; set; } = [];
    public List<HubChannel> Channels { get; set; } = [];
}

public sealed class HubChannel
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string? Notes { get; set; }
    public string? MinVersion { get; set; }
    public Guid BuildId { get; set; }
}

public sealed class HubOption { public string Key { get; set; } = ""; public string Label { get; set; } = ""; public bool On { get; set; } }

/// <summary>A grant (access for the account registered with Email) or a redeem code.</summary>
public sealed class HubGrant { public string Email { get; set; } = ""; public string Code { get; set; } = ""; public string Game { get; set; } = ""; public string Type { get; set; } = "full"; }

public sealed class HubNews
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Kind { get; set; } = "news";
    public string Lang { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? Version { get; set; }
    public bool Pinned { get; set; }
    public DateTimeOffset PublishedAt { get; set; }
    public string? Game { get; set; }
}

public sealed class HubChallenge
{
    public Guid Id { get; set; }
    public string Game { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Metric { get; set; } = "score";
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset EndsAt { get; set; }
    public int MaxAttempts { get; set; }
    public string Travel { get; set; } = "";
}

public sealed class Account
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Email { get; set; } = "";
    public byte[] Salt { get; set; } = [];
    public byte[] PasswordHash { get; set; } = [];
    public string DisplayName { get; set; } = "";
    public string Language { get; set; } = "de";
    public bool EmailVerified { get; set; }
    public string FriendCode { get; set; } = "";
    public string Status { get; set; } = "online";
    public string Bio { get; set; } = "";
    public string AvatarColor { get; set; } = "#B6F23A";
    public bool AllowFriendRequests { get; set; } = true;
    public string? PrivacyVersion { get; set; }
    public string Role { get; set; } = "User";
    /// <summary>The Base32 TOTP secret of an account with two-factor sign-in; the pending one waits for its first code.</summary>
    public string? Totp { get; set; }
    public string? PendingTotp { get; set; }
    /// <summary>Game slug → access type.</summary>
    public Dictionary<string, string> Access { get; } = new();
    public Profile Profile { get; } = new();
}

/// <summary>The community hub profile; <c>Visibility</c> is <c>private</c>, <c>friends</c> or <c>public</c>.</summary>
public sealed class Profile
{
    public string About = "", Favorite = "", Visibility = "friends", Character = "0,0,0,0", Picture = "";
    public bool ShowStats, ReadReceipts = true;
}

/// <summary>A community post: <c>event</c>, <c>idea</c>, <c>feedback</c> or <c>devlog</c>.</summary>
public sealed class Post
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Account Owner;
    public string Kind = "", Title = "", Body = "", Image = "", Status = "open";
    public DateTimeOffset? StartsAt;
    public HashSet<Account> Votes { get; } = [];
    public HashSet<Account> Participants { get; } = [];
}

/// <summary>A group chat: members with their acceptance and read mark (the id of the last message read).</summary>
public sealed class Room
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Account Owner;
    public string Name = "";
    public Dictionary<Account, RoomMember> Members { get; } = new();
    public List<RoomLine> Messages { get; } = [];
}

public sealed class RoomMember { public bool Accepted; public long ReadThrough; }

public sealed record RoomLine(long Id, Guid UserId, string Name, string Text, DateTimeOffset At);

public sealed class Lobby
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Code { get; init; } = "";
    public string Name { get; set; } = "";
    public HubGame Game { get; init; } = new();
    public string Channel { get; init; } = "beta";
    public string State { get; set; } = "Open";
    public bool IsPublic { get; set; }
    public int MaxPlayers { get; init; }
    public string? Version { get; set; }
    public long Revision { get; set; } = 1;
    public int MatchCount { get; set; }
    public Dictionary<string, bool> Options { get; } = new();
    public List<LobbyMember> Members { get; } = [];
    public List<LobbyLine> Messages { get; } = [];
}

public sealed class LobbyMember { public required Account User; public string Role = ""; public bool Ready; public bool Host; }

public sealed record LobbyLine(long Id, string Name, string Text, bool System, DateTimeOffset At);

public sealed class Attempt { public Guid Id { get; } = Guid.NewGuid(); public required HubChallenge Challenge; public required Account User; public double? Score; public double? Grade; public DateTimeOffset At = DateTimeOffset.UtcNow; }

public sealed class Message { public long Id; public Guid FromId; public Guid ToId; public string Text = ""; public DateTimeOffset At; public bool Read; }

public sealed class Notice { public long Id; public Guid UserId; public string Kind = ""; public string Text = ""; public Guid? FromId; public string? Ref; public DateTimeOffset At; public bool Read; }
