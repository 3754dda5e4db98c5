// Stand-in hub: launcher status, library with per-account access, redeem codes, manifests, chunks,
// launch tickets (each a recorded game start), news and crash reports.
using System.Text.Json;
using GalvoLor.Shared;

namespace GalvoLor.Stub;

public sealed partial class StubServer
{
    readonly HashSet<string> _redeemed = new(StringComparer.OrdinalIgnoreCase);

    HubGame GameOf(string slug) => _data.Games.FirstOrDefault(g => g.Slug == slug) ?? throw new Fail(404, "unknown-game", "Unknown game.");

    static HubChannel ChannelOf(HubGame g, string? name) =>
        g.Channels.FirstOrDefault(c => c.Name == name) ?? throw new Fail(404, "unknown-channel", "The game has no such channel.");

    static void NeedAccess(Account a, HubGame g)
    {
        if (!a.Access.ContainsKey(g.Slug)) throw new Fail(403, "no-access", "You have no access to this game.");
    }

    object GameJson(HubGame g, Account a) => new
    {
        slug = g.Slug, name = g.Name, tagline = g.Tagline, description = g.Description, accent = g.Accent, killSwitch = false,
        access = a.Access.TryGetValue(g.Slug, out var type)
            ? new { canPlay = true, type = (string?)type, code = "ok" }
            : new { canPlay = false, type = (string?)null, code = "none" },
        channels = g.Channels.Select(ch => new
        {
            name = ch.Name, buildId = ch.BuildId, version = ch.Version, size = _builds[ch.BuildId].Manifest.TotalSize,
            downloadSize = _builds[ch.BuildId].DownloadSize, notes = ch.Notes, minVersion = ch.MinVersion,
        }),
    };

    void MapLauncher()
    {
        Map("GET", "/api/launcher/status", _ => new { launcherVersion = _data.LauncherVersion }, auth: false);

        Map("GET", "/api/launcher/library", c => new { games = _data.Games.Select(g => GameJson(g, c.User)) });

        Map("POST", "/api/launcher/redeem", c =>
        {
            var code = c.Str("code")?.Trim() ?? "";
            var entry = _data.Codes.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase))
                        ?? throw new Fail(404, "invalid-code", "This code is not valid.");
            if (!_redeemed.Add(entry.Code)) throw new Fail(409, "code-used", "This code was already redeemed.");
            var g = GameOf(entry.Game);
            c.User.Access[g.Slug] = entry.Type;
            return new { game = g.Slug, name = g.Name };
        });

        Map("GET", "/api/launcher/games/{slug}/manifest", c =>
        {
            var g = GameOf(c.Route("slug"));
            NeedAccess(c.User, g);
            var ch = ChannelOf(g, c.Query("channel"));
            return new { buildId = ch.BuildId, channel = ch.Name, notes = ch.Notes, manifest = _builds[ch.BuildId].Manifest };
        });

        Map("GET", "/api/launcher/builds/{id}/chunks/{hash}", c =>
        {
            if (!_builds.TryGetValue(c.RouteId(), out var b) || !b.Chunks.TryGetValue(c.Route("hash"), out var stored))
                throw new Fail(404, "not-found", "Unknown chunk.");
            NeedAccess(c.User, GameOf(b.Manifest.Game));
            return Results.Bytes(stored, "application/octet-stream");
        });

        Map("POST", "/api/launcher/games/{slug}/launch", c =>
        {
            var g = GameOf(c.Route("slug"));
            NeedAccess(c.User, g);
            var ch = ChannelOf(g, c.Str("channel"));
            var now = DateTimeOffset.UtcNow;
            var ticket = TicketCodec.Sign(new TicketPayload
            {
                Kid = "stub", Device = c.Str("deviceId") ?? "", User = c.User.Id.ToString(), Build = ch.BuildId.ToString(),
                Iat = now.ToUnixTimeSeconds(), Exp = now.AddMinutes(15).ToUnixTimeSeconds(),
            }, TicketKey);
            _starts.Add((c.User, g.Slug, now));
            return new { ticket, expiresAt = now.AddMinutes(15) };
        });

        Map("GET", "/api/launcher/news", c =>
        {
            var lang = c.Query("lang");
            var game = c.Query("game");
            return _data.News
                .Where(n => n.Lang == "" || n.Lang == lang)
                .Where(n => game is null || n.Game is null || n.Game == game)
                .OrderByDescending(n => n.Pinned).ThenByDescending(n => n.PublishedAt)
                .Select(n => new { n.Id, n.Kind, n.Title, n.Body, n.Version, n.Pinned, n.PublishedAt, n.Game });
        });

        App.MapPost("/api/crash", async (HttpContext http) =>
        {
            lock (_gate)
                if (Authenticate(http) is null) return Error(new Fail(401, "unauthorized", "Not signed in."));
            var form = await http.Request.ReadFormAsync();
            var id = Guid.NewGuid().ToString("N");
            var dir = Directory.CreateDirectory(Path.Combine(CrashDir, id)).FullName;
            await File.WriteAllTextAsync(Path.Combine(dir, "report.json"),
                JsonSerializer.Serialize(form.ToDictionary(f => f.Key, f => f.Value.ToString()), J));
            foreach (var file in form.Files)
            {
                await using var output = File.Create(Path.Combine(dir, Path.GetFileName(file.FileName)));
                await file.CopyToAsync(output);
            }
            return Results.Json(new { id }, J);
        });
    }
}
