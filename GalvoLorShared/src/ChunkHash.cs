/*
 * Names chunks by the lowercase hex SHA-256 of their bytes, checks that a string has exactly that
 * 64-character form, and files each hash under a folder named by its first two characters.
 */
using System.Security.Cryptography;

namespace GalvoLor.Shared;

public static class ChunkHash
{
    public static bool IsValid(string h) => h.Length == 64 && h.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    public static string Of(ReadOnlySpan<byte> data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Relativer Ablagepfad für einen Chunk-Hash.</summary>
    public static string StoragePath(string h) => Path.Combine(h[..2], h);
}
