/*
 * Library screen: it loads the user's games and news from the hub client, draws a clickable list
 * of game rows and fills the detail pane for the selected game. The detail pane covers access
 * state, channel choice, versions, gallery, news, and one action button driven by the game's
 * current operation. LoadAsync refreshes _games and _news, then calls BuildList and Select. Select
 * hooks Render to the selected game's operation, so install progress redraws the pane. A
 * three-minute timer, the library-changed event and any Loc property change trigger reloads or
 * re-renders, and the button handlers hand work to GameOps, InstallEngine or the client before
 * redrawing.
 */
using GalvoLor.Launcher.Core;
using GalvoLor.Launcher.Services;
using GalvoLor.Shared;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MessageBox = System.Windows.MessageBox;

namespace GalvoLor.Launcher.Views;

public partial class LibraryView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Holds the result of the last successful library call; when LibraryAsync throws, the
    /// assignment never happens and the previous list is kept and redrawn.
    /// </summary>
    List<GameInfo> _games = new();
    List<NewsInfo> _news = new();
    /// <summary>
    /// Selected game; after a key redemption this is briefly a placeholder with only Slug set,
    /// which LoadAsync swaps for the matching loaded entry.
    /// </summary>
    GameInfo? _sel;
    /// <summary>
    /// Operation whose Changed event currently has Render attached; Select detaches it before
    /// switching, so only one game's progress drives the pane.
    /// </summary>
    GameOp? _op;
    readonly System.Windows.Threading.DispatcherTimer _refresh = new()
    {
        Interval = TimeSpan.FromMinutes(3)
    };

    public LibraryView()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
        // Background reloads are skipped while any operation is busy.
        _refresh.Tick += async (_, _) => { if (!GameOps.AnyBusy) await LoadAsync(); };
        _refresh.Start();
        // The reload is queued on this view's dispatcher rather than run inside the event handler.
        GameOps.LibraryChanged += () => Dispatcher.BeginInvoke(async () => await LoadAsync());
        // Any language property change only re-renders the detail pane; the game list keeps its
        // old status texts until the next BuildList.
        Loc.I.PropertyChanged += (_, _) => Render();
    }

    async Task LoadAsync()
    {
        try
        {
            _games = await AppState.Client.LibraryAsync();
            // A failed news request leaves an empty news list instead of failing the whole library
            // load.
            try { _news = await AppState.Client.NewsAsync(null, Loc.I.Lang); } catch { _news = []; }
            MainWindow.Instance.SetBanner(null);
        }
        catch (HubApiException ex) when (ex.Status == 401)
        {
            AppState.SaveToken(null);
            MainWindow.Instance.ShowAuth();
            return;
        }
        catch (Exception)
        {
            // Any other failure lets the main window check the server, then falls through to
            // rebuild from the previously loaded games.
            await MainWindow.Instance.CheckServerAsync();
        }
        // Selection prefers the current game's slug, then the first game with a saved channel
        // choice, then the first game. The result is null when the library is empty.
        var slug = _sel?.Slug ?? AppState.Settings.Channels.Keys.FirstOrDefault();
        _sel = _games.FirstOrDefault(g => g.Slug == slug) ?? _games.FirstOrDefault();
        BuildList();
        Select(_sel);
    }

    void BuildList()
    {
        // The whole list is rebuilt on each call; the selected row is marked only by the Panel2
        // background and an accent-coloured border.
        GameList.Children.Clear();
        foreach (var g in _games)
        {
            var accent = GamePresentation.Accent(g);
            // A game counts as installed when InstallEngine can read a state for its install
            // directory.
            var installed = InstallEngine.LoadState(AppState.InstallDir(g.Slug)) is not null;
            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand,
                Background = (Brush)FindResource(g == _sel ? "Panel2" : "Panel"),
                BorderBrush = g == _sel ? new SolidColorBrush(accent) : (Brush)FindResource("Line"),
                BorderThickness = new Thickness(1)
            };
            var stack = new StackPanel();
            // The negative margin matches the row padding (12,10,12), so the art reaches the row's
            // top and side edges.
            if (GamePresentation.Art(g) is { } listArt)
                stack.Children.Add(new Image { Source = listArt, Height = 82, Stretch = System.Windows.Media.Stretch.UniformToFill,
                    Margin = new Thickness(-12, -10, -12, 12) });
            var name = new DockPanel();
            if (GamePresentation.Logo(g) is { } logo)
                name.Children.Add(new Image { Source = logo, Width = 42, Height = 32, Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(0, 0, 8, 0) });
            else
                name.Children.Add(new System.Windows.Controls.Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(accent), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            name.Children.Add(new System.Windows.Controls.TextBlock { Text = g.Name, FontWeight = FontWeights.Bold, FontSize = 15,
                    TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap });
            stack.Children.Add(name);
            // The status text turns to the Danger brush whenever the game cannot be played.
            stack.Children.Add(new System.Windows.Controls.TextBlock { Text = StatusLine(g, installed), FontSize = 12,
                Foreground = (Brush)FindResource(g.Access.CanPlay ? "Muted" : "Danger"), Margin = new Thickness(20, 2, 0, 0) });
            row.Child = stack;
            // Clicking rebuilds the list first so the highlight moves, then selects the game.
            row.MouseLeftButtonUp += (_, _) =>
            {
                _sel = g;
                BuildList();
                Select(g);
            };
            GameList.Children.Add(row);
        }
        // With no games, the empty text replaces the detail pane.
        EmptyText.Visibility = _games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Detail.Visibility = _games.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    static string StatusLine(GameInfo g, bool installed)
    {
        // Order matters. A blocked game whose code is "not-started" falls through to the beta
        // branch, so an unstarted beta shows its duration in days rather than "locked".
        if (g.KillSwitch && !g.Access.CanPlay) return Loc.S("lib.locked");
        if (!g.Access.CanPlay && g.Access.Code != "not-started") return Loc.S("lib.locked");
        if (g.Access.Type == "beta")
        {
            // An unset DurationDays is shown as 0 days.
            if (g.Access.FirstStartAt is null) return Loc.F("lib.betaNotStarted", g.Access.DurationDays ?? 0);
            return Loc.F("lib.betaLeft", AppState.Duration(g.Access.RemainingSeconds ?? 0));
        }
        return installed ? Loc.S("lib.play") : Loc.S("lib.install");
    }

    async void Select(GameInfo? g)
    {
        // Unsubscribing before rebinding stops the previous game's progress from redrawing the
        // pane and avoids attaching Render twice.
        if (_op is not null) _op.Changed -= Render;
        _op = g is null ? null : GameOps.Get(g.Slug);
        if (_op is not null) _op.Changed += Render;
        Render();
        // After the media check completes, the list and pane are redrawn only if it reported true
        // and the user has not picked another game while it ran.
        if (g is not null && await HandballMedia.EnsureAsync(g) && ReferenceEquals(_sel, g))
        {
            BuildList();
            Render();
        }
    }

    /// <summary>
    /// Uses the channel name saved for the slug, falls back to the game's first channel, and
    /// returns null when the game has none.
    /// </summary>
    ChannelInfo? CurrentChannel(GameInfo g)
    {
        var name = AppState.Channel(g.Slug);
        return g.Channels.FirstOrDefault(c => c.Name == name) ?? g.Channels.FirstOrDefault();
    }

    void Render()
    {
        var g = _sel;
        // With nothing selected, the pane is left as it was.
        if (g is null) return;
        // The operation is fetched fresh by slug rather than read from _op.
        var op = GameOps.Get(g.Slug);
        var dir = AppState.InstallDir(g.Slug);
        var st = InstallEngine.LoadState(dir);
        var ch = CurrentChannel(g);
        var accent = GamePresentation.Accent(g);

        GameName.Text = g.Name.ToUpperInvariant();
        // Without a logo, only the "unparteiisch" slug has a built-in wordmark; every other game
        // falls back to the text name.
        var wordmark = GamePresentation.Logo(g)
            ?? (g.Slug == "unparteiisch" ? (ImageSource)FindResource("UnparteiischWordmark") : null);
        GameWordmark.Source = wordmark;
        GameWordmark.Height = g.Slug == "get-the-couch-upstairs" ? 154 : 68;
        GameWordmark.MaxWidth = g.Slug == "get-the-couch-upstairs" ? 330 : 540;
        GameWordmark.Visibility = wordmark is not null ? Visibility.Visible : Visibility.Collapsed;
        FallbackWordmark.Visibility = wordmark is not null ? Visibility.Collapsed : Visibility.Visible;

        HeroArt.Source = GamePresentation.Art(g);
        PitchDecoration.Visibility = g.Slug == "unparteiisch" ? Visibility.Visible : Visibility.Collapsed;

        GameName.FontFamily = new FontFamily(g.Slug == "bully" ? "Bahnschrift SemiCondensed" : "Segoe UI");
        GameName.FontStyle = g.Slug == "bully" ? FontStyles.Italic : FontStyles.Normal;
        WordmarkAccent.Background = new SolidColorBrush(accent);
        GameName.Foreground = g.Slug == "bully" ? new SolidColorBrush(accent) : (Brush)FindResource("Text");
        ActionBtn.Background = new SolidColorBrush(accent);
        ActionBtn.Foreground = new SolidColorBrush(Color.FromRgb(5, 15, 24));
        GalleryImages.Children.Clear();
        // Gallery images come from HandballMedia for "handball", from two packed assets for
        // "unparteiisch", and are empty otherwise, which hides the gallery section.
        IReadOnlyList<ImageSource> gallery = g.Slug == "handball"
            ? HandballMedia.Gallery(g)
            : g.Slug == "unparteiisch" ? [
                new BitmapImage(new Uri("pack://application:,,,/LanveNex;component/Assets/Games/unparteiisch-stadium.png")),
                new BitmapImage(new Uri("pack://application:,,,/LanveNex;component/Assets/Games/unparteiisch-match.png"))]
            : Array.Empty<ImageSource>();
        foreach (var source in gallery)
        {
            var image = new Image { Source = source, Stretch = System.Windows.Media.Stretch.UniformToFill, Height = 150 };
            if (g.Slug == "handball")
            {
                image.Cursor = Cursors.Hand; image.ToolTip = Loc.I.Lang == "en" ? "View full screenshot" : "Spielaufnahme vergrößern";
                image.MouseLeftButtonUp += (_, _) =>
                {
                    // Clicking does nothing until HandballMedia reports a hero image for the game.
                    if (HandballMedia.Hero(g) is null) return;
                    // The dialog is capped at 90% of the work area. For example, on a
                    // 1366-pixel-wide work area the width becomes min(1280, 1229.4) = 1229.4.
                    var window = new Window { Title = Loc.I.Lang == "en" ? "Handball PC – game screenshot" : "Handball PC – Spielaufnahme", Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner, Width = Math.Min(1280, SystemParameters.WorkArea.Width * .9), Height = Math.Min(780, SystemParameters.WorkArea.Height * .9), Background = Brushes.Black, Content = new Image { Source = source, Stretch = System.Windows.Media.Stretch.Uniform } };
                    window.ShowDialog();
                };
            }
            GalleryImages.Children.Add(new Border { Margin = new Thickness(0, 0, 12, 12), CornerRadius = new CornerRadius(10),
                ClipToBounds = true, Child = image });
        }
        Gallery.Visibility = GalleryImages.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        GalleryTitle.Text = Loc.I.Lang == "en" ? "Inside the game" : "Ein Blick ins Spiel";
        GameTagline.Text = g.Tagline;
        Description.Text = g.Description;
        // The hero top colour is the accent darkened to 28% per channel. For example, accent
        // (200,100,50) becomes (56,28,14).
        HeroTop.Color = Color.FromArgb(255, (byte)(accent.R * 0.28), (byte)(accent.G * 0.28), (byte)(accent.B * 0.28));

        Pills.Children.Clear();
        var a = g.Access;
        var typeText = (a.Type ?? "").ToUpperInvariant();
        // Checks run in order: a playable beta not yet started shows its duration plus the end
        // date if one is set. A started playable beta shows the time left. Any other game with an
        // end date shows the date and time, or "locked". Otherwise it shows "unlimited" or
        // "locked".
        var access = a.Type == "beta" && a.FirstStartAt is null && a.CanPlay
            ? Loc.F("lib.betaNotStarted", a.DurationDays ?? 0) + (a.EndsAt is { } e ? " · " + Loc.F("lib.betaUntil", e.LocalDateTime.ToString("dd.MM.yyyy")) : "")
            : a.Type == "beta" && a.CanPlay ? Loc.F("lib.betaLeft", AppState.Duration(a.RemainingSeconds ?? 0))
            : a.EndsAt is { } end2 ? (a.CanPlay ? Loc.F("lib.betaUntil", end2.LocalDateTime.ToString("dd.MM.yyyy HH:mm")) : Loc.S("lib.locked"))
            : a.CanPlay ? Loc.S("lib.unlimited") : Loc.S("lib.locked");
        Pills.Children.Add(Pill(typeText, "Lime", "LimeSoft"));
        Pills.Children.Add(Pill(access, a.CanPlay ? "Text" : "Danger", a.CanPlay ? "Panel2" : "DangerSoft"));
        // The update pill needs an installed state and a channel version, and compares build ids
        // as strings. It reads "required" when the channel has a MinVersion.
        if (st is not null && ch?.Version is not null && st.BuildId != ch.BuildId?.ToString())
            Pills.Children.Add(Pill(ch.MinVersion is not null ? Loc.S("lib.updateRequired") : Loc.S("lib.updateAvailable"),
                "Warn", "WarnSoft"));

        // The message box appears only when the game is blocked for a reason other than
        // "not-started". A kill switch shows its own message, otherwise the code is translated by
        // AccessText.
        var accessMsg = !a.CanPlay && a.Code != "not-started"
            ? (g.KillSwitch ? g.KillMessage ?? Loc.S("lib.locked") : AccessText(a.Code))
            : null;
        AccessMsg.Visibility = accessMsg is null ? Visibility.Collapsed : Visibility.Visible;
        AccessMsgText.Text = accessMsg ?? "";
        AccessMsg.Background = (Brush)FindResource("DangerSoft");
        AccessMsg.BorderBrush = (Brush)FindResource("Danger");
        AccessMsgText.Foreground = new SolidColorBrush(Color.FromRgb(255, 194, 196));

        Channels.Children.Clear();
        foreach (var c in g.Channels)
        {
            // Channel buttons are disabled while any operation runs on this game, so the channel
            // cannot change mid-install. IsChecked is set before the Checked handler is attached,
            // so building the buttons does not save anything.
            var rb = new RadioButton
            {
                Content = c.Name.ToUpperInvariant(),
                Style = (Style)FindResource("Seg"),
                GroupName = "ch-" + g.Slug,
                IsChecked = c == ch,
                IsEnabled = op.Kind == OpKind.None
            };
            var name = c.Name;
            // Choosing a channel persists it immediately, redraws, and repeats the media check for
            // the game.
            rb.Checked += async (_, _) =>
            {
                AppState.Settings.Channels[g.Slug] = name;
                AppState.Save();
                Render();
                if (await HandballMedia.EnsureAsync(g) && ReferenceEquals(_sel, g))
                {
                    BuildList();
                    Render();
                }
            };
            Channels.Children.Add(rb);
        }
        // The channel row is shown only when there is more than one channel to choose from.
        ChannelRow.Visibility = g.Channels.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        // An installed game shows its version, with an arrow to the channel version when they
        // differ. Otherwise only the available version is shown, or nothing.
        VersionText.Text = st is not null
            ? Loc.F("lib.installed", st.Version) + (ch?.Version is not null && ch.Version != st.Version ? "   →   " + Loc.F("lib.available", ch.Version) : "")
            : ch?.Version is not null
                ? Loc.F("lib.available", ch.Version)
                : "";
        SizeText.Text = ch?.Version is not null ? Loc.F("lib.size", AppState.Bytes(ch.Size), AppState.Bytes(ch.DownloadSize)) : "";
        NotesText.Text = string.IsNullOrWhiteSpace(ch?.Notes) ? "–" : ch.Notes!;

        GameNews.Children.Clear();
        // Only global news (no game) or news for this slug is listed, capped at four entries.
        foreach (var n in _news.Where(n => n.Game is null || n.Game == g.Slug).Take(4))
        {
            var item = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            item.Children.Add(new System.Windows.Controls.TextBlock { Text = (n.Kind == "patch" ? Loc.S("news.patch") + " · " : "") + n.PublishedAt.LocalDateTime.ToString("dd.MM.yyyy"),
                FontSize = 11, Foreground = (Brush)FindResource("Dim"), FontWeight = FontWeights.Bold });
            item.Children.Add(new System.Windows.Controls.TextBlock { Text = n.Title, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold });
            // Bodies longer than 220 characters are cut to 220 and given an ellipsis.
            item.Children.Add(new System.Windows.Controls.TextBlock { Text = n.Body.Length > 220 ? n.Body[..220] + " …" : n.Body,
                Style = (Style)FindResource("MutedText"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
            GameNews.Children.Add(item);
        }
        if (GameNews.Children.Count == 0) GameNews.Children.Add(new System.Windows.Controls.TextBlock { Text = Loc.S("news.empty"), Style = (Style)FindResource("MutedText") });

        var busy = op.Kind != OpKind.None;
        // An update is detected by comparing build ids, not version strings.
        var updateAvailable = st is not null && ch?.BuildId is not null && st.BuildId != ch.BuildId.ToString();
        (string label, bool enabled) action;
        // The first matching case wins. A transfer shows integer percent, e.g. 350 of 1000 bytes
        // gives "35 %", or "…" while the total is unknown. Locked, missing build, install and
        // update come next. Play is enabled only when access allows it.
        if (op.Kind == OpKind.Running) action = (Loc.S("lib.running"), false);
        else if (op.Kind == OpKind.Starting) action = (Loc.S("lib.starting"), false);
        else if (op.Kind is OpKind.Install or OpKind.Repair or OpKind.Queued)
            action = (op.Progress is { BytesTotal: > 0 } p ? $"{p.BytesDone * 100 / p.BytesTotal} %" : "…", false);
        else if (!a.CanPlay && a.Code != "not-started") action = (Loc.S("lib.locked"), false);
        else if (ch?.BuildId is null) action = (Loc.S("lib.noBuild"), false);
        else if (st is null) action = (Loc.S("lib.install"), true);
        else if (updateAvailable) action = (Loc.S("lib.update"), true);
        else action = (Loc.S("lib.play"), a.CanPlay);

        ActionBtn.Content = action.label;
        ActionBtn.IsEnabled = action.enabled;
        // While a transfer is active, the progress panel replaces the info panel.
        ProgressPanel.Visibility = op.Kind is OpKind.Install or OpKind.Repair or OpKind.Queued ? Visibility.Visible : Visibility.Collapsed;
        InfoPanel.Visibility = ProgressPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (op.Progress is { } pr)
        {
            // Progress is the fraction of bytes done, between 0 and 1, and 0 while the total is
            // unknown.
            Progress.Value = pr.BytesTotal > 0 ? (double)pr.BytesDone / pr.BytesTotal : 0;
            // The phase label is looked up as "lib.phase." followed by the phase name.
            ProgressText.Text = Loc.S("lib.phase." + pr.Phase) + (pr.BytesTotal > 0 ? "  " + AppState.Bytes(pr.BytesDone) + " / " + AppState.Bytes(pr.BytesTotal) : "");
            // Speed is appended only during the download phase.
            var speed = pr.BytesPerSecond > 0 && pr.Phase == InstallPhase.Downloading ? " · " + AppState.Bytes((long)pr.BytesPerSecond) + "/s" : "";
            ProgressSub.Text = $"{pr.FilesDone}/{pr.FilesTotal}{speed}  {pr.CurrentFile}";
        }
        // Repair and uninstall need an installed state and an idle game. The folder button only
        // needs the directory to exist, and cancel needs a cancellation source on the operation.
        RepairBtn.IsEnabled = st is not null && !busy;
        UninstallBtn.IsEnabled = st is not null && !busy;
        FolderBtn.IsEnabled = Directory.Exists(dir);
        CancelBtn.IsEnabled = op.Cts is not null;
    }

    /// <summary>
    /// Unknown codes are shown as the raw code string.
    /// </summary>
    static string AccessText(string code) => code switch
    {
        "expired" => Loc.I.Lang == "en" ? "Your beta access has expired." : "Dein Beta-Zugang ist abgelaufen.",
        "revoked" => Loc.I.Lang == "en" ? "Your access was revoked." : "Dein Zugang wurde entzogen.",
        "banned" => Loc.I.Lang == "en" ? "This account is banned." : "Dieses Konto ist gesperrt.",
        "unverified" => Loc.I.Lang == "en" ? "Please confirm your email." : "Bitte bestätige deine E-Mail.",
        "none" => Loc.S("lib.empty"),
        _ => code
    };

    /// <summary>
    /// The border uses the Line2 brush for "Text" pills, and otherwise the same brush as the text.
    /// </summary>
    Border Pill(string text, string fg, string bg) => new()
    {
        Style = (Style)FindResource("Pill"),
        Background = (Brush)FindResource(bg),
        Margin = new Thickness(0, 0, 8, 0),
        BorderBrush = (Brush)FindResource(fg == "Text" ? "Line2" : fg),
        Child = new System.Windows.Controls.TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource(fg) }
    };

    async void Action_Click(object s, RoutedEventArgs e)
    {
        var g = _sel;
        if (g is null) return;
        var ch = CurrentChannel(g);
        if (ch is null) return;
        var st = InstallEngine.LoadState(AppState.InstallDir(g.Slug));
        // Installing covers both a fresh install and an update: it runs whenever no state exists
        // or the installed build id differs from the channel's.
        if (st is null || st.BuildId != ch.BuildId?.ToString()) await GameOps.InstallAsync(g, ch);
        else await GameOps.PlayAsync(g, ch);
    }

    /// <summary>
    /// Cancels through the operation tracked by Select for the selected game.
    /// </summary>
    void Cancel_Click(object s, RoutedEventArgs e) => _op?.Cts?.Cancel();

    async void Repair_Click(object s, RoutedEventArgs e)
    {
        var g = _sel;
        var ch = g is null ? null : CurrentChannel(g);
        // Repair reuses the install path with the repair flag.
        if (g is not null && ch is not null) await GameOps.InstallAsync(g, ch, repair: true);
    }

    void Folder_Click(object s, RoutedEventArgs e)
    {
        var g = _sel;
        if (g is not null && Directory.Exists(AppState.InstallDir(g.Slug)))
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppState.InstallDir(g.Slug) + "\"") { UseShellExecute = true });
    }

    async void Uninstall_Click(object s, RoutedEventArgs e)
    {
        var g = _sel;
        if (g is null) return;
        if (!await MainWindow.Instance.Confirm(Loc.S("lib.uninstall"), Loc.F("lib.uninstallConfirm", g.Name), Loc.S("lib.uninstall"), true)) return;
        // Uninstall runs on the thread pool and errors are shown in a dialog; the list and pane
        // are redrawn either way.
        try { await Task.Run(() => InstallEngine.Uninstall(AppState.InstallDir(g.Slug))); }
        catch (Exception ex) { await MainWindow.Instance.Error(ex.Message); }
        BuildList();
        Render();
    }

    async void Report_Click(object s, RoutedEventArgs e)
    {
        var g = _sel;
        if (g is null) return;
        var dir = AppState.InstallDir(g.Slug);
        var st = InstallEngine.LoadState(dir);
        // Without an install state, the executable name is assumed to be the slug plus ".exe".
        var manifest = st?.Manifest ?? new BuildManifest { Executable = g.Slug + ".exe" };
        // The report is offered with force set and an empty version when nothing is installed.
        await GameOps.OfferCrashReportAsync(g, st?.Version ?? "", ManualExit(dir, manifest), force: true);
    }

    /// <summary>
    /// Builds an exit record from files on disk. For executable "Game.exe" it searches
    /// dir\Game\Saved, dir\Saved and LocalAppData\Game\Saved.
    /// </summary>
    static GameExit ManualExit(string dir, BuildManifest m)
    {
        var exe = Path.GetFileNameWithoutExtension(m.Executable);
        string? crash = null, log = null;
        var latest = DateTime.MinValue;
        var latestLog = DateTime.MinValue;
        foreach (var saved in new[] { Path.Combine(dir, exe, "Saved"), Path.Combine(dir, "Saved"),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), exe, "Saved") })
        {
            var crashes = Path.Combine(saved, "Crashes");
            // Keeps the newest crash folder across all three locations by last write time.
            if (Directory.Exists(crashes)) foreach (var c in Directory.GetDirectories(crashes))
            {
                var t = Directory.GetLastWriteTimeUtc(c);
                if (t > latest) { latest = t; crash = c; }
            }
            var logs = Path.Combine(saved, "Logs");
            // Keeps the newest .log file across all locations, independently of the crash folder.
            if (Directory.Exists(logs)) foreach (var l in Directory.GetFiles(logs, "*.log"))
            {
                var t = File.GetLastWriteTimeUtc(l);
                if (t > latestLog) { latestLog = t; log = l; }
            }
        }
        // A crash folder is attached only if it was written within the last 24 hours; the newest
        // log is attached regardless.
        return new GameExit(0, TimeSpan.Zero, false, latest > DateTime.UtcNow.AddDays(-1) ? crash : null, log);
    }

    /// <summary>
    /// Enter in the key box redeems, like the button.
    /// </summary>
    void KeyBox_KeyDown(object s, KeyEventArgs e) { if (e.Key == Key.Return) Redeem_Click(s, e); }

    async void Redeem_Click(object s, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        // Keys shorter than eight characters after trimming are ignored without a message.
        if (key.Length < 8) return;
        try
        {
            var (slug, name) = await AppState.Client.RedeemAsync(key);
            KeyBox.Text = "";
            MainWindow.Instance.ShowToast(Loc.F("lib.redeemed", name), false);
            // The placeholder carrying only the slug makes LoadAsync select the newly redeemed
            // game.
            _sel = new GameInfo { Slug = slug };
            await LoadAsync();
        }
        catch (HubApiException ex) { await MainWindow.Instance.Error(ex.Message); }
        catch (Exception ex) { await MainWindow.Instance.Error(ex.Message); }
    }

    private void Detail_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 650 pixels, the gap and third column collapse and the news card moves under the
        // info card with a top margin.
        var narrow = Detail.ActualWidth < 650;
        InfoCards.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        InfoCards.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 20);
        InfoCards.ColumnDefinitions[2].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(NewsCard, narrow ? 0 : 2);
        Grid.SetRow(NewsCard, narrow ? 1 : 0);
        NewsCard.Margin = narrow ? new Thickness(0, 16, 0, 0) : new Thickness(0);
    }
}
