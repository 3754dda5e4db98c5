// Stand-in for the GalvoLor hub (not the real server): one in-memory state behind a minimal API.
// Games, builds (folders of files), news, challenges, grants and redeem codes come from the data
// folder's hub.json and builds/<game>/<version>/; builds are chunked with the Shared part's Chunker.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvoLor.Shared;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace GalvoLor.Stub;

public sealed record StubOptions(string DataDir, string Urls, int RelayPort, string RelayHost, string StateDir);

/// <summary>An error answer: <c>{ "error": code, "message": text }</c> with the status.</summary>
public sealed class Fail(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>One request as a handler sees it: the JSON body, the signed-in account and the route.</summary>
public sealed record Call(HttpContext Http, JsonElement Body, Account? Me)
{
    public Account User => Me ?? throw new Fail(401, "unauthorized", "Not signed in.");
    /// <summary>A field of the body; undefined when the body is no object or lacks it.</summary>
    public JsonElement Prop(string name) => Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var v) ? v : default;
    public string? Str(string name) => Prop(name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
    public bool? Flag(string name) => Prop(name) is { ValueKind: JsonValueKind.True or JsonValueKind.False } v ? v.GetBoolean() : null;
    public double? Num(string name) => Prop(name) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : null;
    public Guid? Id(string name) => Guid.TryParse(Str(name), out var g) ? g : null;
    public string Route(string name) => (string)Http.Request.RouteValues[name]!;
    public Guid RouteId(string name = "id") => Guid.TryParse(Route(name), out var g) ? g : throw new Fail(404, "not-found", "Unknown id.");
    public string? Query(string name) => Http.Request.Query[name].FirstOrDefault();
}

public sealed partial class StubServer : IAsyncDisposable
{
    static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web) { IncludeFields = true };
    readonly object _gate = new();
    readonly StubOptions _options;
    readonly HubData _data;
    readonly Dictionary<Guid, StubBuild> _builds = new();

    public WebApplication App { get; }
    public StubRelay Relay { get; }
    public string BaseUrl { get; private set; } = "";
    public string Outbox => Path.Combine(_options.StateDir, "outbox");
    public string CrashDir => Path.Combine(_options.StateDir, "crashes");
    /// <summary>The key that signs launch tickets, made at start; its public half checks them.</summary>
    public ECDsa TicketKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly byte[] _relayKey = RandomNumberGenerator.GetBytes(32);

    StubServer(StubOptions options, WebApplication app)
    {
        _options = options;
        App = app;
        _data = JsonSerializer.Deserialize<HubData>(File.ReadAllText(Path.Combine(options.DataDir, "hub.json")), J)
                ?? throw new InvalidDataException("hub.json is empty");
        foreach (var g in _data.Games)
            foreach (var ch in g.Channels)
            {
                var b = StubBuild.Load(g, ch.Version, Path.Combine(options.DataDir, "builds", g.Slug, ch.Version));
                _builds.TryAdd(b.Id, b);
                ch.BuildId = b.Id;
            }
        Relay = new StubRelay(_relayKey, options.RelayPort);
        Directory.CreateDirectory(Outbox);
        Directory.CreateDirectory(CrashDir);
    }

    public static async Task<StubServer> StartAsync(StubOptions options)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(options.Urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var server = new StubServer(options, app);
        server.MapAuth();
        server.MapLauncher();
        server.MapLobbies();
        server.MapChallenges();
        server.MapSocial();
        server.MapCommunity();
        await app.StartAsync();
        server.BaseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return server;
    }

    /// <summary>Maps one JSON call: the body is read, the bearer token checked, and the handler runs
    /// under the state lock; a null answer is <c>{ ok: true }</c>.</summary>
    void Map(string method, string pattern, Func<Call, object?> handler, bool auth = true) =>
        App.MapMethods(pattern, [method], async (HttpContext http) =>
        {
            JsonElement body = default;
            if (http.Request.ContentLength > 0 || http.Request.Headers.TransferEncoding.Count > 0)
                try { body = (await JsonDocument.ParseAsync(http.Request.Body)).RootElement.Clone(); }
                catch (JsonException) { return Error(new Fail(400, "bad-json", "The body is no JSON.")); }
            lock (_gate)
            {
                try
                {
                    var me = Authenticate(http);
                    if (auth && me is null) throw new Fail(401, "unauthorized", "Not signed in.");
                    var answer = handler(new Call(http, body, me));
                    return answer as IResult ?? Results.Json(answer ?? new { ok = true }, J);
                }
                catch (Fail f) { return Error(f); }
            }
        });

    static IResult Error(Fail f) => Results.Json(new { error = f.Code, message = f.Message }, J, statusCode: f.Status);

    /// <summary>Writes a mail as a text file into the outbox; the last line holds the code alone.</summary>
    void Mail(string to, string subject, string code)
    {
        var file = Path.Combine(Outbox, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}-{to}.txt");
        File.WriteAllText(file, $"To: {to}\nSubject: {subject}\n\n{code}\n");
    }

    /// <summary>Mail, friend and lobby codes: letters and digits that are not easily mixed up.</summary>
    static string NewCode(int length = 8) => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", length);

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        await Relay.DisposeAsync();
        TicketKey.Dispose();
    }
}

/// <summary>A build made from a folder: its manifest and its chunks as stored (brotli where it saves).</summary>
public sealed class StubBuild
{
    public Guid Id { get; init; }
    public BuildManifest Manifest { get; init; } = new();
    public Dictionary<string, byte[]> Chunks { get; } = new();
    public long DownloadSize => Manifest.AllChunks().DistinctBy(c => c.H).Sum(c => (long)c.C);

    public static StubBuild Load(HubGame game, string version, string dir)
    {
        var build = new StubBuild
        {
            Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(game.Slug + "/" + version))),
            Manifest = new BuildManifest { Game = game.Slug, Version = version, Executable = game.Executable, LaunchArgs = game.LaunchArgs },
        };
        foreach (var path in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var file = new ManifestFile { Path = Path.GetRelativePath(dir, path).Replace('\\', '/') };
            var hash = new FileHashHolder();
            using (var input = File.OpenRead(path))
                foreach (var chunk in Chunker.Split(input, hash))
                {
                    var raw = chunk.Buffer.AsSpan(0, chunk.Length);
                    var packed = Chunker.TryCompress(raw);
                    build.Chunks.TryAdd(chunk.Hash, packed ?? raw.ToArray());
                    file.Chunks.Add(new ManifestChunk { H = chunk.Hash, S = chunk.Length, C = packed?.Length ?? chunk.Length, Cs = packed is null ? 0 : 1 });
                    file.Size += chunk.Length;
                }
            file.Sha256 = hash.Value;
            build.Manifest.Files.Add(file);
        }
        build.Manifest.TotalSize = build.Manifest.Files.Sum(f => f.Size);
        return build;
    }
}
