/*
 * Splits a stream into content-defined chunks, hashes each chunk and the whole file, and
 * compresses or decompresses single chunks with Brotli. Split refills one pooled buffer of MaxSize
 * bytes, lets FindCut choose where the next chunk ends, yields that prefix, and shifts the
 * leftover bytes to the front before reading more. The file hash is written to the holder only
 * after the last chunk has been yielded. If the caller stops early, the finally block still
 * returns the buffer and the holder keeps its empty value.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.IO.Compression;

namespace GalvoLor.Shared;

/// <summary>Content-defined chunking mit Gear-Hash (FastCDC-artig).
/// Ziel ~1 MB Chunks; dieselben Inhalte an anderer Stelle ergeben dieselben Grenzen,
/// sodass delta-fähige Builds ihre Chunks wieder decken.</summary>
public static class Chunker
{
    /// <summary>
    /// MinSize is 256 KiB and MaxSize is 4 MiB. Between them, a cut happens where the low AvgBits
    /// bits of the rolling hash are zero, which is a chance of about 1 in 2^20 per byte.
    /// </summary>
    public const int MinSize = 256 << 10;
    public const int AvgBits = 20;            // → ~1 MiB
    public const int MaxSize = 4 << 20;

    /// <summary>
    /// The table comes from a fixed mixing sequence rather than a random source, so every run and
    /// every machine computes the same cut points.
    /// </summary>
    static readonly ulong[] Gear = BuildGear();
    static ulong[] BuildGear()
    {
        var g = new ulong[256];
        ulong s = 4995132256038704450UL;
        for (int i = 0; i < 256; i++)
        {
            s += 0x9e3779b97f4a7c15UL;
            ulong z = s;
            z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
            z = (z ^ (z >> 27)) * 0x94d049cb133111ebUL;
            g[i] = z ^ (z >> 31);
        }
        return g;
    }

    const ulong Mask = (1UL << AvgBits) - 1;

    /// <summary>Streamt eine Datei in Chunks. Hash steht am Ende in <paramref name="fileHash"/>.
    /// Der Puffer eines Chunks gilt nur bis zum nächsten Schritt der Aufzählung.</summary>
    public static IEnumerable<Chunk> Split(Stream input, FileHashHolder fileHash)
    {
        var buf = ArrayPool<byte>.Shared.Rent(MaxSize);
        using var fileSha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            int filled = 0;
            bool eof = false;

            while (true)
            {
                // Reading continues until the buffer holds MaxSize bytes or the stream ends. Short
                // reads are therefore harmless, and FindCut always sees a full window except at
                // the tail.
                while (!eof && filled < MaxSize)
                {
                    int n = input.Read(buf, filled, MaxSize - filled);
                    if (n == 0) eof = true; else filled += n;
                }
                if (filled == 0) break;

                int cut = FindCut(buf.AsSpan(0, filled), eof);
                var raw = buf.AsSpan(0, cut);
                fileSha.AppendData(raw);
                yield return new Chunk(ChunkHash.Of(raw), buf, cut);
                int rest = filled - cut;
                // The bytes after the cut are moved to the start of the buffer. This is also why a
                // yielded chunk's buffer is only valid until the next step.
                if (rest > 0) Buffer.BlockCopy(buf, cut, buf, 0, rest);
                filled = rest;
            }
            fileHash.Value = Convert.ToHexString(fileSha.GetHashAndReset()).ToLowerInvariant();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buf);
        }
    }

    static int FindCut(ReadOnlySpan<byte> data, bool eof)
    {
        int n = data.Length;
        // A chunk of MinSize bytes or fewer can only occur at the end of the stream, because
        // otherwise the buffer is full. The whole remainder then becomes the last chunk.
        if (n <= MinSize) return n;
        int limit = Math.Min(n, MaxSize);
        ulong h = 0;
        var gear = Gear;
        for (int i = MinSize; i < limit; i++)
        {
            // The hash restarts at zero for each chunk, and scanning starts at MinSize. The shift
            // pushes older bytes out, so after 64 bytes only recent content affects the hash.
            h = (h << 1) + gear[data[i]];
            // Returning i + 1 keeps the matching byte in this chunk. A match at i = 300000 gives a
            // chunk of 300001 bytes.
            if ((h & Mask) == 0) return i + 1;
        }
        return limit;
    }

    /// <summary>Versucht einen Chunk zu brotlien; null wenn es sich nicht lohnt.</summary>
    public static byte[]? TryCompress(ReadOnlySpan<byte> raw)
    {
        var tmp = new byte[BrotliEncoder.GetMaxCompressedLength(raw.Length)];
        if (!BrotliEncoder.TryCompress(raw, tmp, out int n, quality: 3, window: 22))
            return null;
        // Compression counts as not worth it if the result keeps more than 95% of the size. For
        // example, 1,000,000 raw bytes compressed to 960,000 bytes exceeds the 950,000 limit, so
        // the method returns null.
        if (n > raw.Length * 0.95) return null;
        Array.Resize(ref tmp, n);
        return tmp;
    }

    public static byte[] Decompress(ReadOnlySpan<byte> stored, int rawSize)
    {
        var raw = new byte[rawSize];
        // The output must be exactly rawSize bytes long. A shorter result or a corrupt stream
        // throws instead of returning a partial chunk.
        if (!BrotliDecoder.TryDecompress(stored, raw, out int n) || n != rawSize)
            throw new InvalidDataException("Chunk konnte nicht entpackt werden");
        return raw;
    }

    public readonly record struct Chunk(string Hash, byte[] Buffer, int Length);
}

/// <summary>Nur vorwärts lesbare Hüllen brauchen keine zwei Enumerables.</summary>
public sealed class FileHashHolder { public string Value { get; set; } = ""; }
