/*
 * Runs a small loopback HTTP server for the local game client and turns its relay requests into
 * RelayAgent tunnels. Start binds a free port, after which EnvValue holds the address and secret
 * the client needs. Each accepted connection is served once by HandleAsync: the request is parsed
 * by hand, checked against the secret, and dispatched, with errors mapped to 403, 404, 409 or 500
 * JSON replies. Agents are stored per lobby in a concurrent map that OpenRelayAsync,
 * CloseRelaysAsync and DisposeAsync all change.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvoLor.Shared;

namespace GalvoLor.Launcher.Core;

/// <summary>
/// Local IPC endpoint for the game client, reachable via <see cref="EnvValue"/>:
///   http://127.0.0.1:&lt;port&gt;/|&lt;secret&gt;
/// The client speaks plain HTTP and sends the secret in the X-GalvoLor-Secret header.
/// Supported calls:
///   POST /relay            { lobbyId }
///        → { travel, isHost, role, localPort }   — opens the RelayAgent for the lobby
///   GET  /status           → { connected, lobbies }
/// </summary>
public sealed class LauncherIpc : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the operating system choose a free port, and the loopback address keeps the
    /// listener on this machine only.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Keyed by lobby id; OpenRelayAsync removes every other lobby's agent before adding one, so
    /// normally only one lobby has an agent.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RelayAgent> _agents = new();
    private readonly Func<LauncherClient> _client;

    /// <summary>
    /// 18 random bytes encode to 24 base64url characters, with no padding needed since 18 is a
    /// multiple of 3.
    /// </summary>
    public string Secret { get; } = B64Url.Encode(RandomNumberGenerator.GetBytes(18));
    public int Port { get; private set; }
    /// <summary>
    /// Port is 0 until Start has run, so this value is only usable after Start.
    /// </summary>
    public string EnvValue => $"http://127.0.0.1:{Port}/|{Secret}";

    public event Action<string>? Log;

    public LauncherIpc(Func<LauncherClient> client) => _client = client;

    public void Start()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The accept loop runs detached; errors inside it end the loop without reaching the
        // caller.
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient c;
            // Any failure, including cancellation from DisposeAsync or the listener being stopped,
            // ends the loop.
            try { c = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { break; }
            // Each connection is handled on its own task so a slow client does not block later
            // accepts.
            _ = Task.Run(() => HandleAsync(c));
        }
    }

    private async Task HandleAsync(TcpClient c)
    {
        // The connection is closed when the handler returns, so each connection carries exactly
        // one request and reply.
        using var _ = c;
        try
        {
            c.ReceiveTimeout = 5000;
            var s = c.GetStream();
            var (method, path, headers, body) = await ReadRequestAsync(s);
            // Header names are lowercased by ReadRequestAsync, hence the lowercase key;
            // FixedTimeEquals compares in time that does not depend on where the bytes differ, and
            // returns false for different lengths.
            if (!headers.TryGetValue("x-galvolor-secret", out var sec) ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(sec), Encoding.UTF8.GetBytes(Secret)))
            {
                await RespondAsync(s, 403, new { error = "forbidden" });
                return;
            }

            if (method == "POST" && path == "/relay")
            {
                // A body that is not JSON, lacks lobbyId, or holds no GUID there throws and is
                // answered with 500.
                var id = JsonDocument.Parse(body).RootElement.GetProperty("lobbyId").GetGuid();
                await RespondAsync(s, 200, await OpenRelayAsync(id));
            }
            else if (method == "GET" && path == "/status")
            {
                await RespondAsync(s, 200, new { connected = true, lobbies = _agents.Count });
            }
            else await RespondAsync(s, 404, new { error = "not-found" });
        }
        catch (HubApiException api)
        {
            // Hub errors become 409 with the hub's error code; the inner try covers a stream that
            // can no longer be written.
            try { await RespondAsync(c.GetStream(), 409, new { error = api.Code, message = api.Message }); }
            catch { }
        }
        catch (Exception ex)
        {
            // Any other failure, including a malformed request, is answered with 500 and the
            // exception message.
            try { await RespondAsync(c.GetStream(), 500, new { error = "failed", message = ex.Message }); }
            catch { }
        }
    }

    /// <summary>Opens (or reuses) the relay tunnel for a lobby and returns the travel information
    /// the client needs. Any other relay is closed first.</summary>
    public async Task<object> OpenRelayAsync(Guid lobbyId)
    {
        // The factory is called on each request, so the current LauncherClient and its token are
        // used.
        var client = _client();
        var con = await OnlineApi.ConnectLobbyAsync(client, lobbyId);
        // A guest may only connect once the lobby state is "InGame"; a host may connect in any
        // state.
        if (!con.IsHost && con.State != "InGame")
            throw new HubApiException(409, "host-not-ready", "Der Host ist noch nicht bereit.", default);

        // Other lobbies' agents are removed and disposed before this lobby's agent is looked up or
        // created.
        foreach (var (other, a) in _agents)
            if (other != lobbyId && _agents.TryRemove(other, out var stale))
                await stale.DisposeAsync();

        if (!_agents.TryGetValue(lobbyId, out var agent))
        {
            agent = con.IsHost
                ? await RelayAgent.StartHostAsync(con.Relay.Host, con.Relay.Port, con.Relay.Token, con.GamePort)
                : await RelayAgent.StartClientAsync(con.Relay.Host, con.Relay.Port, con.Relay.Token, 17777);
            // Agent log lines are forwarded through this instance's Log event.
            agent.Log += m => Log?.Invoke(m);
            // Two requests for the same lobby may both start an agent; the one stored first is kept
            // and the other closed.
            var kept = _agents.GetOrAdd(lobbyId, agent);
            if (kept != agent) { await agent.DisposeAsync(); agent = kept; }
            // Logs only when this call reached the creation branch, even if another request's
            // agent was kept.
            Log?.Invoke($"Relay für Lobby {lobbyId:N} geöffnet ({(con.IsHost ? "Host" : "Mitspieler")}).");
        }
        return new
        {
            travel = con.IsHost ? con.Travel : $"127.0.0.1:{agent.LocalPort}{con.Travel}",
            isHost = con.IsHost, role = con.Role, localPort = agent.LocalPort
        };
    }

    public async Task CloseRelaysAsync()
    {
        // Keys are copied first so that entries can be removed while looping.
        foreach (var id in _agents.Keys.ToList())
            if (_agents.TryRemove(id, out var a)) await a.DisposeAsync();
    }

    private static async Task<(string Method, string Path, Dictionary<string, string> Headers, string Body)>
        ReadRequestAsync(NetworkStream s)
    {
        var buf = new byte[16 * 1024];
        int len = 0, headerEnd = -1;
        // Reads until the blank line that ends the headers; the connection closing first, or the
        // 16 KiB buffer filling, throws.
        while (headerEnd < 0)
        {
            var n = await s.ReadAsync(buf.AsMemory(len, buf.Length - len));
            if (n == 0) throw new IOException("closed");
            len += n;
            headerEnd = IndexOf(buf, len, "\r\n\r\n"u8);
            if (len >= buf.Length) throw new IOException("too large");
        }
        var lines = Encoding.ASCII.GetString(buf, 0, headerEnd).Split("\r\n");
        var first = lines[0].Split(' ');
        // Header lines without a colon are dropped; ToDictionary throws on a repeated header name,
        // which leads to a 500 reply.
        var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
        // The body length is capped at 8192 bytes; a Content-Length that int.Parse rejects throws.
        int bodyLen = headers.TryGetValue("content-length", out var cl) ? Math.Min(int.Parse(cl), 8192) : 0;
        // Bytes already read past the four-byte header terminator count toward the body.
        int have = len - (headerEnd + 4);
        while (have < bodyLen)
        {
            var n = await s.ReadAsync(buf.AsMemory(len, buf.Length - len));
            // If the peer closes early, the body is cut to what has arrived.
            if (n == 0) break;
            len += n; have += n;
        }
        // A request line without a path gives "/"; any query string stays part of the path, so
        // "/status?x" is answered with 404.
        return (first[0], first.Length > 1 ? first[1] : "/", headers,
            Encoding.UTF8.GetString(buf, headerEnd + 4, Math.Max(0, Math.Min(have, bodyLen))));
    }

    private static int IndexOf(byte[] b, int len, ReadOnlySpan<byte> pat) => b.AsSpan(0, len).IndexOf(pat);

    private static async Task RespondAsync(NetworkStream s, int status, object body)
    {
        // Web defaults camelCase member names; the anonymous bodies used here are already
        // lowercase.
        var json = JsonSerializer.SerializeToUtf8Bytes(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {json.Length}\r\nConnection: close\r\n\r\n");
        await s.WriteAsync(head);
        await s.WriteAsync(json);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling and stopping the listener end the accept loop before the agents are closed.
        _cts.Cancel();
        _listener.Stop();
        await CloseRelaysAsync();
    }
}
