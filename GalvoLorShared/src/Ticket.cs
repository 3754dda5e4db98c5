/*
 * Signs and verifies device-bound build tickets with ECDSA P1363 signatures over SHA-256. A ticket
 * is "EH1." plus the base64url JSON payload, then a dot and the base64url signature. TryVerify
 * reports failure through short error codes: format, payload, unknown-key, signature and expired.
 * DeviceIds derives the hashed device string that goes into the Device field.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoLor.Shared;

/// <summary>Build-Ticket payload (JWS-like: "typ":"build-ticket").</summary>
public sealed class TicketPayload
{
    public string Typ { get; set; } = "build-ticket";
    [JsonPropertyName("kid")]
    public string Kid { get; set; } = "";

    /// <summary>Geräte-ID als SHA-256-Hex (nie rohe HWID im Ticket).</summary>
    public string Device { get; set; } = "";
    public string User { get; set; } = "";
    public string Build { get; set; } = "";
    public string Room { get; set; } = "";
    public long Iat { get; set; }
    public long Exp { get; set; }
}

public static class TicketCodec
{
    static readonly JsonSerializerOptions Opts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>Signiert und serialisiert.</summary>
    public static string Sign(TicketPayload p, ECDsa key)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(p, Opts);
        var seg = Prefix + B64Url.Encode(body);
        // The signature covers the ASCII text of the prefixed segment, not the raw JSON. The
        // fixed-length r||s format keeps signatures the same size for a given curve.
        var sig = key.SignData(Encoding.ASCII.GetBytes(seg), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return seg + "." + B64Url.Encode(sig);
    }

    public const string Prefix = "EH1.";

    public static bool TryVerify(string token, Func<string, ECDsa?> keyByKid, out TicketPayload payload, out string error)
    {
        payload = null!;
        error = "";
        if (string.IsNullOrEmpty(token) || !token.StartsWith(Prefix, StringComparison.Ordinal))
        { error = "format"; return false; }

        var dot = token.LastIndexOf('.');
        if (dot <= Prefix.Length) { error = "format"; return false; }
        var seg = token[..dot];
        try
        {
            var body = B64Url.Decode(seg[Prefix.Length..]);
            var sig = B64Url.Decode(token[(dot + 1)..]);
            // The payload has to be parsed before verification, because its kid selects the key.
            // Its contents are returned only after the signature matches.
            var p = System.Text.Json.JsonSerializer.Deserialize<TicketPayload>(body, Opts);
            if (p is null) { error = "payload"; return false; }
            var key = keyByKid(p.Kid);
            if (key is null) { error = "unknown-key"; return false; }
            if (!key.VerifyData(Encoding.ASCII.GetBytes(seg), sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            { error = "signature"; return false; }
            // Only Exp is checked here; Typ, Iat, Device and the other fields are left to the
            // caller. Exceptions from decoding, parsing or verifying all map to "format".
            if (p.Exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            { error = "expired"; return false; }
            payload = p;
            return true;
        }
        catch (Exception)
        {
            error = "format";
            return false;
        }
    }
}

public static class DeviceIds
{
    /// <summary>
    /// The GUID is trimmed and lowercased before hashing, so the same GUID in any letter case gives
    /// the same 64-character lowercase hex id. The fixed prefix separates these hashes from other
    /// SHA-256 uses of the same GUID.
    /// </summary>
    public static string FromMachineGuid(string machineGuid)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("GalvoLor-device:" + machineGuid.Trim().ToLowerInvariant()))).ToLowerInvariant();
}
