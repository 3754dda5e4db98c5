/*
 * Tests the shared building blocks without a server: content-defined chunking and chunk
 * compression, the chunk hash form, manifest JSON, relay frames, relay tokens, signed tickets and
 * device ids. Random inputs come from seeded Random instances, so every run sees the same bytes.
 */
using System.Security.Cryptography;
using System.Text;
using GalvoLor.Shared;

namespace GalvoLor.Tests;

public class ChunkerTests
{
    static byte[] Random(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    /// <summary>
    /// Reads holder.Value only after ToList has run the split to the end of the stream.
    /// </summary>
    static List<(string Hash, int Length)> Split(byte[] data, out string fileHash)
    {
        var holder = new FileHashHolder();
        var list = Chunker.Split(new MemoryStream(data), holder).Select(c => (c.Hash, c.Length)).ToList();
        fileHash = holder.Value;
        return list;
    }

    [Fact]
    public void Boundaries_stay_within_min_and_max_and_cover_the_file()
    {
        var data = Random(12 << 20, 1);
        var chunks = Split(data, out var fileHash);
        Assert.True(chunks.Count > 2);
        // Every chunk except the last must be longer than MinSize and at most MaxSize, while the
        // last may be shorter. Lengths sum to the input and each hash matches its byte range in
        // order, so the chunks tile the file.
        Assert.All(chunks[..^1], c => Assert.InRange(c.Length, Chunker.MinSize + 1, Chunker.MaxSize));
        Assert.Equal(data.Length, chunks.Sum(c => c.Length));
        Assert.Equal(ChunkHash.Of(data), fileHash);
        int off = 0;
        foreach (var c in chunks) { Assert.Equal(ChunkHash.Of(data.AsSpan(off, c.Length)), c.Hash); off += c.Length; }
    }

    [Fact]
    public void Content_shifted_by_a_prefix_finds_the_same_later_chunks()
    {
        var data = Random(8 << 20, 2);
        var shifted = Random(1000, 3).Concat(data).ToArray();
        var a = Split(data, out _).Select(c => c.Hash).ToHashSet();
        var b = Split(shifted, out _).Select(c => c.Hash).ToList();
        // Prepending 1000 bytes changes the first chunk, but boundaries follow content and so line
        // up again. Among the shifted chunks after the first, at most one may be new.
        Assert.True(b.Skip(1).Count(a.Contains) >= b.Count - 2);
    }

    [Fact]
    public void Small_and_empty_inputs()
    {
        var small = Split(Random(1000, 4), out _);
        Assert.Single(small);
        // Empty input yields no chunks but still sets the file hash, to the hash of no bytes.
        Assert.Empty(Split([], out var emptyHash));
        Assert.Equal(ChunkHash.Of([]), emptyHash);
    }

    [Fact]
    public void Compression_only_when_it_saves_and_round_trips()
    {
        // Random bytes do not shrink, so TryCompress returns null. Repeated text must shrink below
        // 95% and decompress only with its exact length. One byte more, or bytes that are not
        // compressed data, throw InvalidDataException.
        Assert.Null(Chunker.TryCompress(Random(100_000, 5)));
        var text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("galvolor chunk ", 5000)));
        var packed = Chunker.TryCompress(text)!;
        Assert.True(packed.Length < text.Length * 0.95);
        Assert.Equal(text, Chunker.Decompress(packed, text.Length));
        Assert.Throws<InvalidDataException>(() => Chunker.Decompress(packed, text.Length + 1));
        Assert.Throws<InvalidDataException>(() => Chunker.Decompress(Random(50, 6), 100));
    }

    [Fact]
    public void ChunkHash_accepts_only_its_own_output_form()
    {
        // The uppercased form, a shortened hash and a path-like prefix are all refused.
        // StoragePath files a hash under a folder named by its first two characters.
        var h = ChunkHash.Of("x"u8);
        Assert.True(ChunkHash.IsValid(h));
        Assert.False(ChunkHash.IsValid(h.ToUpperInvariant()));
        Assert.False(ChunkHash.IsValid(h[..63]));
        Assert.False(ChunkHash.IsValid("../" + h[3..]));
        Assert.Equal(Path.Combine(h[..2], h), ChunkHash.StoragePath(h));
    }
}

public class ManifestTests
{
    [Fact]
    public void Json_round_trips_and_leaves_defaults_out()
    {
        var m = new BuildManifest
        {
            Game = "couch", Version = "1.2", Executable = "Bin/game.sh", TotalSize = 5,
            Files = [new ManifestFile { Path = "Bin/game.sh", Size = 5, Sha256 = ChunkHash.Of("hello"u8),
                Chunks = [new ManifestChunk { H = ChunkHash.Of("hello"u8), S = 5, C = 5 }] }]
        };
        // Cs is left at 0, so no "cs" key appears in the JSON and reading back gives 0. The
        // literal null is refused with InvalidDataException.
        var json = m.ToJson();
        Assert.DoesNotContain("\"cs\"", json);
        var back = BuildManifest.FromJson(json);
        Assert.Equal("Bin/game.sh", back.Files.Single().Path);
        Assert.Equal(5, back.AllChunks().Single().C);
        Assert.Equal(0, back.AllChunks().Single().Cs);
        Assert.Equal(5, back.TotalSize);
        Assert.Throws<InvalidDataException>(() => BuildManifest.FromJson("null"));
    }
}

public class RelayWireTests
{
    [Fact]
    public void Frames_parse_back_and_bad_frames_are_refused()
    {
        // Channel 513 is above 255, so the frame carries a channel that needs more than one byte,
        // and the build must produce exactly the asserted bytes.
        var f = RelayProtocol.Build(RelayProtocol.Kind.Data, 513, [1, 2, 3]);
        Assert.Equal(new byte[] { 0xE7, 4, 2, 1, 1, 2, 3 }, f);
        Assert.True(RelayProtocol.TryParse(f, out var kind, out var ch));
        Assert.Equal((RelayProtocol.Kind.Data, 513), (kind, ch));
        // A frame cut to three bytes or starting with another first byte is refused. A frame with
        // kind 9 is refused too, yet the out parameter still receives channel 7.
        Assert.False(RelayProtocol.TryParse(f[..3], out _, out _));
        Assert.False(RelayProtocol.TryParse([0xE6, 4, 0, 0], out _, out _));
        Assert.False(RelayProtocol.TryParse([0xE7, 9, 0, 7], out kind, out ch));
        Assert.Equal(7, ch);
    }

    static RelayTokenPayload Payload(long exp) => new() { User = "u", Build = "b", Room = "r", Match = "1", Role = "host", Exp = exp };

    [Fact]
    public void Relay_tokens_refuse_tampering_other_keys_and_expiry()
    {
        // Each failing check changes one thing from a valid token signed with a random 32-byte
        // key: the payload, the key, the prefix, an empty payload segment, or an expiry in the
        // past.
        var key = RandomNumberGenerator.GetBytes(32);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var token = RelayToken.Create(Payload(now + 60), key);
        Assert.True(RelayToken.TryVerify(token, key, out var p));
        Assert.Equal(("u", "host"), (p.User, p.Role));

        // Keeps the last segment together with its dot, so it can be appended to a payload with
        // role admin to make a forged token.
        var mac = token[token.LastIndexOf('.')..];
        var admin = Payload(now + 60);
        admin.Role = "admin";
        Assert.False(RelayToken.TryVerify("R1." + B64Url.Encode(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(admin)) + mac, key, out _));
        Assert.False(RelayToken.TryVerify(token, RandomNumberGenerator.GetBytes(32), out _));
        Assert.False(RelayToken.TryVerify("R2" + token[2..], key, out _));
        Assert.False(RelayToken.TryVerify("R1..abc", key, out _));
        Assert.False(RelayToken.TryVerify(RelayToken.Create(Payload(now - 5), key), key, out _));
    }

}

public class TicketTests
{
    /// <summary>
    /// One P-256 key signs every ticket, and the default lookup returns it only for kid "k1".
    /// </summary>
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    static TicketPayload Payload(long exp) => new() { Kid = "k1", Device = new string('0', 64), User = "u", Build = "b", Iat = exp - 60, Exp = exp };

    static string Verify(string token, Func<string, ECDsa?>? keys = null)
    {
        // Success must come with an empty error and failure with a non-empty one. The method
        // returns "ok:" plus the user on success, otherwise the error.
        var ok = TicketCodec.TryVerify(token, keys ?? (kid => kid == "k1" ? Key : null), out var p, out var error);
        Assert.Equal(ok, error == "");
        return ok ? "ok:" + p.User : error;
    }

    [Fact]
    public void Each_error_is_reported()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Each case triggers one error. A wrong prefix, too few segments or undecodable text give
        // format, a null payload gives payload, no key for the kid gives unknown-key, a wrong key
        // or borrowed signature gives signature, and a past Exp gives expired.
        var good = TicketCodec.Sign(Payload(now + 300), Key);
        Assert.Equal("ok:u", Verify(good));
        Assert.Equal("format", Verify(""));
        Assert.Equal("format", Verify("XX1." + good[4..]));
        Assert.Equal("format", Verify("EH1.abc"));
        Assert.Equal("format", Verify("EH1.!!!.abc"));
        Assert.Equal("payload", Verify("EH1." + B64Url.Encode("null"u8) + ".AAAA"));
        Assert.Equal("unknown-key", Verify(good, _ => null));
        Assert.Equal("signature", Verify(good, _ => ECDsa.Create(ECCurve.NamedCurves.nistP256)));
        // The payload of the good ticket combined with the signature of a ticket for user "v" must
        // fail as signature.
        var seg = good[..good.LastIndexOf('.')];
        var other = Payload(now + 300);
        other.User = "v";
        var swapped = TicketCodec.Sign(other, Key);
        Assert.Equal("signature", Verify(seg + swapped[swapped.LastIndexOf('.')..]));
        Assert.Equal("expired", Verify(TicketCodec.Sign(Payload(now - 10), Key)));
    }

    [Fact]
    public void Device_ids_ignore_case_and_spaces_but_not_content()
    {
        // Surrounding whitespace and letter case leave the id unchanged, while one changed
        // character does not. The id passes ChunkHash.IsValid, so it has the same form as a chunk
        // hash.
        var a = DeviceIds.FromMachineGuid("ABCD-1234");
        Assert.Equal(a, DeviceIds.FromMachineGuid("  abcd-1234\n"));
        Assert.NotEqual(a, DeviceIds.FromMachineGuid("abcd-1235"));
        Assert.True(ChunkHash.IsValid(a));
    }
}
