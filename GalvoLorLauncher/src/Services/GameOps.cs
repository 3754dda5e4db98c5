/*
 * Tracks one operation per game and runs installs, repairs and game launches through it. Each
 * entry point fetches the game's op from a shared dictionary and returns at once if the op is
 * busy. Otherwise it moves the op through its states and always resets it to None in a finally
 * block, so the views redraw. Installs also wait on a single-slot semaphore, so a second install
 * stays Queued until the first one releases it. Game runs end by offering a crash report.
 */
using System.Windows;
using System.Windows.Controls;
using GalvoLor.Launcher.Core;

namespace GalvoLor.Launcher.Services;

/// <summary>What the launcher is doing with one game right now; the views redraw on Changed.</summary>
public sealed class GameOp(string slug)
{
    public string Slug { get; } = slug;
    public OpKind Kind { get; private set; }
    public InstallProgress? Progress { get; private set; }
    public CancellationTokenSource? Cts { get; set; }
    public event Action? Changed;

    /// <summary>
    /// Sets kind and progress together, so a call that passes only a kind clears any earlier
    /// progress. It raises Changed on every call, even when nothing differs.
    /// </summary>
    internal void Set(OpKind kind, InstallProgress? progress = null)
    {
        Kind = kind;
        Progress = progress;
        Changed?.Invoke();
    }
}

/// <summary>Installs, updates, repairs and starts games, one op per game; installs run one at a time.
/// Called on the UI thread, so ops and events stay there.</summary>
public static class GameOps
{
    private static readonly Dictionary<string, GameOp> Ops = new();
    private static readonly SemaphoreSlim InstallGate = new(1);

    public static event Action? LibraryChanged;
    public static IEnumerable<GameOp> All => Ops.Values;
    public static bool AnyBusy => Ops.Values.Any(o => o.Kind != OpKind.None);

    /// <summary>
    /// Creates and stores an op the first time a slug is asked for, so every later call gets the
    /// same instance.
    /// </summary>
    public static GameOp Get(string slug) => Ops.TryGetValue(slug, out var op) ? op : Ops[slug] = new GameOp(slug);

    public static async Task InstallAsync(GameInfo game, ChannelInfo channel, bool repair = false)
    {
        var op = Get(game.Slug);
        // A busy game, whether queued, installing or running, ignores the request instead of
        // queueing a second install.
        if (op.Kind != OpKind.None) return;
        // The op exposes this source so callers can cancel it, which also ends the semaphore wait
        // while Queued. The finally block clears op.Cts before the using disposes the source.
        using var cts = op.Cts = new CancellationTokenSource();
        op.Set(OpKind.Queued);
        try
        {
            await InstallGate.WaitAsync(cts.Token);
            try
            {
                var dir = AppState.InstallDir(game.Slug);
                // Free space is checked on the drive that holds the full install path, against the
                // channel size in bytes.
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!);
                if (drive.AvailableFreeSpace < channel.Size)
                    throw new IOException(Loc.F("lib.diskSpace", drive.Name, AppState.Bytes(channel.Size), AppState.Bytes(drive.AvailableFreeSpace)));
                op.Set(repair ? OpKind.Repair : OpKind.Install);
                if (AppState.Settings.AutoSaveBackup) await SaveBackups.CreateAsync(game.Slug);
                var m = await AppState.Client.ManifestAsync(game.Slug, channel.Name);
                // DownloadLimitMbps is converted from megabits to bytes per second. For example, 8
                // Mbps gives 8 × 125,000 = 1,000,000 bytes per second.
                var engine = new InstallEngine(AppState.Client.Api)
                {
                    ParallelDownloads = AppState.Settings.ParallelDownloads,
                    DownloadBytesPerSecond = AppState.Settings.DownloadLimitMbps * 125_000L,
                };
                // Progress reports keep the current kind and replace only the progress. Repair
                // mode asks the engine for a full verify.
                var result = await engine.InstallAsync(dir, m.BuildId.ToString(), m.Channel, m.Manifest,
                    new Progress<InstallProgress>(p => op.Set(op.Kind, p)), cts.Token, fullVerify: repair);
                MainWindow.Instance.ShowToast(repair ? Loc.F("lib.repairDone", result.FilesWritten) : Loc.F("lib.installDone", game.Name));
            }
            finally { InstallGate.Release(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { await MainWindow.Instance.Error(ex.Message); }
        finally
        {
            // Runs after success, cancellation or an error, so the op always returns to idle and
            // LibraryChanged lets lists reload their install state.
            op.Cts = null;
            op.Set(OpKind.None);
            LibraryChanged?.Invoke();
        }
    }

    public static Task PlayAsync(GameInfo game, ChannelInfo channel) =>
        RunAsync(game, async (dir, state, op) =>
        {
            var launch = await AppState.Client.LaunchAsync(game.Slug, channel.Name, state.Version);
            // The start time handed to WaitAsync is set two seconds before the process is started.
            var since = DateTime.UtcNow.AddSeconds(-2);
            var process = GameRunner.Start(dir, state.Manifest, launch, AppState.Client.BaseUrl);
            op.Set(OpKind.Running);
            return await GameRunner.WaitAsync(process, dir, state.Manifest, since);
        });

    public static Task PlayLobbyAsync(GameInfo game, string channelName, Guid lobbyId, Action<string> status) =>
        RunAsync(game, async (dir, state, op) =>
        {
            var exit = await LobbyMatch.RunAsync(AppState.Client, game.Slug, channelName, dir, state, lobbyId, s =>
            {
                // Only the "running" status changes the op. Every status is still forwarded to the
                // caller.
                if (s == "running") op.Set(OpKind.Running);
                status(s);
            }, CancellationToken.None);
            // Reached only when LobbyMatch returns normally. If it throws, RunAsync shows the
            // error instead.
            status("done");
            return exit;
        });

    public static Task PlayChallengeAsync(GameInfo game, string channelName, Guid challengeId) =>
        RunAsync(game, async (dir, state, op) =>
        {
            op.Set(OpKind.Running);
            return await LobbyMatch.RunChallengeAsync(AppState.Client, game.Slug, channelName, dir, state, challengeId, CancellationToken.None);
        });

    /// <summary>Starting, a save backup when wanted, the run itself, then the crash offer.</summary>
    private static async Task RunAsync(GameInfo game, Func<string, InstalledState, GameOp, Task<GameExit>> run)
    {
        var op = Get(game.Slug);
        if (op.Kind != OpKind.None) return;
        op.Set(OpKind.Starting);
        try
        {
            var dir = AppState.InstallDir(game.Slug);
            // A game with no saved install state fails here. The error is shown and the op is
            // reset.
            var state = InstallEngine.LoadState(dir) ?? throw new InvalidOperationException(Loc.S("lobby.notInstalled"));
            if (AppState.Settings.AutoSaveBackup) await SaveBackups.CreateAsync(game.Slug);
            var exit = await run(dir, state, op);
            // The op is set idle before the crash dialog, so the game no longer shows as busy
            // while the dialog is open.
            op.Set(OpKind.None);
            await OfferCrashReportAsync(game, state.Version, exit);
        }
        catch (Exception ex) { await MainWindow.Instance.Error(ex.Message); }
        finally { op.Set(OpKind.None); }
    }

    public static async Task OfferCrashReportAsync(GameInfo game, string version, GameExit exit, bool force = false)
    {
        // With force set, the report is offered even when the exit does not look like a crash.
        if (!force && !exit.LikelyCrash) return;
        var comment = new TextBox { Height = 80, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top };
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = Loc.S("lib.crashComment"), Style = (Style)Application.Current.FindResource("Label") });
        body.Children.Add(comment);
        // Any answer other than "send" returns without uploading.
        if (await MainWindow.Instance.Dialog(Loc.S("lib.crashTitle"), Loc.S("lib.crashText"), body,
                ("no", Loc.S("lib.dontSend"), "Ghost"), ("send", Loc.S("lib.send"), "Primary")) != "send") return;
        try
        {
            // An upload failure is shown as an error and not rethrown.
            await GameRunner.UploadCrashAsync(AppState.Client.Api, game.Slug, version, exit, comment.Text);
            MainWindow.Instance.ShowToast(Loc.S("lib.crashSent"));
        }
        catch (Exception ex) { await MainWindow.Instance.Error(ex.Message); }
    }
}
