/*
 * Checks InstallEngine rules that a test can show without serving any build data. A manifest path
 * leading out of the install folder is rejected before anything is written. A build of only empty
 * files installs, and Uninstall removes build files but keeps other files unless everything is
 * requested.
 */
using GalvoLor.Launcher.Core;
using GalvoLor.Shared;

namespace GalvoLor.Tests;

public class InstallRulesTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "galvolor-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    /// <summary>
    /// Builds a one-chunk entry whose chunk hash equals the file hash and whose stored size equals
    /// its raw size. Empty data gets no chunks at all.
    /// </summary>
    static ManifestFile FileOf(string path, byte[] data) => new()
    {
        Path = path, Size = data.Length, Sha256 = ChunkHash.Of(data),
        Chunks = data.Length == 0 ? [] : [new ManifestChunk { H = ChunkHash.Of(data), S = data.Length, C = data.Length }]
    };

    [Fact]
    public async Task Installing_a_path_that_leaves_the_folder_fails_before_writing()
    {
        using var api = new HubApi("http://127.0.0.1:9");
        var manifest = new BuildManifest { Game = "g", Version = "1", Files = [FileOf("../escape.txt", "x"u8.ToArray())] };
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new InstallEngine(api).InstallAsync(_dir, Guid.NewGuid().ToString(), "beta", manifest, null, CancellationToken.None));
        // The check looks one level above the install folder, where "../escape.txt" would have
        // landed.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(_dir)!, "escape.txt")));
    }

    [Fact]
    public async Task Empty_files_install_without_the_hub_and_uninstall_removes_only_the_build()
    {
        using var api = new HubApi("http://127.0.0.1:9");
        var manifest = new BuildManifest { Game = "g", Version = "1", Files = [FileOf("Bin/empty.txt", [])] };
        await new InstallEngine(api).InstallAsync(_dir, "b1", "beta", manifest, null, CancellationToken.None);
        Assert.Equal("1", InstallEngine.LoadState(_dir)!.Version);

        Directory.CreateDirectory(Path.Combine(_dir, "Saved"));
        File.WriteAllText(Path.Combine(_dir, "Saved", "mine.sav"), "keep");
        File.WriteAllText(Path.Combine(_dir, "Bin", "empty.txt.ehnew"), "left over");
        // Uninstall returns 1 and removes the Bin folder, including the stray .ehnew file, while
        // the save file stays. With everything: true the whole folder goes, and a further call
        // finds nothing and returns 0.
        Assert.Equal(1, InstallEngine.Uninstall(_dir));
        Assert.Null(InstallEngine.LoadState(_dir));
        Assert.False(Directory.Exists(Path.Combine(_dir, "Bin")));
        Assert.True(File.Exists(Path.Combine(_dir, "Saved", "mine.sav")));

        Assert.Equal(1, InstallEngine.Uninstall(_dir, everything: true));
        Assert.False(Directory.Exists(_dir));
        Assert.Equal(0, InstallEngine.Uninstall(_dir));
    }
}
