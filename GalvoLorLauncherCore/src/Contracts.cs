/*
 * Starts the game executable from an install directory with a ticket, an API base and extra
 * environment variables, then waits for it to exit and judges whether it crashed. Start builds the
 * process from the manifest. WaitAsync then scans the Saved folders for the newest crash directory
 * and log file written after the start time, and prefers an exit code from an exit.json file.
 * UploadCrashAsync packs those into a temporary zip, takes a summary and callstack from a crash
 * context file, posts everything to api/crash and returns the id from the response. Device
 * supplies the machine id sent with the upload.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using GalvoLor.Shared;
namespace GalvoLor.Launcher.Core;

/// <summary>Stabiler Geräte-Fingerprint (aus der MachineGuid) für Crash-Grouping.</summary>
public static class Device
{
    /// <summary>
    /// Cached after the first successful read, so later calls skip the registry.
    /// </summary>
    static string? _id;
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string Id()
    {
        if (_id != null) return _id;
        // Opens the 64-bit registry view so that a 32-bit process reads the same key as a 64-bit
        // one; a missing key or value throws.
        using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return _id = DeviceIds.FromMachineGuid(key?.GetValue("MachineGuid") as string
            ?? throw new InvalidOperationException("MachineGuid nicht lesbar"));
    }
    public static string Name() => Environment.MachineName;
}

public sealed record LaunchInfo(string Ticket, DateTimeOffset ExpiresAt);

public sealed record GameExit(int ExitCode, TimeSpan Runtime, bool LikelyCrash, string? CrashDir, string? LogFile);

public static class GameRunner
{
    public const string TicketEnv = "GALVOLOR_TICKET";
    public const string ApiEnv = "GALVOLOR_API";

    /// <summary>Setzt Ticket + API in der Umgebung, startet das Spiel.</summary>
    public static Process Start(string installDir, BuildManifest manifest, LaunchInfo launch, string apiBase, string? extraArgs = null,
                                Dictionary<string, string>? extraEnv = null)
    {
        // The manifest stores the executable path with forward slashes, so they are converted to
        // the platform separator.
        var exe = Path.Combine(installDir, manifest.Executable.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(exe)) throw new FileNotFoundException("Spiel nicht gefunden – bitte reparieren.", exe);
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
            Arguments = string.Join(' ', new[] { manifest.LaunchArgs, "-GalvoLor", extraArgs }.Where(a => !string.IsNullOrWhiteSpace(a))),
        };
        psi.Environment[TicketEnv] = launch.Ticket;
        psi.Environment[ApiEnv] = apiBase;
        // Global variables are set after the ticket and API, and extraEnv is set last, so a later
        // source overrides an earlier one with the same key.
        foreach (var (k, v) in GlobalEnvironment) psi.Environment[k] = v;
        if (extraEnv != null) foreach (var (k, v) in extraEnv) psi.Environment[k] = v;
        return Process.Start(psi) ?? throw new InvalidOperationException("Spiel konnte nicht gestartet werden.");
    }

    /// <summary>Env-Vars, die jedes gestartete Spiel bekommt.</summary>
    public static Dictionary<string, string> GlobalEnvironment { get; } = new();

    /// <summary>
    /// Only crash folders, logs and exit.json files written after startedUtc count, so the caller
    /// must pass the real start time.
    /// </summary>
    public static async Task<GameExit> WaitAsync(Process p, string installDir, BuildManifest manifest, DateTime startedUtc, CancellationToken ct = default)
    {
        await p.WaitForExitAsync(ct);
        var code = p.ExitCode;
        var runtime = DateTime.UtcNow - startedUtc;
        // The Saved folders are found by the executable name without its extension, e.g. "Foo.exe"
        // gives "Foo".
        var project = Path.GetFileNameWithoutExtension(manifest.Executable);
        var crash = FindNewest(CrashRoots(installDir, project), startedUtc, dirs: true);
        // A log last written up to one minute before startedUtc still counts.
        var log = FindNewest(LogRoots(installDir, project), startedUtc.AddMinutes(-1), dirs: false);
        // Vom Spiel selbst geschriebenen Exit-Code (exit.json) bevorzugen, falls nach dem Start geschrieben.
        foreach (var s in SavedRoots(installDir, project))
        {
            var f = Path.Combine(s, "GalvoLor", "exit.json");
            // The first root with a fresh exit.json decides. If it cannot be parsed, the search
            // stops and the process exit code is kept.
            if (File.Exists(f) && File.GetLastWriteTimeUtc(f) > startedUtc)
            {
                try
                {
                    code = JsonDocument.Parse(File.ReadAllText(f)).RootElement.GetProperty("code").GetInt32();
                    break;
                }
                catch { break; }
            }
        }
        // Codes 3 to 5 never count as a crash on their own. Code 4 with no crash folder gives
        // false, code 1 gives true, and code 0 with a crash folder gives true.
        bool crashish = crash != null || (code != 0 && code is not (>= 3 and <= 5));
        return new GameExit(code, runtime, crashish, crash, log);
    }

    static IEnumerable<string> SavedRoots(string installDir, string project)
    {
        yield return Path.Combine(installDir, project, "Saved");
        yield return Path.Combine(installDir, "Saved");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), project, "Saved");
    }

    static IEnumerable<string> CrashRoots(string installDir, string project)
    {
        yield return Path.Combine(installDir, project, "Saved", "Crashes");
        yield return Path.Combine(installDir, "Saved", "Crashes");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), project, "Saved", "Crashes");
    }
    static IEnumerable<string> LogRoots(string installDir, string project)
    {
        yield return Path.Combine(installDir, project, "Saved", "Logs");
        yield return Path.Combine(installDir, "Saved", "Logs");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), project, "Saved", "Logs");
    }

    /// <summary>
    /// bestTime starts at the threshold, so only entries strictly newer qualify. The newest entry
    /// across all roots wins, and the result is null if none qualifies.
    /// </summary>
    static string? FindNewest(IEnumerable<string> roots, DateTime afterUtc, bool dirs)
    {
        string? best = null;
        var bestTime = afterUtc;
        foreach (var r in roots.Where(Directory.Exists))
            foreach (var p in dirs ? Directory.GetDirectories(r) : Directory.GetFiles(r, "*.log"))
            {
                var t = dirs ? Directory.GetLastWriteTimeUtc(p) : File.GetLastWriteTimeUtc(p);
                if (t > bestTime) { bestTime = t; best = p; }
            }
        return best;
    }

    /// <summary>Packt Crash-Ordner + Log, schickt an /api/crash.</summary>
    public static async Task<string?> UploadCrashAsync(HubApi api, string game, string version, GameExit exit, string? comment, string source = "game")
    {
        // The name uses 8 random hex characters from a GUID.
        var zipPath = Path.Combine(Path.GetTempPath(), "galvolor-crash-" + Guid.NewGuid().ToString("N")[..8] + ".zip");
        string? callstack = null, summary = null;
        try
        {
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // Files are packed in ascending size, so once one exceeds the remaining budget,
                // every later one is skipped too. Files of 10, 20 and 40 MB pack the first two and
                // skip the 40 MB file, because only 30 MB remain.
                long cap = 60L * 1024 * 1024; // Crash-Ordner kleinste zuerst packen, Gesamtbudget 60 MB
                if (exit.CrashDir != null)
                    foreach (var f in Directory.GetFiles(exit.CrashDir, "*", SearchOption.AllDirectories).OrderBy(f => new FileInfo(f).Length))
                    {
                        var len = new FileInfo(f).Length;
                        if (len > cap) continue;
                        cap -= len;
                        zip.CreateEntryFromFile(f, "crash/" + Path.GetRelativePath(exit.CrashDir, f).Replace('\\', '/'), CompressionLevel.Optimal);
                        if (f.EndsWith("CrashContext.runtime-xml", StringComparison.OrdinalIgnoreCase))
                            (summary, callstack) = ParseCrashContext(File.ReadAllText(f));
                    }
                // The log goes in only if it is smaller than what remains of the budget. Opening
                // it with FileShare.ReadWrite lets a file still held open by a writer be read.
                if (exit.LogFile != null && new FileInfo(exit.LogFile).Length < cap)
                {
                    using var fs = new FileStream(exit.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    await using var es = zip.CreateEntry("log/" + Path.GetFileName(exit.LogFile), CompressionLevel.Optimal).Open();
                    await fs.CopyToAsync(es);
                }
            }
            using var form = new MultipartFormDataContent
            {
                { new StringContent(source), "source" },
                { new StringContent(game), "game" },
                { new StringContent(version), "buildVersion" },
                { new StringContent(summary ?? $"Spiel beendet mit Code {exit.ExitCode} nach {exit.Runtime:hh\\:mm\\:ss}"), "summary" },
                { new StringContent(comment ?? ""), "comment" },
                { new StringContent(callstack ?? ""), "callstack" },
                { new StringContent(OperatingSystem.IsWindows() ? Device.Id() : ""), "deviceId" },
            };
            await using var zs = File.OpenRead(zipPath);
            form.Add(new StreamContent(zs), "file", "crash.zip");
            using var res = await api.Http.PostAsync("api/crash", form);
            var body = await res.Content.ReadAsStringAsync();
            // A failed status throws with the response body. The finally block deletes the zip
            // either way.
            if (!res.IsSuccessStatusCode) throw new IOException("Upload fehlgeschlagen: " + body);
            return JsonDocument.Parse(body).RootElement.GetProperty("id").GetString();
        }
        finally { try { File.Delete(zipPath); } catch { } }
    }

    static (string? summary, string? callstack) ParseCrashContext(string xml)
    {
        // Finds the first opening and closing tag by plain text search, with no nesting support.
        // The offset t.Length + 2 skips "<" and ">". The text between is entity-decoded and
        // trimmed, and null is returned when either tag is missing or out of order.
        static string? T(string x, string t)
        {
            var a = x.IndexOf("<" + t + ">", StringComparison.Ordinal);
            var b = x.IndexOf("</" + t + ">", StringComparison.Ordinal);
            if (a < 0 || b <= a) return null;
            return System.Net.WebUtility.HtmlDecode(x[(a + t.Length + 2)..b]).Trim();
        }
        // Only the first line of ErrorMessage becomes the summary.
        return (T(xml, "ErrorMessage")?.Split('\n')[0], T(xml, "CallStack"));
    }
}
