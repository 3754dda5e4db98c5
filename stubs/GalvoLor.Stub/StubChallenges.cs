// Stand-in hub: challenges with attempts, a result call for the game, and the leaderboard.
namespace GalvoLor.Stub;

public sealed partial class StubServer
{
    readonly List<Attempt> _attempts = [];

    HubChallenge ChallengeOf(Call c) => _data.Challenges.FirstOrDefault(x => x.Id == c.RouteId()) ?? throw new Fail(404, "not-found", "Unknown challenge.");

    static bool Active(HubChallenge ch) => ch.StartsAt <= DateTimeOffset.UtcNow && DateTimeOffset.UtcNow < ch.EndsAt;

    /// <summary>Each player's best scored attempt, best first: grades (metric <c>grade</c>, lower is
    /// better) lowest first, scores highest first.</summary>
    List<Attempt> Ranking(HubChallenge ch)
    {
        var sign = ch.Metric == "grade" ? -1 : 1;
        return _attempts
            .Where(a => a.Challenge == ch && (a.Score ?? a.Grade) is not null)
            .GroupBy(a => a.User).Select(g => g.MaxBy(a => sign * (a.Score ?? a.Grade))!)
            .OrderByDescending(a => sign * (a.Score ?? a.Grade)).ToList();
    }

    static object Row(Attempt a, int rank, Account me) => new { rank, name = a.User.DisplayName, score = a.Score, grade = a.Grade, me = a.User == me };

    void MapChallenges()
    {
        Map("GET", "/api/challenges", c => _data.Challenges.Where(ch => ch.Game == c.Query("game")).Select(ch =>
        {
            var ranking = Ranking(ch);
            var mine = ranking.FindIndex(a => a.User == c.User);
            var attempts = _attempts.Count(a => a.Challenge == ch && a.User == c.User);
            return new
            {
                ch.Id, ch.Title, ch.Description, ch.Metric, ch.StartsAt, ch.EndsAt, ch.MaxAttempts, active = Active(ch), attempts,
                attemptsLeft = ch.MaxAttempts > 0 ? Math.Max(0, ch.MaxAttempts - attempts) : (int?)null,
                best = mine < 0 ? null : new { score = ranking[mine].Score, grade = ranking[mine].Grade },
                rank = mine < 0 ? (int?)null : mine + 1,
                participants = _attempts.Where(a => a.Challenge == ch).Select(a => a.User).Distinct().Count(),
            };
        }));

        Map("GET", "/api/challenges/{id}/leaderboard", c =>
        {
            var ranking = Ranking(ChallengeOf(c));
            var mine = ranking.FindIndex(a => a.User == c.User);
            return new { top = ranking.Take(20).Select((a, i) => Row(a, i + 1, c.User)), mine = mine < 0 ? null : Row(ranking[mine], mine + 1, c.User) };
        });

        Map("POST", "/api/challenges/{id}/attempt", c =>
        {
            var ch = ChallengeOf(c);
            NeedAccess(c.User, GameOf(ch.Game));
            if (!Active(ch)) throw new Fail(409, "not-active", "The challenge is not running.");
            if (ch.MaxAttempts > 0 && _attempts.Count(a => a.Challenge == ch && a.User == c.User) >= ch.MaxAttempts)
                throw new Fail(409, "no-attempts-left", "No attempts are left.");
            var attempt = new Attempt { Challenge = ch, User = c.User };
            _attempts.Add(attempt);
            return new { attemptId = attempt.Id, travel = ch.Travel + "?attempt=" + attempt.Id.ToString("N"), game = ch.Game };
        });

        // The game reports the result of its attempt (the launcher itself never calls this).
        Map("POST", "/api/challenges/attempts/{id}/result", c =>
        {
            var attempt = _attempts.FirstOrDefault(a => a.Id == c.RouteId() && a.User == c.User) ?? throw new Fail(404, "not-found", "Unknown attempt.");
            if ((attempt.Score ?? attempt.Grade) is not null) throw new Fail(409, "already-reported", "This attempt has a result.");
            attempt.Score = c.Num("score");
            attempt.Grade = c.Num("grade");
            return null;
        });
    }
}
