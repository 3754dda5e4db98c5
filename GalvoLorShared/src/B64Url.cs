using System.Buffers.Text;

namespace GalvoLor.Shared;

/// <summary>Base64url ohne Padding (RFC 4648 §5), für Tokens und Tickets.</summary>
public static class B64Url
{
    public static string Encode(ReadOnlySpan<byte> data) => Base64Url.EncodeToString(data);

    public static byte[] Decode(string text) => Base64Url.DecodeFromChars(text);
}
