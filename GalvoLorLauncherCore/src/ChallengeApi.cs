/*
 * Data shapes that the challenge calls in OnlineApi fill from hub JSON. ChallengeInfo describes
 * one challenge together with the caller's attempts, best score, rank and the participant count.
 * Leaderboard pairs the top rows with the caller's own row, and ChallengeStart carries what a new
 * attempt returns.
 */
namespace GalvoLor.Launcher.Core;

public sealed class ChallengeInfo
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// System.Text.Json leaves a property untouched when the JSON omits it, so a challenge sent
    /// without a metric keeps "score".
    /// </summary>
    public string Metric { get; set; } = "score";
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset EndsAt { get; set; }
    public int MaxAttempts { get; set; }
    public bool Active { get; set; }
    public int Attempts { get; set; }
    public int? AttemptsLeft { get; set; }
    public ChallengeScore? Best { get; set; }
    public int? Rank { get; set; }
    public int Participants { get; set; }
}

public sealed class ChallengeScore
{
    public double? Score { get; set; }
    public double? Grade { get; set; }
}

public sealed class LeaderboardRow
{
    public int Rank { get; set; }
    public string Name { get; set; } = "";
    public double? Score { get; set; }
    public double? Grade { get; set; }
    public bool Me { get; set; }
}

public sealed class Leaderboard
{
    public List<LeaderboardRow> Top { get; set; } = new();
    /// <summary>
    /// The caller's own row; it stays null when the JSON has no such row or sends null.
    /// </summary>
    public LeaderboardRow? Mine { get; set; }
}

public sealed class ChallengeStart
{
    public Guid AttemptId { get; set; }
    public string Travel { get; set; } = "";
    public string Game { get; set; } = "";
}
