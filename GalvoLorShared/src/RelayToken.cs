/*
 * Issues and checks relay tokens signed with HMAC-SHA256 over a shared key. The signed text is
 * "R1." plus the base64url JSON payload, and the MAC is appended after the last dot.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalvoLor.Shared;

/// <summary>Payload: user, build, room, match, role, exp.
/// <c>R1.base64url(payload).base64url(hmac32)</c>. HMAC-SHA256 mit dem geteilten Schlüssel.</summary>
public sealed class RelayTokenPayload
{
    public string User { get; set; } = "";
    public string Build { get; set; } = "";
    public string Room { get; set; } = "";
    public string Match { get; set; } = "";
    public string Role { get; set; } = "";
    public long Exp { get; set; }

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.KebabCaseLower,
    };
}

public static class RelayToken
{
    public static string Create(RelayTokenPayload p, byte[] key)
    {
        var body = "R1." + B64Url.Encode(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(p));
        return body + "." + B64Url.Encode(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(body)));
    }

    public static bool TryVerify(string token, byte[] key, out RelayTokenPayload p)
    {
        p = null!;
        try
        {
            var dot = token.LastIndexOf('.');
            // The last dot separates the MAC. Requiring the dot at index 4 or later rejects tokens
            // whose only dot is the one in "R1.", and ensures the payload segment is at least one
            // character long.
            if (!token.StartsWith("R1.") || dot < 4) return false;
            var body = token[..dot];
            // The MAC is checked in constant time before any JSON is parsed. A MAC of the wrong
            // length simply compares unequal.
            if (!CryptographicOperations.FixedTimeEquals(
                    B64Url.Decode(token[(dot + 1)..]),
                    HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(body)))) return false;
            p = System.Text.Json.JsonSerializer.Deserialize<RelayTokenPayload>(B64Url.Decode(body[3..]))!;
            // Exp is in Unix seconds and counts as valid through that exact second. Any decoding
            // or parsing exception ends in false.
            return p is not null && p.Exp >= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch { return false; }
    }
}
