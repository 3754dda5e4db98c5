// Stand-in for the GalvoLor UDP relay (not the real server). Members and the host of one match
// (token room + match) talk through it: Hello with a relay token gets HelloOk with the channel
// (host 0) or HelloErr; member Data goes to the host on the member's channel, host Data on channel c
// goes to member c; the host hears PeerJoin / PeerGone; Ping is answered with Pong.
using System.Net;
using System.Net.Sockets;
using System.Text;
using GalvoLor.Shared;
using static GalvoLor.Shared.RelayProtocol;

namespace GalvoLor.Stub;

public sealed class StubRelay : IAsyncDisposable
{
    /// <summary>A member silent for this long (agents ping every 2 s) is dropped.</summary>
    const long SilenceMs = 15000;

    sealed class Peer
    {
        public required IPEndPoint Ep;
        public required string Group;
        public int Channel;
        public bool Host;
        public long LastSeen = Environment.TickCount64;
    }

    readonly UdpClient _udp;
    readonly byte[] _key;
    readonly CancellationTokenSource _cts = new();
    readonly Dictionary<IPEndPoint, Peer> _peers = new();
    readonly Dictionary<string, Dictionary<string, int>> _channels = new();
    readonly object _gate = new();
    readonly Task _loop;

    public int Port { get; }

    public StubRelay(byte[] key, int port)
    {
        _key = key;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>The channel of a user in one match: 0 for the host, members numbered from 1 in the
    /// order they first ask.</summary>
    public int ChannelFor(string group, string user, bool host)
    {
        lock (_gate)
        {
            if (host) return 0;
            if (!_channels.TryGetValue(group, out var map)) _channels[group] = map = new();
            if (!map.TryGetValue(user, out var ch)) map[user] = ch = map.Count + 1;
            return ch;
        }
    }

    async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(_cts.Token); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            if (!TryParse(r.Buffer, out var kind, out var ch)) continue;
            var sends = new List<(byte[] Frame, IPEndPoint To)>();
            lock (_gate) Handle(kind, ch, r.Buffer.AsSpan(HeaderSize), r.RemoteEndPoint, sends);
            foreach (var (frame, to) in sends)
                try { await _udp.SendAsync(frame, to, _cts.Token); } catch (SocketException) { }
        }
    }

    void Handle(Kind kind, int ch, ReadOnlySpan<byte> payload, IPEndPoint from, List<(byte[], IPEndPoint)> sends)
    {
        Sweep(sends);
        if (kind == Kind.Hello)
        {
            if (!RelayToken.TryVerify(Encoding.ASCII.GetString(payload), _key, out var p))
            {
                sends.Add((Build(Kind.HelloErr, 0, []), from));
                return;
            }
            var group = p.Room + "/" + p.Match;
            var peer = new Peer { Ep = from, Group = group, Host = p.Role == "host" };
            peer.Channel = ChannelFor(group, p.User, peer.Host);
            foreach (var stale in _peers.Values.Where(x => x.Group == group && x.Channel == peer.Channel && !x.Ep.Equals(from)).ToList())
                _peers.Remove(stale.Ep);
            var known = _peers.ContainsKey(from);
            _peers[from] = peer;
            sends.Add((Build(Kind.HelloOk, peer.Channel, []), from));
            if (peer.Host)
                foreach (var m in _peers.Values.Where(x => x.Group == group && !x.Host))
                    sends.Add((Build(Kind.PeerJoin, m.Channel, []), from));
            else if (!known && HostOf(group) is { } h)
                sends.Add((Build(Kind.PeerJoin, peer.Channel, []), h.Ep));
            return;
        }
        if (!_peers.TryGetValue(from, out var self)) return;
        self.LastSeen = Environment.TickCount64;
        if (kind == Kind.Ping)
            sends.Add((Build(Kind.Pong, ch, payload), from));
        else if (kind == Kind.Data && self.Host)
        {
            if (_peers.Values.FirstOrDefault(x => x.Group == self.Group && !x.Host && x.Channel == ch) is { } member)
                sends.Add((Build(Kind.Data, ch, payload), member.Ep));
        }
        else if (kind == Kind.Data && HostOf(self.Group) is { } host)
            sends.Add((Build(Kind.Data, self.Channel, payload), host.Ep));
    }

    Peer? HostOf(string group) => _peers.Values.FirstOrDefault(x => x.Group == group && x.Host);

    void Sweep(List<(byte[], IPEndPoint)> sends)
    {
        var now = Environment.TickCount64;
        foreach (var gone in _peers.Values.Where(x => !x.Host && now - x.LastSeen > SilenceMs).ToList())
        {
            _peers.Remove(gone.Ep);
            if (HostOf(gone.Group) is { } h) sends.Add((Build(Kind.PeerGone, gone.Channel, []), h.Ep));
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _udp.Dispose();
        await _loop;
    }
}
