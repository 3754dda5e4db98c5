/*
 * Plain data classes with settable properties for a user, their access to a game, a release
 * channel, a game with its channels, a news entry and a login reply. String and object properties
 * start as empty values rather than null unless declared nullable, so a value that is never set
 * leaves "" or an empty list.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using GalvoLor.Shared;

namespace GalvoLor.Launcher.Core;

// ---- Datenmodelle für den Client (spiegeln die Hub-DTOs; clientseitig, damit kein Projekt-Bezug nötig ist) ----

public sealed class UserInfo { public Guid Id { get; set; } public string Email { get; set; } = ""; public string DisplayName { get; set; } = ""; public string Language { get; set; } = "de"; public string Role { get; set; } = ""; public bool EmailVerified { get; set; } public bool TotpEnabled { get; set; } }
/// <summary>
/// Every time and count property is nullable, so a missing value stays null instead of becoming
/// zero or the minimum date; only CanPlay and Code are non-nullable.
/// </summary>
public sealed class AccessInfo
{
    public bool CanPlay { get; set; }
    public string? Type { get; set; }
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
    public DateTimeOffset? PlannedEndsAt { get; set; }
    public long? RemainingSeconds { get; set; }
    public string Code { get; set; } = "";
    public DateTimeOffset? FirstStartAt { get; set; }
    public int? DurationDays { get; set; }
    public int? MaxDevices { get; set; }
}
/// <summary>
/// BuildId and Version are nullable, so a channel can exist without a build attached.
/// </summary>
public sealed class ChannelInfo { public string Name { get; set; } = ""; public Guid? BuildId { get; set; } public string? Version { get; set; } public long Size { get; set; } public long DownloadSize { get; set; } public string? Notes { get; set; } public string? MinVersion { get; set; } }
public sealed class GameInfo
{
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string Tagline { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Used as given when nothing else is assigned; it is a colour string in hex notation.
    /// </summary>
    public string Accent { get; set; } = "#B6F23A";
    public bool KillSwitch { get; set; }
    public string? KillMessage { get; set; }
    /// <summary>
    /// Starts as a fresh AccessInfo, so a game without access data reads CanPlay as false rather
    /// than failing on null.
    /// </summary>
    public AccessInfo Access { get; set; } = new();
    public List<ChannelInfo> Channels { get; set; } = new();
}
public sealed class NewsInfo { public Guid Id { get; set; } public string Kind { get; set; } = "news"; public string Title { get; set; } = ""; public string Body { get; set; } = ""; public string? Version { get; set; } public bool Pinned { get; set; } public DateTimeOffset PublishedAt { get; set; } public string? Game { get; set; } }
/// <summary>
/// Token and User are nullable, and Requires2fa is a separate flag, so a reply may carry no token
/// and no user.
/// </summary>
public sealed class LoginResult { public string? Token { get; set; } public UserInfo? User { get; set; } public bool Requires2fa { get; set; } }
