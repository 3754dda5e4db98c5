/*
 * Shows each playable game's challenges as cards. On load, it fetches the library and adds one
 * segmented radio button per game that can be played; checking a button sets `_game` and loads
 * that game's challenges into `List`. Each card shows the challenge state and stats, a play button
 * and a leaderboard button, and finishing a play reloads the cards. Library change notifications
 * also reload the current game while the view is loaded, and a reply that arrives after the
 * selected tab has changed is dropped.
 */
using System.Windows;
using System.Windows.Controls;
using GalvoLor.Launcher.Core;
using GalvoLor.Launcher.Services;
using L = GalvoLor.Launcher.Services.Loc;

namespace GalvoLor.Launcher.Views;

/// <summary>Herausforderungen: pro Spiel die Challenges mit Karte, Rangliste und „Spielen".</summary>
public partial class ChallengesView : UserControl
{
    /// <summary>
    /// The game whose challenges are shown, set by the tab handlers; `LoadAsync` does nothing while
    /// it is still null.
    /// </summary>
    private GameInfo? _game;
    private List<GameInfo> _games = new();
    public ChallengesView()
    {
        InitializeComponent();
        // `Children.Clear` in `LoadGamesAsync` keeps the tabs from doubling if `Loaded` fires
        // again.
        Loaded += async (_, _) => await LoadGamesAsync();
        // The reload goes through the dispatcher so it runs on the UI thread, and `IsLoaded` skips
        // it while the view is not shown.
        GameOps.LibraryChanged += () => Dispatcher.BeginInvoke(async () => { if (IsLoaded) await LoadAsync(); });
    }
    private async Task LoadGamesAsync()
    {
        // Only games whose access allows play get a tab; if the request fails, a toast is shown
        // and the existing tabs stay untouched.
        try { var all = await AppState.Client.LibraryAsync(); _games = all.Where(g => g.Access.CanPlay).ToList(); }
        catch (Exception ex) { MainWindow.Instance.ShowToast(ex.Message, true); return; }
        GameTabs.Children.Clear();
        foreach (var g in _games)
        {
            var rb = new RadioButton { Content = g.Name, Style = (Style)FindResource("Seg"), GroupName = "ch-game" };
            rb.Checked += async (_, _) => { _game = g; await LoadAsync(); };
            GameTabs.Children.Add(rb);
        }
        // Checking the first tab raises its `Checked` handler, which selects that game and loads
        // its challenges.
        if (_games.Count > 0) ((RadioButton)GameTabs.Children[0]).IsChecked = true;
    }

    /// <summary>Wert eines Ergebnisses: „grade" mit vorhandener Note → Note, sonst Punkte.</summary>
    private static string Value(ChallengeInfo c, ChallengeScore? s)
        => s == null ? L.S("ch.noResult")
            : c.Metric == "grade" && s.Grade is { } grade ? L.F("ch.grade", grade.ToString("0.0"))
            : L.F("ch.points", (s.Score ?? 0).ToString("0"));

    private async Task LoadAsync()
    {
        if (_game == null) return;
        // Captures the selected game before awaiting so the reply can be matched against the
        // selection afterwards.
        var requested = _game;
        List<ChallengeInfo> list;
        try { list = await OnlineApi.ChallengesAsync(AppState.Client, requested.Slug); }
        catch (Exception ex) { MainWindow.Instance.ShowToast(ex.Message, true); return; }
        // A reply for a tab that is no longer selected is dropped; that tab's own load draws the
        // cards.
        if (requested != _game) return;
        List.Children.Clear();
        // The empty hint is visible only for a game with no challenges at all.
        EmptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var now = DateTimeOffset.UtcNow;
        foreach (var c in list)
        {
            var card = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 14) };
            // Active challenges get a stronger border to stand out from ended or upcoming ones.
            if (c.Active) card.BorderBrush = (System.Windows.Media.Brush)FindResource("Line2");
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // ---- links: Titel, Stand, Werte
            var left = new StackPanel();
            // Active challenges show the remaining time in whole seconds (ending in 90 minutes
            // passes 5400), started but inactive ones show ended, and the rest show their local
            // start time as day, month, hour and minute.
            string state = c.Active ? L.F("ch.left", AppState.Duration((long)(c.EndsAt - now).TotalSeconds))
                : now >= c.StartsAt ? L.S("ch.ended") : L.F("ch.startsIn", c.StartsAt.LocalDateTime.ToString("dd.MM. HH:mm"));
            left.Children.Add(new TextBlock { Text = state.ToUpperInvariant() + "  ·  " + L.S("ch.metric." + c.Metric),
                FontSize = 11, FontWeight = FontWeights.Bold, Foreground = (System.Windows.Media.Brush)FindResource(c.Active ? "Lime" : "Dim") });
            left.Children.Add(new TextBlock { Text = c.Title, Style = (Style)FindResource("H2"), FontSize = 22, Margin = new Thickness(0, 4, 0, 4) });
            if (!string.IsNullOrWhiteSpace(c.Description))
                left.Children.Add(new TextBlock { Text = c.Description, Style = (Style)FindResource("MutedText"), Margin = new Thickness(0, 0, 0, 10) });
            var stats = new WrapPanel();
            stats.Children.Add(Stat(L.F("ch.best", Value(c, c.Best))));
            // The rank pill appears only when a rank exists and pairs it with the participant
            // count.
            if (c.Rank is { } r) stats.Children.Add(Stat(L.F("ch.rank", r, c.Participants)));
            // A null `AttemptsLeft` is shown as unlimited.
            stats.Children.Add(Stat(L.F("ch.attempts", c.AttemptsLeft?.ToString() ?? L.S("ch.unlimited"))));
            left.Children.Add(stats);
            row.Children.Add(left);
            // ---- rechts: Aktionen
            var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0) };
            var play = new Button { Content = L.S("ch.play"), Style = (Style)FindResource("Play"), Height = 46, MinWidth = 180, FontSize = 18,
                IsEnabled = c.Active && c.AttemptsLeft != 0 && GameOps.Get(_game.Slug).Kind == OpKind.None };
            // Copies the game so the click uses the game this card was built for, even after a tab
            // switch.
            var game = _game;
            play.Click += async (_, _) =>
            {
                var st = InstallEngine.LoadState(AppState.InstallDir(game.Slug));
                // Uses the channel remembered for the game, or else the game's first channel.
                var chl = game.Channels.FirstOrDefault(x => x.Name == AppState.Channel(game.Slug)) ?? game.Channels.FirstOrDefault();
                if (st == null) { await MainWindow.Instance.Error(L.S("lobby.notInstalled")); return; }
                // A build mismatch blocks play only when the channel reports a build id; without a
                // channel the install check alone applies.
                if (chl is not null && chl.BuildId is not null && st.BuildId != chl.BuildId.ToString())
                    { await MainWindow.Instance.Error(L.S("lobby.updateFirst")); return; }
                // Disabled so a second click cannot start another run while this one is in
                // progress.
                play.IsEnabled = false;
                // Falls back to the channel name "beta" when the game has no channels.
                await GameOps.PlayChallengeAsync(game, chl?.Name ?? "beta", c.Id);
                // Rebuilding the cards refreshes best result, rank, attempts and the play button's
                // state.
                await LoadAsync();
            };
            right.Children.Add(play);
            var board = new Button { Content = L.S("ch.board"), Style = (Style)FindResource("Ghost"), Margin = new Thickness(0, 8, 0, 0) };
            board.Click += async (_, _) => await ShowBoardAsync(c);
            right.Children.Add(board);
            // The action column is auto-sized, so the text column takes the remaining width.
            Grid.SetColumn(right, 1);
            row.Children.Add(right);
            card.Child = row;
            List.Children.Add(card);
        }
    }

    /// <summary>
    /// A small pill holding one stat line, used for best result, rank and attempts.
    /// </summary>
    private Border Stat(string text)
        => new() { Style = (Style)FindResource("Pill"), Margin = new Thickness(0, 0, 8, 0),
            Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold } };

    /// <summary>Top 20 der Rangliste im Dialog + eigene Platzierung unten.</summary>
    private async Task ShowBoardAsync(ChallengeInfo c)
    {
        Leaderboard lb;
        try { lb = await OnlineApi.LeaderboardAsync(AppState.Client, c.Id); }
        catch (Exception ex) { await MainWindow.Instance.Error(ex.Message); return; }
        var stack = new StackPanel();
        // At most 20 rows; the player's own row is drawn lime and bold.
        foreach (var r in lb.Top.Take(20))
        {
            var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // Wraps the row's score and grade in a temporary `ChallengeScore` so `Value` formats
            // it like the card stats.
            var val = new TextBlock { Text = Value(c, new() { Score = r.Score, Grade = r.Grade }), FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource(r.Me ? "Lime" : "Text") };
            DockPanel.SetDock(val, Dock.Right); line.Children.Add(val);
            line.Children.Add(new TextBlock { Text = r.Rank + ".  " + r.Name,
                Foreground = (System.Windows.Media.Brush)FindResource(r.Me ? "Lime" : "Text"),
                FontWeight = r.Me ? FontWeights.Bold : FontWeights.Normal });
            stack.Children.Add(line);
        }
        if (lb.Top.Count == 0) stack.Children.Add(new TextBlock { Text = L.S("ch.noResult"), Style = (Style)FindResource("MutedText") });
        // With an own rank of 25, an extra lime line is added below the top 20, while rank 7 is
        // already highlighted in the list.
        if (lb.Mine is { } mine && mine.Rank > 20)   // nur dann separat – sonst steht der Eintrag schon oben
            stack.Children.Add(new TextBlock { Text = $"…  {mine.Rank}.  {mine.Name}   {Value(c, new() { Score = mine.Score, Grade = mine.Grade })}",
                Foreground = (System.Windows.Media.Brush)FindResource("Lime"), Margin = new Thickness(0, 8, 0, 0) });
        // The dialog gets an empty message and the built stack as its content.
        await MainWindow.Instance.Dialog(L.S("ch.board") + " – " + c.Title, "", stack);
    }
}
