/*
 * Backs up and restores campaign save folders as ZIP archives. Create walks every folder from
 * Roots, refuses any path that contains a link, enforces size and file-count caps, and writes to a
 * .tmp file before renaming it into Folder. List returns those archives newest first. RestoreAsync
 * only accepts an archive that List returns. It maps each entry's leading index back to the Roots
 * folder it came from, validates and reads every entry before writing anything, backs up the
 * current saves, and then extracts each file through a temporary sibling. Because entry prefixes
 * are indices into Roots, changing that array's order would send restored files to other folders.
 */
using System.IO;
using System.IO.Compression;

namespace GalvoLor.Launcher.Services;

/// <summary>Campaign saves: bounded pre-operation ZIP backups.</summary>
public static class SaveBackups
{
    /// <summary>
    /// Caps the combined uncompressed bytes at 512 MiB for both backup and restore, alongside a
    /// 10,000-file cap.
    /// </summary>
    private const long Limit = 512L * 1024 * 1024;
    internal static string[]? TestRoots;

    public static string[] Roots(string slug)
    {
        // The injected folders replace the real ones only when App.Embedded is set.
        if (App.Embedded && TestRoots is not null) return TestRoots;
        // An unknown slug yields no roots, so Create returns null and no archive is written.
        if (slug != "unparteiisch") return [];
        var dir = AppState.InstallDir(slug);
        // The paths are normalised and deduplicated case-insensitively, so a folder reached two
        // ways is archived once. Each path's position becomes its archive prefix.
        return [.. new[]
        {
            Path.Combine(dir, "Unparteiisch", "Saved", "SaveGames"),
            Path.Combine(dir, "Saved", "SaveGames"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Unparteiisch", "Saved", "SaveGames")
        }.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    public static string Folder(string slug)
    {
        // Unlike Roots, an unknown slug throws here instead of returning an empty result.
        if (slug != "unparteiisch") throw new ArgumentException("Unknown save locations.");
        return Path.Combine(AppState.DataDir, "SaveBackups", slug);
    }

    /// <summary>
    /// Sorted by last write time, newest first. RestoreAsync compares full paths against these
    /// entries.
    /// </summary>
    public static string[] List(string slug)
        => Directory.Exists(Folder(slug))
            ? [.. Directory.GetFiles(Folder(slug), "*.zip").OrderByDescending(File.GetLastWriteTimeUtc)]
            : [];

    /// <summary>
    /// Walks from the full path up through every parent to the drive root and throws at the first
    /// existing reparse point. Components that do not exist yet are skipped, so a target that has
    /// not been created can still be checked.
    /// </summary>
    private static void NoLinks(string path)
    {
        // A component may be a junction/symlink; checking only leaves lets a newly-created link divert writes.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Verknüpfte Speicherpfade werden nicht verändert.");
    }

    /// <summary>
    /// Runs the walk and compression on the thread pool. The result is null when there is nothing
    /// to back up.
    /// </summary>
    public static Task<string?> CreateAsync(string slug) => Task.Run(() => Create(slug));

    private static string? Create(string slug)
    {
        var roots = Roots(slug);
        if (roots.Length == 0) return null;
        var files = new List<(int source, string path)>();
        long total = 0;
        for (var r = 0; r < roots.Length; r++)
        {
            NoLinks(roots[r]);
            if (!Directory.Exists(roots[r])) continue;
            // Linked entries are left out of enumeration. An unreadable folder throws instead of
            // producing a partial backup.
            var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
            foreach (var file in Directory.EnumerateFiles(roots[r], "*", options))
            {
                NoLinks(file);
                var info = new FileInfo(file);
                total += info.Length;
                // The check runs after counting the current file, so the file that crosses a cap
                // throws. For example, with 10,000 files already collected, the next one aborts
                // the backup.
                if (total > Limit || files.Count >= 10000) throw new IOException("Spielstände überschreiten die Sicherungsgrenze (512 MB / 10.000 Dateien).");
                files.Add((r, file));
            }
        }

        // When nothing is found, the method returns null without creating the backup folder.
        if (files.Count == 0) return null;
        Directory.CreateDirectory(Folder(slug));
        NoLinks(Folder(slug));
        // The name is a UTC timestamp to the millisecond plus six GUID characters, so two backups
        // in the same millisecond get different names.
        var archive = Path.Combine(Folder(slug), $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N")[..6]}.zip");
        var temporary = archive + ".tmp";
        try
        {
            // Entries are named "index/relative path" with forward slashes. For example,
            // roots[1]\Profile\slot0.sav becomes "1/Profile/slot0.sav".
            using (var zip = ZipFile.Open(temporary, ZipArchiveMode.Create))
                foreach (var (source, path) in files)
                    zip.CreateEntryFromFile(path, $"{source}/{Path.GetRelativePath(roots[source], path).Replace('\\', '/')}", CompressionLevel.Fastest);
            // The rename happens only after the using block has closed the archive, so List's
            // *.zip filter never sees a half-written file. The finally block removes the .tmp on
            // any failure.
            File.Move(temporary, archive);
            return archive;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>User recovery from a campaign backup. It first rejects link/zip-slip targets and protects current files.</summary>
    public static async Task RestoreAsync(string slug, string archive)
    {
        // Restore is refused while GameOps reports any operation other than None for this slug.
        if (GameOps.Get(slug).Kind != OpKind.None) throw new IOException("Spiel oder Download ist aktiv.");
        var path = Path.GetFullPath(archive);
        if (!List(slug).Contains(path, StringComparer.OrdinalIgnoreCase)) throw new IOException("Unbekannte Sicherung.");
        var roots = Roots(slug);
        NoLinks(path);
        using var zip = ZipFile.OpenRead(path);
        var targets = new List<(ZipArchiveEntry entry, string target)>();
        long total = 0;
        foreach (var entry in zip.Entries)
        {
            var parts = entry.FullName.Split('/', 2);
            // Each entry must be "<index>/<path>", with the index inside the current Roots array
            // and a non-blank path.
            if (parts.Length != 2 || !int.TryParse(parts[0], out var source) || source < 0 || source >= roots.Length || string.IsNullOrWhiteSpace(parts[1]))
                throw new IOException("Ungültiges Archiv.");
            var target = Path.GetFullPath(Path.Combine(roots[source], parts[1]));
            // The resolved target must lie strictly below its root, so "0/../x" fails. A colon is
            // rejected because a drive-qualified part could make Path.Combine ignore the root.
            if (!target.StartsWith(roots[source] + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || parts[1].Contains(':')) throw new IOException("Ungültiger Archivpfad.");
            NoLinks(target);
            total += entry.Length;
            if (total > Limit || targets.Count >= 10000) throw new IOException("Archiv zu groß.");
            targets.Add((entry, target));
        }
        // Every entry is read completely before any save is touched, so an unreadable entry stops
        // the restore with all files unchanged.
        foreach (var item in targets)
        {
            await using var input = item.entry.Open();
            await input.CopyToAsync(Stream.Null);
        }
        // The backup's returned path is ignored. If the backup throws, nothing is overwritten.
        await CreateAsync(slug); // protect the current state before overwriting it
        foreach (var item in targets)
        {
            // The game/update may have started while restore was reading, prompting, or extracting. Keep the
            // never-overwrite-a-running-game invariant through the whole write phase, not only before it.
            if (GameOps.Get(slug).Kind != OpKind.None) throw new IOException("Spiel wurde inzwischen gestartet; Wiederherstellung gestoppt.");
            NoLinks(item.target);
            Directory.CreateDirectory(Path.GetDirectoryName(item.target)!);
            // Extract to a same-volume temp that was checked for links, then replace the target.
            // A replace failure (file lock, ACL) would leave the temp next to the target, so remove it.
            var temp = item.target + ".hubrestore";
            NoLinks(temp);
            try
            {
                item.entry.ExtractToFile(temp, true);
                // Overwrites an existing save. The finally block deletes the temp file if the move
                // fails.
                File.Move(temp, item.target, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
