/*
 * Builds and parses the 4-byte header of UDP relay packets: the magic byte, the packet kind, and a
 * big-endian 16-bit channel. The payload follows at HeaderSize.
 */
namespace GalvoLor.Shared;

/// <summary>Relay-Draht-Format (UDP).
/// Mehrbyte-Zahlen Big-Endian.
///
/// 0xE7 typ:u8 kanal:u16 [payload]</summary>
public static class RelayProtocol
{
    public enum Kind : byte
    {
        Hello = 1,
        HelloOk = 2,
        HelloErr = 3,
        Data = 4,
        Ping = 5,
        Pong = 6,
        PeerGone = 7,
        PeerJoin = 8,
    }

    public const byte Magic = 0xE7;
    public const int HeaderSize = 4;
    public const int MaxPayload = 1400;

    public static byte[] Build(Kind kind, int channel, ReadOnlySpan<byte> payload)
    {
        var b = new byte[HeaderSize + payload.Length];
        b[0] = Magic;
        b[1] = (byte)kind;
        // The channel is cast to 16 bits, so only values from 0 to 65535 survive unchanged.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(2), (ushort)channel);
        payload.CopyTo(b.AsSpan(HeaderSize));
        return b;
    }

    public static bool TryParse(ReadOnlySpan<byte> d, out Kind kind, out int channel)
    {
        kind = 0; channel = 0;
        if (d.Length < HeaderSize || d[0] != Magic) return false;
        kind = (Kind)d[1];
        channel = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(d[2..]);
        // Kind and channel are set even when false is returned for a kind outside 1 to 8. Callers
        // must check the result before using them.
        return kind >= Kind.Hello && kind <= Kind.PeerJoin;
    }
}
