/*
 * Forwards UDP datagrams between a local game and a relay server, wrapping each payload in a
 * RelayProtocol frame that carries a kind and a channel. StartAsync resolves the relay, binds the
 * sockets and starts RelayLoop, then sends Hello until HelloOk or HelloErr arrives, and only then
 * starts the local client loop and the ping loop. In host mode each channel gets its own loopback
 * socket connected to the game port, and HostChannelLoop sends the game's replies back tagged with
 * that channel. In client mode one loopback socket takes the game's packets, and relay data goes
 * to whichever local endpoint sent last. All loops share one cancellation token that disposal
 * cancels.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;
using GalvoLor.Shared;

namespace GalvoLor.Launcher.Core;

/// <summary>
/// Lokaler UDP-Proxy zwischen Spiel und Relay-Server.
/// Host: ein UDP-Socket je Mitspieler-Kanal gegen den echten GamePort; Antworten gehen an den
/// jeweiligen Kanal zurück.
/// Mitspieler: alles was lokal am Relay-Port ankommt wird verschickt; die Antworten kommen auf den
/// letzten lokalen Sender zurück.
/// </summary>
public sealed class RelayAgent : IAsyncDisposable
{
    /// <summary>
    /// Connected to the relay endpoint, so sends need no address; every frame to or from the relay
    /// passes through this socket.
    /// </summary>
    private readonly UdpClient _relay;
    private readonly bool _isHost;
    private readonly int _gamePort;
    private readonly string _token;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Client mode only: the loopback socket the game sends to; it stays null for the host.
    /// </summary>
    private UdpClient? _local;
    /// <summary>
    /// Taken from the source of the latest local packet; until the game has sent something, relay
    /// data for a client is dropped.
    /// </summary>
    private IPEndPoint? _gameClientEp;
    /// <summary>
    /// Replaced on each Hello attempt; RelayLoop completes it with true on HelloOk and false on
    /// HelloErr.
    /// </summary>
    private TaskCompletionSource<bool>? _helloTcs;
    /// <summary>
    /// Client mode only: the bound loopback port the game must target; it stays 0 for the host.
    /// </summary>
    public int LocalPort { get; private set; }
    /// <summary>
    /// Assigned by the relay in HelloOk; pings carry this value, while client data frames always
    /// use channel 0.
    /// </summary>
    public int Channel { get; private set; }
    /// <summary>
    /// Several loops add to these, hence Interlocked; both count whole frames including the header.
    /// </summary>
    public long BytesUp, BytesDown;
    public double RttMs { get; private set; }
    /// <summary>
    /// Starts at construction time, so the ping watchdog does not fire before the first pong.
    /// </summary>
    private long _lastPong = Environment.TickCount64;
    /// <summary>
    /// Host mode only: one entry per peer, keyed by relay channel id, added by PeerJoin or by the
    /// first data frame and removed by PeerGone.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, HostChannel> _channels = new();
    public event Action<string>? Log;
    /// <summary>
    /// Always 0 for a client, since only host mode fills the channel map.
    /// </summary>
    public int Peers => _channels.Count;

    private RelayAgent(UdpClient relay, bool isHost, int gamePort, string token) { _relay = relay; _isHost = isHost; _gamePort = gamePort; _token = token; }

    private static UdpClient NewUdp(IPEndPoint? bind = null)
    {
        // Without a bind address the socket takes any IPv4 address on an ephemeral port; both
        // buffers are then set to 1 MiB (1 << 20 bytes).
        var u = new UdpClient(bind ?? new IPEndPoint(IPAddress.Any, 0));
        u.Client.ReceiveBufferSize = 1 << 20;
        u.Client.SendBufferSize = 1 << 20;
        if (OperatingSystem.IsWindows()) u.Client.IOControl(unchecked((int)0x9800000C), [0], null);  // SIO_UDP_CONNRESET aus
        return u;
    }

    /// <summary>
    /// The host passes local port 0, because it binds no local game socket.
    /// </summary>
    public static Task<RelayAgent> StartHostAsync(string relayHost, int relayPort, string token, int gamePort, CancellationToken ct = default)
        => StartAsync(relayHost, relayPort, token, true, gamePort, 0, ct);
    /// <summary>
    /// The client passes game port 0 and searches for a free local port upward from the preferred
    /// one.
    /// </summary>
    public static Task<RelayAgent> StartClientAsync(string relayHost, int relayPort, string token, int preferredLocalPort = 17777, CancellationToken ct = default)
        => StartAsync(relayHost, relayPort, token, false, 0, preferredLocalPort, ct);

    private static async Task<RelayAgent> StartAsync(string relayHost, int relayPort, string token, bool host, int gamePort, int localPort, CancellationToken ct)
    {
        // IPv4 addresses sort first, so an IPv6 address is used only when the name resolves to no
        // IPv4 address.
        var addr = (await Dns.GetHostAddressesAsync(relayHost, ct)).OrderBy(d => d.AddressFamily != AddressFamily.InterNetwork ? 1 : 0).First();
        // The bind address family follows the chosen relay address, because a socket bound to IPv4
        // cannot connect to an IPv6 endpoint.
        var relay = NewUdp(new IPEndPoint(addr.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
        relay.Connect(new IPEndPoint(addr, relayPort));
        var agent = new RelayAgent(relay, host, gamePort, token);
        if (!host)
        {
            // Tries 50 consecutive ports; with the default 17777 that is 17777 through 17826, and
            // a port already in use moves on to the next.
            for (int p = localPort; p < localPort + 50; p++)
                try { agent._local = NewUdp(new IPEndPoint(IPAddress.Loopback, p)); agent.LocalPort = p; break; } catch (SocketException) { }
            if (agent._local == null) throw new IOException("Kein freier lokaler UDP-Port für das Relay.");
        }
        // The receive loop must run before Hello, because HelloOk and HelloErr are delivered only
        // through RelayLoop.
        _ = Task.Run(agent.RelayLoop);
        // A refused, unanswered or cancelled Hello closes the agent, so its sockets and loop end.
        try { await agent.HelloAsync(ct); } catch { await agent.DisposeAsync(); throw; }
        // Game packets are forwarded only after the relay has accepted the token.
        if (!host) _ = Task.Run(agent.LocalClientLoop);
        _ = Task.Run(agent.PingLoop);
        return agent;
    }

    private async Task HelloAsync(CancellationToken ct)
    {
        // Up to 4 attempts of 2.5 seconds each, so about 10 seconds pass before the timeout; a
        // HelloErr throws at once with no further attempt.
        for (int attempt = 1; attempt <= 4; attempt++)
        {
            // Keeps this method's continuation off RelayLoop's thread when RelayLoop calls
            // TrySetResult.
            _helloTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
            await _relay.SendAsync(RelayProtocol.Build(RelayProtocol.Kind.Hello, 0, System.Text.Encoding.ASCII.GetBytes(_token)), ct);
            var done = await Task.WhenAny(_helloTcs.Task, Task.Delay(2500, ct));
            if (done == _helloTcs.Task)
            {
                if (!_helloTcs.Task.Result) throw new UnauthorizedAccessException("Relay hat die Anmeldung abgelehnt (Token ungültig/abgelaufen).");
                Log?.Invoke($"Relay verbunden (Kanal {Channel})");
                // Resets the watchdog so that PingLoop does not log in again right after a
                // successful Hello.
                _lastPong = Environment.TickCount64;
                return;
            }
        }
        throw new TimeoutException("Relay nicht erreichbar (UDP blockiert?).");
    }

    // ---------------- Datenpfad: Relay → lokales Spiel ----------------
    private async Task RelayLoop()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _relay.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; } catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            if (!RelayProtocol.TryParse(r.Buffer, out var kind, out var ch)) continue;
            Memory<byte> data = default;
            switch (kind)
            {
                case RelayProtocol.Kind.HelloOk: Channel = ch; _helloTcs?.TrySetResult(true); continue;
                case RelayProtocol.Kind.HelloErr: _helloTcs?.TrySetResult(false); continue;
                case RelayProtocol.Kind.Pong:
                    _lastPong = Environment.TickCount64;
                    // The payload after the header is read as the Stopwatch timestamp that
                    // PingLoop sent; for example, a difference of 450,000 ticks at a frequency of
                    // 10,000,000 gives 45 ms.
                    if (r.Buffer.Length >= 12) RttMs = (Stopwatch.GetTimestamp() - BitConverter.ToInt64(r.Buffer, RelayProtocol.HeaderSize)) * 1000.0 / Stopwatch.Frequency;
                    continue;
                case RelayProtocol.Kind.PeerJoin:
                    if (_isHost) { GetChannel(ch); Log?.Invoke($"Mitspieler auf Kanal {ch} verbunden"); }
                    continue;
                case RelayProtocol.Kind.PeerGone:
                    // Disposing the removed socket makes its HostChannelLoop end with
                    // ObjectDisposedException.
                    if (_isHost && _channels.TryRemove(ch, out var hc)) { hc.Sock.Dispose(); Log?.Invoke($"Mitspieler auf Kanal {ch} getrennt"); }
                    continue;
                // The header is sliced off, so the game receives only the payload.
                case RelayProtocol.Kind.Data: Interlocked.Add(ref BytesDown, r.Buffer.Length); data = r.Buffer.AsMemory(RelayProtocol.HeaderSize); break;
                default: continue;
            }
            try
            {
                // A data frame for a channel not seen before also creates that channel through
                // GetChannel.
                if (_isHost)
                    await GetChannel(ch).Sock.SendAsync(data, ct);   // Host-Kanal nur für diesen Mitspieler
                else if (_gameClientEp != null)
                    await _local!.SendAsync(data, _gameClientEp, ct);
            }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// Each socket binds an ephemeral loopback port and connects to the game port, so the game sees
    /// every peer as a distinct sender and its replies land on that peer's socket.
    /// </summary>
    private HostChannel GetChannel(int ch) => _channels.GetOrAdd(ch, id =>
    {
        var s = NewUdp(new IPEndPoint(IPAddress.Loopback, 0));
        s.Connect(new IPEndPoint(IPAddress.Loopback, _gamePort));
        var c = new HostChannel(id, s);
        _ = Task.Run(() => HostChannelLoop(c));
        return c;
    });

    private async Task HostChannelLoop(HostChannel c)
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await c.Sock.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; } catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            // Whatever the game sends on this socket goes to the relay tagged with this channel's
            // id.
            var frame = RelayProtocol.Build(RelayProtocol.Kind.Data, c.Id, r.Buffer);
            Interlocked.Add(ref BytesUp, frame.Length);
            try { await _relay.SendAsync(frame, ct); } catch (SocketException) { }
        }
    }

    // ---------------- lokales Spiel → Relay (Mitspieler) ----------------
    private async Task LocalClientLoop()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _local!.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; } catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            // Replies from the relay go to the newest sender, so a game that rebinds keeps
            // receiving.
            _gameClientEp = r.RemoteEndPoint;
            var frame = RelayProtocol.Build(RelayProtocol.Kind.Data, 0, r.Buffer);
            Interlocked.Add(ref BytesUp, frame.Length);
            try { await _relay.SendAsync(frame, ct); } catch (SocketException) { }
        }
    }

    private async Task PingLoop()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(2000, ct);
                // Runs every 2 seconds; after more than 12 seconds without a pong (about six
                // missed pings) Hello runs again, its failures are only logged, and only
                // cancellation ends the loop.
                await _relay.SendAsync(RelayProtocol.Build(RelayProtocol.Kind.Ping, Channel, BitConverter.GetBytes(Stopwatch.GetTimestamp())), ct);
                if (Environment.TickCount64 - _lastPong > 12000)
                {
                    Log?.Invoke("Relay antwortet nicht – melde neu an …");
                    try { await HelloAsync(ct); }
                    catch (Exception e) when (e is not OperationCanceledException) { Log?.Invoke(e.Message); }
                }
            }
            catch (OperationCanceledException) { break; } catch (SocketException) { }
        }
    }

    /// <summary>
    /// Pairs a relay channel id with its socket facing the game.
    /// </summary>
    private sealed class HostChannel(int id, UdpClient sock) { public int Id { get; } = id; public UdpClient Sock { get; } = sock; }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets every loop stop on the token; disposing the sockets afterwards
        // also ends any receives still pending.
        _cts.Cancel();
        await Task.Delay(50);
        _relay.Dispose();
        _local?.Dispose();
        foreach (var c in _channels.Values) c.Sock.Dispose();
        _channels.Clear();
    }
}
