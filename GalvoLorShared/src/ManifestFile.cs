namespace GalvoLor.Shared;

/// <summary>Eine Datei des Builds: Pfad relativ zum Installationsordner ('/' als Trenner),
/// Größe, SHA-256 (kleine Hex-Ziffern) und ihre Chunks in Dateireihenfolge.</summary>
public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public List<ManifestChunk> Chunks { get; set; } = [];
}
