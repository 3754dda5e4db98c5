/*
 * Wraps the launcher's social HTTP endpoints as extension methods on LauncherClient, together with
 * the classes their JSON responses are read into. Reads go through c.Api.GetAsync, whose JSON
 * element As turns into the target type using web defaults and numbers that may arrive as strings.
 * Writes post, patch or delete an anonymous object whose property names become the JSON field
 * names, and they return no data. SyncAsync fetches the own profile, friends, requests, blocks,
 * messages and notifications in one call.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace GalvoLor.Launcher.Core;

/// <summary>Person mit Anzeigename, Freundescode und Profilfarbe (plus der echten UserId, wo bekannt).</summary>
public sealed class PersonInfo
{
    public Guid UserId { get; set; }
    public string Name { get; set; } = "";
    public string? FriendCode { get; set; }
    /// <summary>
    /// Used whenever the response carries no color.
    /// </summary>
    public string AvatarColor { get; set; } = "#B6F23A";
}

public sealed class FriendLobby
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string State { get; set; } = "";
    public int Members { get; set; }
    public int MaxPlayers { get; set; }
}

public sealed class FriendInfo
{
    public PersonInfo Person { get; set; } = new();
    /// <summary>
    /// Stays "offline" when the response has no presence field.
    /// </summary>
    public string Presence { get; set; } = "offline";
    public string? Game { get; set; }
    public FriendLobby? Lobby { get; set; }
    /// <summary>Noch ungelesene Direktnachrichten von diesem Freund.</summary>
    public int Unread { get; set; }
}

public sealed class FriendRequest
{
    public PersonInfo Person { get; set; } = new();
    public DateTimeOffset At { get; set; }
}

public sealed class DirectMessageInfo
{
    public long Id { get; set; }
    public Guid FromId { get; set; }
    public Guid ToId { get; set; }
    public string Text { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public bool Read { get; set; }
}

public sealed class NotificationInfo
{
    public long Id { get; set; }
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
    public Guid? FromId { get; set; }
    /// <summary>Worauf sich die Mitteilung bezieht: achievement → Erfolgsname, lobby → Lobbycode.</summary>
    public string? Ref { get; set; }
    public DateTimeOffset At { get; set; }
    public bool Read { get; set; }
}

public sealed class MyProfile
{
    public string FriendCode { get; set; } = "";
    /// <summary>
    /// These defaults apply only to fields missing from the response.
    /// </summary>
    public string Status { get; set; } = "online";
    public string Bio { get; set; } = "";
    public string AvatarColor { get; set; } = "#B6F23A";
    public bool AllowFriendRequests { get; set; } = true;
    public bool Muted { get; set; }
}

/// <summary>Alles auf einem Schlag: eigenes Profil, Freunde, Anfragen, Nachrichten, Mitteilungen.</summary>
public sealed class SocialSync
{
    public MyProfile Me { get; set; } = new();
    /// <summary>
    /// Each list starts empty, so a missing array reads as an empty list rather than null.
    /// </summary>
    public List<FriendInfo> Friends { get; set; } = [];
    public List<FriendRequest> Incoming { get; set; } = [];
    public List<FriendRequest> Outgoing { get; set; } = [];
    public List<PersonInfo> Blocked { get; set; } = [];
    public List<DirectMessageInfo> Messages { get; set; } = [];
    public List<NotificationInfo> Notifications { get; set; } = [];
    /// <summary>
    /// A count sent by the server, separate from the length of the Notifications list.
    /// </summary>
    public int UnreadNotifications { get; set; }
    /// <summary>Neueste Nachricht-ID; nächstes Mal nur Neueres anfordern.</summary>
    public long LastMessageId { get; set; }
    public int UnreadMessages { get; set; }
}

public sealed class SearchResult
{
    public Guid UserId { get; set; }
    public string Name { get; set; } = "";
    public string? FriendCode { get; set; }
    /// <summary>none, incoming, outgoing, friend</summary>
    public string? Relation { get; set; }
}

public static class SocialApi
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; AllowReadingFromString also
    /// lets quoted numbers such as "42" read as 42.
    /// </summary>
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web) { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString };
    private static T As<T>(JsonElement e) => JsonSerializer.Deserialize<T>(e, J)!;

    /// <summary>
    /// Both cursors are sent every time; the returned LastMessageId is meant to become the next
    /// sinceMessage. The defaults ask for no messages and no notifications, only the current state.
    /// </summary>
    public static async Task<SocialSync> SyncAsync(this LauncherClient c, long sinceMessage = long.MaxValue, long sinceNotification = long.MaxValue)
        => As<SocialSync>(await c.Api.GetAsync($"api/social/sync?sinceMessage={sinceMessage}&sinceNotification={sinceNotification}"));
    /// <summary>
    /// The body is {"status": value}.
    /// </summary>
    public static Task SetStatusAsync(this LauncherClient c, string status) => c.Api.PostAsync("api/social/status", new { status });
    /// <summary>
    /// One PATCH carries bio, avatarColor and allowFriendRequests under exactly those names.
    /// </summary>
    public static Task UpdateProfileAsync(this LauncherClient c, string? bio, string? avatarColor, bool? allowFriendRequests)
        => c.Api.PatchAsync("api/social/profile", new { bio, avatarColor, allowFriendRequests });
    public static async Task<List<SearchResult>> SearchAsync(this LauncherClient c, string q)
        => As<List<SearchResult>>(await c.Api.GetAsync("api/social/search?q=" + Uri.EscapeDataString(q)));
    public static Task RequestFriendAsync(this LauncherClient c, Guid userId) => c.Api.PostAsync("api/social/friends/request", new { userId });
    /// <summary>
    /// Uses the same endpoint as RequestFriendAsync, but the body carries a code instead of a
    /// userId.
    /// </summary>
    public static Task RequestFriendByCodeAsync(this LauncherClient c, string code) => c.Api.PostAsync("api/social/friends/request", new { code });
    /// <summary>
    /// The user id goes in the path and no body is sent.
    /// </summary>
    public static Task AcceptFriendAsync(this LauncherClient c, Guid userId) => c.Api.PostAsync($"api/social/friends/{userId}/accept");
    public static Task RemoveFriendAsync(this LauncherClient c, Guid userId) => c.Api.DeleteAsync($"api/social/friends/{userId}");
    public static Task BlockAsync(this LauncherClient c, Guid userId) => c.Api.PostAsync($"api/social/block/{userId}");
    public static Task UnblockAsync(this LauncherClient c, Guid userId) => c.Api.DeleteAsync($"api/social/block/{userId}");
    public static async Task<List<DirectMessageInfo>> ConversationAsync(this LauncherClient c, Guid userId)
        => As<List<DirectMessageInfo>>(await c.Api.GetAsync($"api/social/messages/{userId}"));
    /// <summary>
    /// The recipient goes in the path and the body is {"text": value}.
    /// </summary>
    public static Task SendMessageAsync(this LauncherClient c, Guid userId, string text) => c.Api.PostAsync($"api/social/messages/{userId}", new { text });
    public static Task MarkReadAsync(this LauncherClient c, Guid userId) => c.Api.PostAsync($"api/social/messages/{userId}/read");
    /// <summary>
    /// The invited user goes in the path, the lobby in the body.
    /// </summary>
    public static Task InviteAsync(this LauncherClient c, Guid userId, Guid lobbyId) => c.Api.PostAsync($"api/social/invite/{userId}", new { lobbyId });
    /// <summary>
    /// upTo is a notification id, compared against NotificationInfo.Id.
    /// </summary>
    public static Task NotificationsReadAsync(this LauncherClient c, long upTo) => c.Api.PostAsync("api/social/notifications/read", new { upTo });
    /// <summary>
    /// The optional text is sent along with the reason in one body.
    /// </summary>
    public static Task ReportAsync(this LauncherClient c, Guid userId, string reason, string? text) => c.Api.PostAsync("api/social/report", new { userId, reason, text });
}
