/*
 * Describes a build as JSON: game metadata plus a list of files, each with its ordered chunk
 * records. ToJson and FromJson share one set of options, and FromJson throws when the JSON
 * deserializes to null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoLor.Shared;

/// <summary>Das Build-Manifest.</summary>
public sealed class BuildManifest
{
    public int Format { get; set; } = 1;

    public string Game { get; set; } = "";
    public string Version { get; set; } = "";
    public string Executable { get; set; } = "";
    public string LaunchArgs { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public List<ManifestFile> Files { get; set; } = [];

    /// <summary>
    /// Web defaults give camelCase names. WhenWritingDefault leaves out nulls and zero values, such
    /// as Cs = 0 or a TotalSize of 0, and these are read back as 0.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        WriteIndented = false,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static BuildManifest FromJson(string json) =>
        JsonSerializer.Deserialize<BuildManifest>(json, Json) ?? throw new InvalidDataException("Manifest leer");

    public long TotalSize { get; set; }

    /// <summary>
    /// Chunks are flattened in file order, and repeated hashes are kept, not removed.
    /// </summary>
    public IEnumerable<ManifestChunk> AllChunks() => Files.SelectMany(f => f.Chunks);
}

public sealed class ManifestChunk
{
    public string H { get; set; } = "";
    public int S { get; set; }   // rohe Größe
    public int C { get; set; }   // gespeicherte Größe
    public int Cs { get; set; }  // 0 = roh, 1 = brotli
}
