/*
 * Installs or updates a build in a folder in three phases. First it keeps existing files that
 * match the target manifest, checked either by a stored size and write-time stamp or by SHA-256,
 * and indexes their chunks. Next it builds every other file in a staging file from local chunks or
 * from parallel, throttled, retried downloads, checking each file's hash. Last it renames the
 * staging files over their targets, deletes files the old manifest had but the new one lacks, and
 * writes installed.json. That saved state drives the next run's fast check and chunk reuse, and it
 * tells Uninstall what to delete.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using GalvoLor.Shared;

namespace GalvoLor.Launcher.Core;

/// <summary>Ergebnis eines Installations-/Update-Laufs.</summary>
public sealed record InstallResult(int FilesWritten, int FilesKept, int FilesRemoved, long BytesDownloaded, long BytesReused, TimeSpan Duration);

/// <summary>Aktueller Installationsstand im Zielordner (gespeichert als <c>.galvolor/installed.json</c>).</summary>
public sealed class InstalledState
{
    public string Game { get; set; } = "";
    public string Version { get; set; } = "";
    public string BuildId { get; set; } = "";
    public string Channel { get; set; } = "";
    public DateTimeOffset InstalledAt { get; set; }
    /// <summary>
    /// Holds the manifest of the last completed install. The next run compares its per-file Sha256
    /// values for the fast path and reads old files' chunks from it. Uninstall deletes the files it
    /// lists.
    /// </summary>
    public BuildManifest Manifest { get; set; } = new();
    /// <summary>path → [Größe, LastWriteTicks] für den Schnelltest nach Neustarts.</summary>
    public Dictionary<string, long[]> Stamps { get; set; } = new();
}

/// <summary>
/// Installiert und aktualisiert ein Build im lokalen Ordner: Manifest holen, Dateien mit passender
/// Prüfsumme behalten, fehlende Chunks parallel herunterladen, verifizieren, mit Staging-Rename
/// atomar austauschen, Reste entfernen. Chunks, die noch aus der alten Version lokal vorliegen,
/// werden NICHT erneut geladen (Delta-Update).
/// </summary>
public sealed class InstallEngine(HubApi api)
{
    /// <summary>
    /// Folder inside the install directory that holds installed.json; Uninstall deletes it as a
    /// whole.
    /// </summary>
    public const string MetaDir = ".galvolor";
    /// <summary>
    /// Each new file is written to its path plus this suffix and renamed only in phase 3, so a run
    /// that fails earlier leaves the installed files unchanged.
    /// </summary>
    private const string StagingExt = ".ehnew";

    /// <summary>Wie viele Chunks parallel geladen werden.</summary>
    public int ParallelDownloads { get; set; } = 4;

    /// <summary>Download-Drosselung in Bytes/s (gemeinsames Budget aller Tasks); 0 = ohne Limit.</summary>
    public long DownloadBytesPerSecond { get; set; }
    /// <summary>
    /// Guards _nextDownload, because several DownloadAsync calls run ThrottleAsync at the same
    /// time.
    /// </summary>
    private readonly object _rateLock = new();
    private double _nextDownload;   // Stopwatch-Sekunden, ab wann der nächste Chunk darf

    /// <summary>Wartet, bis das gemeinsame Budget den nächsten Chunk erlaubt (token bucket, durch Wartezeit geglättet).</summary>
    private async Task ThrottleAsync(int bytes, CancellationToken ct)
    {
        // Zero or a negative value turns throttling off.
        if (DownloadBytesPerSecond <= 0) return;
        double wait;
        lock (_rateLock)
        {
            double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            wait = Math.Max(0, _nextDownload - now);
            // Reserves a time slot for this chunk, starting from now if the budget has been idle.
            // Example: at 1,000,000 B/s, two 500,000-byte chunks arriving at time t: the first
            // waits 0 and moves the next slot to t+0.5; the second waits 0.5 s and moves it to
            // t+1.0.
            _nextDownload = Math.Max(now, _nextDownload) + bytes / (double)DownloadBytesPerSecond;
        }
        // The wait happens outside the lock, so other callers can reserve their slots in the
        // meantime.
        if (wait > 0) await Task.Delay(TimeSpan.FromSeconds(wait), ct);
    }

    public static InstalledState? LoadState(string installDir)
    {
        string file = Path.Combine(installDir, MetaDir, "installed.json");
        if (!File.Exists(file)) return null;
        // Any read or parse failure returns null, so InstallAsync proceeds as if nothing was
        // installed: no stamp fast path, no chunk reuse from old files and no removal of dropped
        // files.
        try { return JsonSerializer.Deserialize<InstalledState>(File.ReadAllText(file), BuildManifest.Json); }
        catch { return null; }
    }

    private static void SaveState(string installDir, InstalledState s)
    {
        string dir = Path.Combine(installDir, MetaDir);
        Directory.CreateDirectory(dir);
        // Writing to a temporary file first and then moving it over means a crash during the write
        // cannot leave a half-written installed.json.
        string tmp = Path.Combine(dir, "installed.json.tmp");
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, BuildManifest.Json));
        File.Move(tmp, Path.Combine(dir, "installed.json"), overwrite: true);
    }

    /// <summary>Installiert/aktualisiert auf <paramref name="target"/>. <paramref name="fullVerify"/> erzwingt Hash-Prüfung aller Dateien (Reparieren).</summary>
    public async Task<InstallResult> InstallAsync(string installDir, string buildId, string channel,
        BuildManifest target, IProgress<InstallProgress>? progress, CancellationToken ct, bool fullVerify = false)
    {
        var sw = Stopwatch.StartNew();
        Directory.CreateDirectory(installDir);

        var old = LoadState(installDir);
        int total = target.Files.Count;

        // ---- Phase 1: vorhandene Dateien bestimmen + lokalen Chunk-Index aufbauen ----
        var keep = new HashSet<string>();                 // Pfade, die bleiben
        // Maps a chunk hash to one place on disk where those bytes can be read instead of
        // downloaded.
        var localChunks = new Dictionary<string, LocalChunk>(); // Chunk-Hash → Fundstelle
        int checkedFiles = 0;
        // Checking progress has a byte total only in full-verify mode; otherwise it reports 0.
        long checkBytesTotal = fullVerify ? target.Files.Sum(f => f.Size) : 0;
        long checkBytes = 0;

        foreach (var f in target.Files)
        {
            ct.ThrowIfCancellationRequested();
            string path = FullPath(installDir, f.Path);
            var fi = new FileInfo(path);
            progress?.Report(new InstallProgress(InstallPhase.Checking, checkBytes, checkBytesTotal, checkedFiles, total, 0, f.Path));

            bool ok;
            // A file that is missing or has the wrong size is not hashed; it goes straight into
            // the list of files to rebuild.
            if (fi.Exists && fi.Length == f.Size)
            {
                // The fast path needs all of these: no full verify, a stored size and write time
                // that match the file, and an unchanged expected hash between the old and new
                // manifest.
                if (!fullVerify && old is not null && old.Stamps.TryGetValue(f.Path, out var st) && st[0] == fi.Length && st[1] == fi.LastWriteTimeUtc.Ticks
                    && old.Manifest.Files.FirstOrDefault(x => x.Path == f.Path)?.Sha256 == f.Sha256)
                {
                    ok = true; // unverändert seit letzter geprüfter Installation
                }
                else
                {
                    // Only hashed files add to checkBytes, so in full-verify mode the count rises
                    // to checkBytesTotal.
                    ok = await HashFileAsync(path, ct) == f.Sha256;
                    checkBytes += f.Size;
                }
                if (ok)
                {
                    keep.Add(f.Path);
                    // Verified files become chunk sources for building the other files.
                    IndexChunks(localChunks, path, f);
                }
            }
            checkedFiles++;
        }
        // auch nicht mehr benötigte alte Dateien als Quelle nutzen
        if (old is not null && !fullVerify)
        {
            // Old files that were not kept are indexed only if their stamp still matches. Their
            // chunks are not hashed here; ReadLocalAsync checks each one when it reads it.
            foreach (var f in old.Manifest.Files)
            {
                if (keep.Contains(f.Path)) continue;
                string path = FullPath(installDir, f.Path);
                var fi = new FileInfo(path);
                if (fi.Exists && old.Stamps.TryGetValue(f.Path, out var st) && st[0] == fi.Length && st[1] == fi.LastWriteTimeUtc.Ticks)
                    IndexChunks(localChunks, path, f);
            }
        }

        // ---- Phase 2: fehlende Dateien beschaffen (Chunks lokal oder herunterladen) ----
        var todo = target.Files.Where(f => !keep.Contains(f.Path)).ToList();
        long bytesTotal = todo.Sum(f => f.Size);
        long bytesDone = 0, downloaded = 0, reused = 0;
        // Kept files count as done from the start, so progress shows total files, not just rebuilt
        // ones.
        int filesDone = keep.Count;
        var rate = Stopwatch.StartNew();

        // Limits how many DownloadAsync calls run at once; local chunk reads do not go through
        // this gate.
        using var gate = new SemaphoreSlim(ParallelDownloads);
        foreach (var f in todo)
        {
            ct.ThrowIfCancellationRequested();
            string path = FullPath(installDir, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // Re-Use: übrig gebliebene .ehnew von einem abgebrochenen Lauf?
            string staging = path + StagingExt;
            // A staging file left by an earlier run that has the right size and hash is counted as
            // finished and gets renamed in phase 3. Its bytes count as neither downloaded nor
            // reused.
            bool reuse = File.Exists(staging) && new FileInfo(staging).Length == f.Size;
            if (reuse) reuse = await HashFileAsync(staging, ct) == f.Sha256;
            if (reuse) { bytesDone += f.Size; filesDone++; continue; }

            // Chunks streamen: Lesen (lokal oder per Pipeline-Download) läuft parallel zum
            // Schreiben in die .ehnew.
            var tasks = new Queue<Task<byte[]>>();
            // The hash is built from the bytes as they are written, so the finished file does not
            // need to be read again.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // FileMode.Create truncates any invalid staging leftover; FileShare.None keeps other
            // readers out while it is written.
            await using var outFs = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
            int next = 0;
            while (next < f.Chunks.Count || tasks.Count > 0)
            {
                // Keeps up to twice ParallelDownloads chunk tasks queued. With 4, up to 8 tasks
                // are pending, but the gate lets at most 4 downloads run at once.
                while (next < f.Chunks.Count && tasks.Count < ParallelDownloads * 2)
                {
                    var c = f.Chunks[next++];
                    if (localChunks.TryGetValue(c.H, out var lc))
                    {
                        tasks.Enqueue(ReadLocalAsync(lc, c, ct));
                        // Reuse counts the raw chunk size S, while downloads count the stored size
                        // C.
                        reused += c.S;
                    }
                    else
                    {
                        tasks.Enqueue(DownloadAsync(buildId, c, gate, ct));
                        // Counts the bytes sent over the network: the stored size C, which is the
                        // compressed size when Cs == 1 and the raw size otherwise.
                        downloaded += c.C;
                    }
                }
                // Tasks are awaited in FIFO order, so chunks are written in manifest order
                // whatever order they finish in. A failing chunk throws here and ends the whole
                // install before any rename.
                byte[] data = await tasks.Dequeue();
                hash.AppendData(data);
                await outFs.WriteAsync(data, ct);
                bytesDone += data.Length;
                // The rate divides bytes counted when queued by elapsed time, with at least 0.5 s
                // as the divisor, so early readings do not spike.
                progress?.Report(new InstallProgress(InstallPhase.Downloading, bytesDone, bytesTotal, filesDone, total,
                    downloaded / Math.Max(0.5, rate.Elapsed.TotalSeconds), f.Path));
            }
            // Closed here so the file is flushed and unlocked before the hash check and a possible
            // delete.
            await outFs.DisposeAsync();
            string got = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            // For a zero-length file, the value compared with Sha256 is what ChunkHash.Of gives
            // for empty input, not the incremental SHA-256.
            if (f.Size == 0) got = ChunkHash.Of(ReadOnlySpan<byte>.Empty);
            // On a mismatch the staging file is deleted and the install stops; nothing has been
            // renamed yet.
            if (got != f.Sha256)
            {
                File.Delete(staging);
                throw new InvalidDataException($"Prüfsumme falsch: {f.Path}");
            }
            filesDone++;
        }

        // ---- Phase 3: Umbenennen + Aufräumen (atomar pro Datei) ----
        progress?.Report(new InstallProgress(InstallPhase.Applying, bytesDone, bytesTotal, filesDone, total, 0, null));
        // Renames start only after every file has been built and verified; each move replaces its
        // target.
        foreach (var f in todo)
        {
            string path = FullPath(installDir, f.Path);
            File.Move(path + StagingExt, path, overwrite: true);
        }
        int removed = 0;
        progress?.Report(new InstallProgress(InstallPhase.Cleaning, bytesDone, bytesTotal, filesDone, total, 0, null));
        if (old is not null)
        {
            // Paths are compared ignoring case, so an old "Data/a.pak" is not deleted when the new
            // manifest lists "data/A.pak".
            var newSet = target.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var f in old.Manifest.Files.Where(f => !newSet.Contains(f.Path)))
            {
                string path = FullPath(installDir, f.Path);
                if (File.Exists(path)) { File.Delete(path); removed++; }
            }
            // Removes folders that the deletions left empty.
            RemoveEmptyDirs(installDir);
        }

        // ---- Stand schreiben ----
        var state = new InstalledState
        {
            Game = target.Game, Version = target.Version, BuildId = buildId, Channel = channel,
            InstalledAt = DateTimeOffset.UtcNow, Manifest = target
        };
        // Stamps are taken after the renames, so the next run's fast path matches each file's
        // current size and write time.
        foreach (var f in target.Files)
        {
            var fi = new FileInfo(FullPath(installDir, f.Path));
            state.Stamps[f.Path] = [fi.Length, fi.LastWriteTimeUtc.Ticks];
        }
        // The state is written last; if anything fails earlier, the previous installed.json stays
        // in place.
        SaveState(installDir, state);
        progress?.Report(new InstallProgress(InstallPhase.Done, bytesTotal, bytesTotal, total, total, 0, null));
        // FilesWritten includes files whose leftover staging copy was reused.
        return new InstallResult(todo.Count, keep.Count, removed, downloaded, reused, sw.Elapsed);
    }

    /// <summary>Entfernt die installierten Dateien. <paramref name="everything"/> löscht den ganzen Ordner.</summary>
    public static int Uninstall(string installDir, bool everything = false)
    {
        if (!Directory.Exists(installDir)) return 0;
        int removed = 0;
        var state = LoadState(installDir);
        // Counts every file, including the metadata folder's, then deletes the whole tree.
        if (everything)
        {
            removed = Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories).Count();
            Directory.Delete(installDir, true);
            return removed;
        }
        // Without a readable state no game files are deleted; only the metadata folder and empty
        // folders are removed.
        if (state is not null)
        {
            foreach (var f in state.Manifest.Files)
            {
                string p = FullPath(installDir, f.Path);
                if (File.Exists(p)) { File.Delete(p); removed++; }
                if (File.Exists(p + StagingExt)) File.Delete(p + StagingExt);
            }
        }
        string meta = Path.Combine(installDir, MetaDir);
        if (Directory.Exists(meta)) Directory.Delete(meta, true);
        RemoveEmptyDirs(installDir);
        // The install folder itself is removed only when nothing is left in it.
        if (Directory.Exists(installDir) && !Directory.EnumerateFileSystemEntries(installDir).Any()) Directory.Delete(installDir);
        return removed;
    }

    /// <summary>
    /// Turns a manifest path with '/' separators into a full path and rejects any result outside
    /// the root, compared ignoring case. Example: root C:\Games\X with "../Y/a.dll" resolves to
    /// C:\Games\Y\a.dll and throws.
    /// </summary>
    private static string FullPath(string root, string rel)
    {
        string p = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        string rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!p.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(Path.TrimEndingDirectorySeparator(p), rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ungültiger Pfad im Manifest: " + rel);
        return p;
    }

    // ---- lokale Chunk-Suche (Delta-Reuse) ----

    private sealed record LocalChunk(string File, long Offset, int Size);

    /// <summary>
    /// Offsets are running sums of raw chunk sizes. Chunks of 4096, 4096 and 100 bytes sit at 0,
    /// 4096 and 8192. TryAdd keeps the first location for a repeated hash.
    /// </summary>
    private static void IndexChunks(Dictionary<string, LocalChunk> idx, string path, ManifestFile f)
    {
        long off = 0;
        foreach (var c in f.Chunks)
        {
            idx.TryAdd(c.H, new LocalChunk(path, off, c.S));
            off += c.S;
        }
    }

    /// <summary>
    /// Reads exactly Size bytes at Offset; a file that is too short makes ReadExactlyAsync throw. A
    /// hash mismatch throws and ends the install.
    /// </summary>
    private static async Task<byte[]> ReadLocalAsync(LocalChunk lc, ManifestChunk c, CancellationToken ct)
    {
        var data = new byte[lc.Size];
        await using var fs = new FileStream(lc.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.RandomAccess);
        fs.Position = lc.Offset;
        await fs.ReadExactlyAsync(data, ct);
        if (ChunkHash.Of(data) != c.H) throw new InvalidDataException("Lokaler Chunk beschädigt – bitte 'Reparieren' ausführen.");
        return data;
    }

    /// <summary>
    /// Holds a gate slot for all retries and waits, and makes up to 5 attempts. Any error,
    /// including a failed length or hash check, is retried; the fifth failure or a cancellation is
    /// passed on to the caller.
    /// </summary>
    private async Task<byte[]> DownloadAsync(string buildId, ManifestChunk c, SemaphoreSlim gate, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // The throttle is charged the stored size C, which is the number of bytes
                    // fetched.
                    await ThrottleAsync(c.C, ct);
                    byte[] wire = await api.Http.GetByteArrayAsync($"api/launcher/builds/{buildId}/chunks/{c.H}", ct);
                    // Cs == 1 marks a compressed chunk, which is unpacked to its raw size S.
                    byte[] data = c.Cs == 1 ? Chunker.Decompress(wire, c.S) : wire;
                    if (data.Length != c.S || ChunkHash.Of(data) != c.H)
                        throw new InvalidDataException("Chunk-Prüfsumme falsch");
                    return data;
                }
                catch (Exception) when (attempt < 5 && !ct.IsCancellationRequested)
                {
                    await Task.Delay(500 * attempt * attempt, ct); // 0.5s, 2s, 4.5s, 8s (~15s)
                }
            }
        }
        finally
        {
            // Released in finally, so a failed or cancelled download does not keep the slot.
            gate.Release();
        }
    }

    // ---- Hilfen ----

    public static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        // Lower-case hex is needed because callers compare this string with manifest hashes using
        // ==.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        byte[] hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void RemoveEmptyDirs(string root)
    {
        if (!Directory.Exists(root)) return;
        // Longest paths come first, so children are deleted before their parents and a parent left
        // empty is removed too; the root itself is not in the list.
        foreach (var dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
    }
}
