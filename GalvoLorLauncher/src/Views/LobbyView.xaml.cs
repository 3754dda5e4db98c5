/*
 * Lobby screen of the launcher. It loads the playable games as tabs, shows the selected game's
 * lobbies as cards, and switches to the room view once a lobby is known. Create, join by card,
 * join by six-character code and join by invite code all run inside Act. Each one only sets
 * _lobbyId and resets the chat state; the forced poll that Act runs afterward loads the room. The
 * timer started in the constructor keeps polling. Ready and Start first compare the local install
 * with the build of the lobby's channel, and Leave clears the lobby and reloads the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GalvoLor.Launcher.Core;
using GalvoLor.Launcher.Services;
using GalvoLor.Shared;

namespace GalvoLor.Launcher.Views;

public partial class LobbyView : UserControl
{
    /// <summary>
    /// Holds only games whose access allows play; MaybeStartMatch and CheckInstalled look up the
    /// lobby's game here by slug.
    /// </summary>
    List<GameInfo> _games = [];
    GameInfo? _game;
    /// <summary>
    /// Can be set while _lobby is still null, i.e. after joining but before the first poll has
    /// loaded the detail.
    /// </summary>
    Guid? _lobbyId;
    LobbyDetail? _lobby;
    /// <summary>
    /// The chat cursor; it is reset to 0 whenever a different lobby is entered, so that lobby's
    /// messages show from the start.
    /// </summary>
    long _lastMessageId;
    /// <summary>
    /// Starts at -1 so that a lobby's first match number, even 0, counts as not yet started.
    /// </summary>
    int _startedMatch = -1;
    bool _busy;
    string _status = "";
    /// <summary>
    /// Counts poll calls; PollAsync uses it to space out list refreshes.
    /// </summary>
    int _tick;
    readonly System.Windows.Threading.DispatcherTimer _timer =
        new() { Interval = TimeSpan.FromSeconds(1.5) };

    public Guid? CurrentLobbyId => _lobbyId;

    /// <summary>
    /// Tritt der Lobby mit dem Code aus einer Einladung bei.
    /// </summary>
    public async Task JoinByCodeAsync(string code)
    {
        // An invite can arrive before the view has loaded, so the games are loaded first;
        // otherwise the room could not find its game.
        if (_games.Count == 0)
            await LoadGamesAsync();
        await Act(async () =>
        {
            // The cursor and chat are reset before the forced poll, so the joined lobby's messages
            // appear from the start.
            _lobbyId = await OnlineApi.JoinLobbyByCodeAsync(AppState.Client, code);
            _lastMessageId = 0;
            Chat.Children.Clear();
        });
    }

    public LobbyView()
    {
        InitializeComponent();
        // Loaded can fire more than once; games load again only while the list is still empty,
        // e.g. after a failed load.
        Loaded += async (_, _) =>
        {
            if (_games.Count == 0)
                await LoadGamesAsync();
        };
        _timer.Tick += async (_, _) => await PollAsync();
        _timer.Start();
        // A language change redraws the room; the lobby cards are not redrawn here.
        Loc.I.PropertyChanged += (_, _) => RenderRoom();
    }

    async Task LoadGamesAsync()
    {
        try
        {
            var all = await AppState.Client.LibraryAsync();
            // Only games whose Access.CanPlay is true get a tab.
            _games = all.Where(g => g.Access.CanPlay).ToList();
        }
        catch (Exception ex)
        {
            MainWindow.Instance.ShowToast(ex.Message, true);
            return;
        }
        GameTabs.Children.Clear();
        foreach (var g in _games)
        {
            var rb = new RadioButton { Content = g.Name, Style = (Style)FindResource("Seg"), GroupName = "lobby-game" };
            rb.Checked += async (_, _) =>
            {
                _game = g;
                await RefreshListAsync();
            };
            GameTabs.Children.Add(rb);
        }
        // Checking the first tab fires its Checked handler, which selects that game and loads its
        // lobbies.
        if (_games.Count == 0)
            EmptyText.Text = Loc.S("lobby.noGame");
        else
            ((RadioButton)GameTabs.Children[0]).IsChecked = true;
    }

    // ------------------------------------------------------- Ansichten --
    async Task RefreshListAsync()
    {
        if (_game == null) return;
        try
        {
            var (list, mine) = await OnlineApi.LobbiesAsync(AppState.Client, _game.Slug);
            // Gehört schon eine Lobby uns, springen wir direkt in den Raum.
            if (mine != null && mine != _lobbyId)
            {
                _lobbyId = mine;
                _lobby = null;
                _lastMessageId = 0;
                Chat.Children.Clear();
                await PollAsync();
                return;
            }
            // While in a lobby the list is not redrawn; PollAsync handles the room.
            if (_lobbyId != null) return; // wir sind drin, der Poller regelt's

            LobbyCards.Children.Clear();
            // Closed lobbies are not shown as cards.
            foreach (var l in list.Where(l => l.State != "Closed"))
                LobbyCards.Children.Add(Card(l));
            EmptyText.Visibility = LobbyCards.Children.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            ShowRoom(false);
        }
        catch (Exception ex)
        {
            MainWindow.Instance.ShowToast(ex.Message, true);
        }
    }

    Border Card(LobbyListItem l)
    {
        var card = new Border
        {
            Style = (Style)FindResource("Card"),
            Width = 300,
            Margin = new Thickness(0, 0, 14, 14),
            Padding = new Thickness(18),
        };
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Text = l.Name,
            Style = (Style)FindResource("H2"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        });
        sp.Children.Add(new TextBlock
        {
            Text = $"{l.Host} · {Loc.F("lobby.players", l.Members, l.MaxPlayers)} · {Loc.S("lobby.state."+l.State)}",
            Style = (Style)FindResource("MutedText"),
            FontSize = 13,
            Margin = new Thickness(0, 4, 0, 12),
        });
        var btn = new Button
        {
            Content = Loc.S("lobby.join"),
            Style = (Style)FindResource("Primary"),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = l.State == "Open" && l.Members < l.MaxPlayers,
        };
        btn.Click += async (_, _) =>
        {
            await Act(async () =>
            {
                _lobbyId = await OnlineApi.JoinLobbyAsync(AppState.Client, l.Id);
                _lastMessageId = 0;
                Chat.Children.Clear();
            });
        };
        sp.Children.Add(btn);
        card.Child = sp;
        return card;
    }

    void ShowRoom(bool room)
    {
        RoomPanel.Visibility = room ? Visibility.Visible : Visibility.Collapsed;
        ListPanel.Visibility = room ? Visibility.Collapsed : Visibility.Visible;
        ListActions.Visibility = room ? Visibility.Collapsed : Visibility.Visible;
        // Game tabs are locked while in a room, so the selected game stays fixed until leaving.
        GameTabs.IsEnabled = !room;
    }

    // ---------------------------------------------------------- Dialoge --
    async void Invite_Click(object s, RoutedEventArgs e)
    {
        if (_lobby == null) return;
        // The poll or a leave may clear _lobby while the dialog is built or open; this lobby stays.
        var lobby = _lobby;
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = Loc.S("lobby.invite"), Margin = new Thickness(0, 0, 0, 10) });
        await SocialService.SyncAsync();
        // After the sync, the list keeps friends who are not offline and are not already members;
        // if there is no state, the list is empty.
        var online = (SocialService.State?.Friends ?? [])
            .Where(f => f.Presence != "offline" && lobby.Members.All(m => m.UserId != f.Person.UserId))
            .ToList();
        if (online.Count == 0)
            body.Children.Add(new TextBlock
            {
                Text = Loc.S("lobby.noFriendsOnline"),
                Style = (Style)FindResource("MutedText"),
            });
        foreach (var f in online)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var b = new Button
            {
                Content = Loc.S("fr.invite"),
                Style = (Style)FindResource("Primary"),
                Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
            };
            var uid = f.Person.UserId;
            b.Click += async (_, _) =>
            {
                try
                {
                    await SocialApi.InviteAsync(AppState.Client, uid, lobby.Id);
                    // The button is disabled only after the invite succeeds; after an error it
                    // stays usable for another try.
                    b.IsEnabled = false;
                    b.Content = Loc.S("fr.sent");
                }
                catch (HubApiException ex) { MainWindow.Instance.ShowToast(ex.Message, true); }
            };
            DockPanel.SetDock(b, Dock.Right);
            row.Children.Add(b);
            row.Children.Add(new TextBlock
            {
                Text = f.Person.Name,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
            });
            body.Children.Add(row);
        }

        await MainWindow.Instance.Dialog(Loc.S("lobby.invite"), "", body);
    }

    async void Create_Click(object s, RoutedEventArgs e)
    {
        if (_game == null) return;
        var name = new TextBox
        {
            Text = Loc.I.Lang == "en"
                ? $"{AppState.User?.DisplayName}'s lobby"
                : $"Lobby von {AppState.User?.DisplayName}",
            Margin = new Thickness(0, 0, 0, 12),
            MaxLength = 60,
        };
        var pub = new CheckBox { Content = Loc.S("lobby.public"), IsChecked = true };
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = Loc.S("lobby.name"), Style = (Style)FindResource("Label") });
        body.Children.Add(name);
        body.Children.Add(pub);
        var choice = await MainWindow.Instance.Dialog(
            Loc.S("lobby.create"), _game.Name, body,
            ("cancel", Loc.S("dlg.cancel"), "Ghost"),
            ("ok", Loc.S("lobby.create"), "Primary"));
        if (choice != "ok") return;
        await Act(async () =>
        {
            // Max players is fixed at 8, and the channel comes from the user's channel setting for
            // that game.
            _lobbyId = await OnlineApi.CreateLobbyAsync(AppState.Client, _game.Slug,
                name.Text.Trim(), pub.IsChecked == true, 8, AppState.Channel(_game.Slug));
            _lastMessageId = 0;
            Chat.Children.Clear();
        });
    }

    void CodeBox_KeyDown(object s, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) JoinCode_Click(s, e);
    }

    async void JoinCode_Click(object s, RoutedEventArgs e)
    {
        var code = CodeBox.Text.Trim();
        // Codes that are not exactly six characters after trimming are ignored without a message.
        if (code.Length != 6) return;
        await Act(async () =>
        {
            _lobbyId = await OnlineApi.JoinLobbyByCodeAsync(AppState.Client, code);
            _lastMessageId = 0;
            Chat.Children.Clear();
            CodeBox.Text = "";
        });
    }

    async void Ready_Click(object s, RoutedEventArgs e)
    {
        if (_lobby == null) return;
        var me = _lobby.Members.FirstOrDefault(m => m.UserId == AppState.User?.Id);
        // Vor dem Bereitmachen kurz prüfen, ob das Spiel überhaupt da ist.
        if (me?.Ready != true && !CheckInstalled()) return;
        // Sends the opposite of the current ready state; with no member entry it sends true.
        await Act(() => OnlineApi.SetReadyAsync(AppState.Client, _lobby.Id, me?.Ready != true));
    }

    /// <summary>
    /// Ist das Spiel der Lobby installiert, und passt der installierte Build
    /// zum Build des Lobby-Kanals?
    /// </summary>
    bool CheckInstalled()
    {
        var g = _games.FirstOrDefault(x => x.Slug == _lobby?.Game);
        // LoadState returning null, or no matching playable game, counts as not installed.
        var state = g == null ? null : InstallEngine.LoadState(AppState.InstallDir(g.Slug));
        if (state == null)
        {
            MainWindow.Instance.Error(Loc.S("lobby.notInstalled"));
            return false;
        }
        var ch = g!.Channels.FirstOrDefault(c => c.Name == _lobby!.Channel);
        // The build is compared only when the lobby's channel is found and has a BuildId;
        // otherwise any install passes.
        if (ch is { BuildId: not null } && state.BuildId != ch.BuildId.ToString())
        {
            MainWindow.Instance.Error(Loc.S("lobby.updateFirst"));
            return false;
        }
        return true;
    }

    async void Start_Click(object s, RoutedEventArgs e)
    {
        if (_lobby == null || !CheckInstalled()) return;
        // CheckInstalled returned true, so the game exists in _games and First finds it.
        var g = _games.First(x => x.Slug == _lobby!.Game);
        var state = InstallEngine.LoadState(AppState.InstallDir(g.Slug));
        // The installed version is sent along with the start request.
        await Act(() => OnlineApi.StartLobbyAsync(AppState.Client, _lobby!.Id, state!.Version));
    }

    async void Leave_Click(object s, RoutedEventArgs e)
    {
        if (_lobbyId is not { } id) return;
        await Act(async () =>
        {
            await OnlineApi.LeaveLobbyAsync(AppState.Client, id);
            _lobbyId = null;
            _lobby = null;
            _status = "";
        });
        // This runs whether or not the leave succeeded; if _lobbyId is still set, RefreshListAsync
        // only checks ownership and returns.
        await RefreshListAsync();
    }

    void Code_Click(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_lobby == null) return;
        try
        {
            // Clipboard errors are swallowed, and then no toast is shown.
            Clipboard.SetText(_lobby.Code);
            MainWindow.Instance.ShowToast(Loc.S("lobby.copy"), false);
        }
        catch { }
    }

    void ChatBox_KeyDown(object s, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) Send_Click(s, e);
    }

    async void Send_Click(object s, RoutedEventArgs e)
    {
        var text = ChatBox.Text.Trim();
        if (text.Length == 0 || _lobbyId is not { } id) return;
        // The box is cleared before the request is sent.
        ChatBox.Text = "";
        await Act(() => OnlineApi.ChatAsync(AppState.Client, id, text));
    }
}
