/*
 * Builds a WPF side panel in code that shows the signed-in user's friends, incoming and outgoing
 * friend requests, and a direct-message view. Render rebuilds the whole list from
 * SocialService.State. It runs at construction, on load, on search and filter changes, on language
 * changes and whenever SocialService raises Changed. Service callbacks are queued onto the panel's
 * dispatcher before they touch any control. The chat is a second layer in the same Grid and is
 * shown while _chatWith holds a user id: OpenChat sets it and the back button clears it. Actions
 * call SocialApi and then SocialService.SyncAsync, and HubApiException failures from buttons and
 * menu items become error toasts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using GalvoLor.Launcher.Core;
using GalvoLor.Launcher.Services;
using GalvoLor.Shared;

namespace GalvoLor.Launcher.Views
{
    /// <summary>
    /// Steam-artige Freundesliste als schlankes Rechtspanel im Hauptfenster — statt blockierender
    /// Dialoge: Status live (Spiel/Online/Beschäftigt/Abwesend), Direktchat, Einladung in die
    /// aktive Gruppe, Anfragen, Stummschaltung im Freundeskontext.
    /// </summary>
    public sealed class FriendsPanel : Border
    {
        /// <summary>
        /// Chooses between inline German and English text by Loc.I.Lang. Any language other than
        /// "en" gets the German string.
        /// </summary>
        private static string T(string de, string en)
            => Loc.I.Lang == "en" ? en : de;
        /// <summary>
        /// These four panels are cleared and refilled on every Render, so any control placed in
        /// them lasts only until the next redraw.
        /// </summary>
        private readonly StackPanel _list = new();
        private readonly StackPanel _heading = new();
        private readonly StackPanel _filters = new(),
            _footer = new();
        /// <summary>
        /// Render builds new Expanders each time, so these flags carry the open or closed state of
        /// the requests and offline sections from one redraw to the next.
        /// </summary>
        private bool _requestsOpen;
        private bool _offlineOpen;
        private readonly DockPanel _chat = new();
        private readonly StackPanel _chatLines = new();
        /// <summary>
        /// Assigned in the constructor because it wraps _chatLines, and a field initializer cannot
        /// refer to another instance field.
        /// </summary>
        private readonly ScrollViewer _chatScroll;
        /// <summary>
        /// Caps a single outgoing chat message at 1000 characters.
        /// </summary>
        private readonly TextBox _chatBox = new() { MaxLength = 1000 };
        private readonly TextBlock _chatTitle = new() { FontWeight = FontWeights.Bold, FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap },
            _chatSub = new() { FontSize = 12 },
            _bellCount;
        /// <summary>
        /// A single long-lived badge that each Render moves into the newly built notifications
        /// button grid, showing the unread count.
        /// </summary>
        private readonly Border _bellBadge;
        /// <summary>
        /// Id of the friend whose conversation is open. Null means the list is shown and the chat
        /// layer is collapsed.
        /// </summary>
        private Guid? _chatWith;
        /// <summary>
        /// Set while RefreshReceipts is awaiting the server, so Changed events that arrive
        /// meanwhile do not start a second reload.
        /// </summary>
        private bool _receiptRefresh;
        private readonly TextBox _search = new() { Height = 36, MaxLength = 80, Margin = new Thickness(0, 8, 0, 10) };
        /// <summary>
        /// One of "all", "online" or "unread". It is set only by the filter buttons built in
        /// Render.
        /// </summary>
        private string _filter = "all";
        /// <summary>
        /// Keeps a repeated Loaded without an Unloaded in between from adding the service handlers
        /// twice.
        /// </summary>
        private bool _subscribed;

        /// <summary>
        /// Redraws the list and reloads the open conversation so read receipts update. The returned
        /// task is discarded on purpose, and RefreshReceipts swallows its own errors.
        /// </summary>
        private void Changed() => Dispatcher.BeginInvoke(() => { Render(); _ = RefreshReceipts(); });

        /// <summary>
        /// Hands incoming direct messages to OnMessage on the UI thread.
        /// </summary>
        private void Message(DirectMessageInfo message)
            => Dispatcher.BeginInvoke(() => OnMessage(message));

        /// <summary>
        /// Every service notification is shown only as a toast here. The full list is read from
        /// SocialService.Notifications in NotificationsDialog.
        /// </summary>
        private void Notification(NotificationInfo notification)
            => Dispatcher.BeginInvoke(() => MainWindow.Instance.ShowToast(notification.Text));

        /// <summary>
        /// Redraws so that Loc.S and T text built in Render follows the new language.
        /// </summary>
        private void OnLanguageChanged(object? sender, PropertyChangedEventArgs args) => Render();

        /// <summary>
        /// B and S look up brushes and styles in the application resources. FindResource throws
        /// when a key is absent.
        /// </summary>
        private Brush B(string key) => (Brush)Application.Current.FindResource(key);
        private Style S(string key) => (Style)Application.Current.FindResource(key);

        /// <summary>
        /// Builds the fixed 316-pixel-wide layout once. Content that depends on data is left to
        /// Render.
        /// </summary>
        public FriendsPanel()
        {
            Width = 316;
            Background = B("Bg2");
            BorderBrush = B("Line");
            BorderThickness = new Thickness(1, 0, 0, 0);
            // The chat message list scrolls vertically inside the chat layer.
            _chatScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _chatLines };
            _bellCount = new TextBlock { FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
            // The unread badge sits at the top right of the bell button and is collapsed until
            // Render sees unread notifications.
            _bellBadge = new Border { CornerRadius = new CornerRadius(8), Background = B("Danger"), Padding = new Thickness(5, 0, 5, 0), Child = _bellCount, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, -2, -4, 0) };

            var root = new Grid();
            var card = new DockPanel { Margin = new Thickness(18, 18, 18, 12) };
            var chrome = new StackPanel();
            chrome.Children.Add(_heading);
            _search.ToolTip = T("Suche nach Name oder Spiel", "Search by name or game");
            // The hint text shares the Grid cell with the search box and acts as a placeholder. It
            // ignores hit testing so clicks reach the box underneath.
            var searchFrame = new Grid { Margin = new Thickness(0, 8, 0, 10) };
            // The spacing moves from the TextBox to its frame so the hint lines up with the box.
            _search.Margin = new Thickness(0);
            var hint = new TextBlock
            {
                Text = T("Name oder Spiel suchen …", "Search name or game …"),
                Foreground = B("Dim"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0), IsHitTestVisible = false,
            };
            // The placeholder shows only while the search box is empty.
            _search.TextChanged += (_, _) => hint.Visibility = _search.Text.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
            searchFrame.Children.Add(_search);
            searchFrame.Children.Add(hint);
            chrome.Children.Add(searchFrame);
            chrome.Children.Add(_filters);
            // Every keystroke re-runs the name and game filter in Render.
            _search.TextChanged += (_, _) => Render();
            // Header controls dock to the top and the footer to the bottom. The list's
            // ScrollViewer is added last, so it fills the space left between them.
            DockPanel.SetDock(chrome, Dock.Top);
            card.Children.Add(chrome);

            DockPanel.SetDock(_footer, Dock.Bottom);
            card.Children.Add(_footer);
            card.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _list,
            });
            root.Children.Add(card);
            // The chat layer is added after the card in the same Grid cell, so when visible it
            // covers the friends list completely.
            BuildChat();
            root.Children.Add(_chat);
            Child = root;

            // Subscriptions are tied to Loaded and Unloaded so a panel removed from the tree stops
            // reacting to service and language events.
            Loaded += (_, _) =>
            {
                if (_subscribed) return;
                _subscribed = true;
                SocialService.Changed += Changed;
                SocialService.MessageArrived += Message;
                SocialService.NotificationArrived += Notification;
                Loc.I.PropertyChanged += OnLanguageChanged;
                Render();
            };
            // Unloading also clears SocialService.OpenChat, so the service is no longer given a
            // conversation from this panel.
            Unloaded += (_, _) => { _subscribed = false; SocialService.Changed -= Changed; SocialService.MessageArrived -= Message; SocialService.NotificationArrived -= Notification; Loc.I.PropertyChanged -= OnLanguageChanged; SocialService.OpenChat = null; };
            // SocialService.OpenChat carries the open conversation only while the panel is visible
            // and is null otherwise.
            IsVisibleChanged += (_, _) => SocialService.OpenChat = IsVisible ? _chatWith : null;
            // The first render can run before the state exists. It then shows the heading and the
            // "connecting" text.
            Render();
        }

        /// <summary>
        /// Rebuilds everything in this order: the chat header, the heading row, then stops early if
        /// there is no state. Otherwise it continues with the bell badge, footer, filter buttons,
        /// incoming requests, non-offline friends, the empty-state text, the offline expander and
        /// outgoing requests.
        /// </summary>
        private void Render()
        {
            var s = SocialService.State;
            _list.Children.Clear();
            _heading.Children.Clear();
            _filters.Children.Clear();
            _footer.Children.Clear();
            // The chat layer's visibility follows _chatWith on every redraw, so clearing _chatWith
            // and calling Render is enough to return to the list.
            _chat.Visibility = _chatWith is null ? Visibility.Collapsed : Visibility.Visible;
            if (_chatWith is not null)
                RenderChatHeader();

            var actionRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var addButton = IconButton("\uE8FA", Loc.S("fr.add"), async () => await AddFriendDialog());
            var tools = new Grid();
            tools.Children.Add(IconButton("\uEA8F", Loc.S("fr.notifications"), async () => await NotificationsDialog()));
            (_bellBadge.Parent as Panel)?.Children.Remove(_bellBadge);
            tools.Children.Add(_bellBadge);
            DockPanel.SetDock(addButton, Dock.Right);
            DockPanel.SetDock(tools, Dock.Right);
            actionRow.Children.Add(addButton);
            actionRow.Children.Add(tools);
            actionRow.Children.Add(new TextBlock { Text = Loc.S("fr.title"), Style = S("H2"), VerticalAlignment = VerticalAlignment.Center });
            _heading.Children.Add(actionRow);
            // With no state yet, only the heading is built. The bell badge keeps whatever
            // visibility it had before.
            if (s is null)
            { _list.Children.Add(new TextBlock { Text = T("Freundesliste wird verbunden …", "Connecting to friends …"), Foreground = B("Dim") }); return; }
            // The badge shows the raw unread notification count only when it is above zero.
            _bellBadge.Visibility = s.UnreadNotifications > 0 ? Visibility.Visible : Visibility.Collapsed;
            _bellCount.Text = s.UnreadNotifications.ToString();

            var groupActions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var groups = SmallButton(T("Gruppenchats", "Group chats"), "BtnBase", () =>
            {
                ShellView.Instance?.OpenGroups();
                return Task.CompletedTask;
            });
            DockPanel.SetDock(groups, Dock.Right);
            groupActions.Children.Add(groups);
            // The button shows the friend code with a leading '#' and copies the same text. A
            // clipboard failure is swallowed, and then no toast appears.
            var copyCode = SmallButton("#" + s.Me.FriendCode, "Ghost", () =>
            {
                try { System.Windows.Clipboard.SetText("#" + s.Me.FriendCode); MainWindow.Instance.ShowToast(Loc.S("fr.codeCopied")); }
                catch { }
                return Task.CompletedTask;
            });
            copyCode.ToolTip = T("Deinen Freundescode kopieren", "Copy your friend code");
            groupActions.Children.Add(copyCode);
            _footer.Children.Add(groupActions);

            // A muted account gets a warning line under the footer buttons.
            if (s.Me.Muted)
                _footer.Children.Add(new TextBlock { Text = Loc.S("fr.muted"), Foreground = B("Danger"), TextWrapping = TextWrapping.Wrap });

            var filterRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            // The active filter's button is drawn in the Primary style and the others in the Ghost
            // style.
            var filters = new[] { ("all", T("Alle", "All")), ("online", T("Online", "Online")), ("unread", T("Ungelesen", "Unread")) };
            foreach (var (key, label) in filters)
            {
                // Each button's lambda captures its own key, because foreach creates a fresh loop
                // variable per iteration.
                var b = SmallButton(label, _filter == key ? "Primary" : "Ghost", () =>
                {
                    _filter = key;
                    Render();
                    return Task.CompletedTask;
                });
                filterRow.Children.Add(b);
            }
            _filters.Children.Add(filterRow);

            // Incoming requests appear in an expander whose header shows the count, for example
            // "(2)".
            if (s.Incoming.Count > 0)
            {
                var requests = new StackPanel();
                var expander = new Expander { Header = Loc.S("fr.requests") + $" ({s.Incoming.Count})", IsExpanded = _requestsOpen, Content = requests, Margin = new Thickness(0, 0, 0, 12) };
                expander.Expanded += (_, _) => _requestsOpen = true;
                expander.Collapsed += (_, _) => _requestsOpen = false;
                _list.Children.Add(expander);
                foreach (var r in s.Incoming)
                {
                    var row = PersonRow(r.Person, Loc.S("fr.wantsToBeFriend"));
                    var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(38, 4, 0, 10) };
                    // Accept and decline both resync afterwards. Declining is done through
                    // RemoveFriendAsync, the same call used to remove a friend.
                    actions.Children.Add(SmallButton(Loc.S("fr.accept"), "Primary", async () => { await SocialApi.AcceptFriendAsync(AppState.Client, r.Person.UserId); await SocialService.SyncAsync(); }));
                    actions.Children.Add(SmallButton(Loc.S("fr.decline"), "Ghost", async () => { await SocialApi.RemoveFriendAsync(AppState.Client, r.Person.UserId); await SocialService.SyncAsync(); }));
                    requests.Children.Add(row);
                    requests.Children.Add(actions);
                }
            }

            // Ranks presences for sorting. A value not in the map gets 9, so it sorts after
            // "away". Offline friends are split out below and never reach this ordering.
            var order = new Dictionary<string, int> { ["ingame"] = 0, ["online"] = 1, ["busy"] = 2, ["away"] = 3, ["offline"] = 4 };
            // The trimmed query is matched case-insensitively against name, a space and game. For
            // example, "Mira" playing "Chess" gives "Mira Chess", which matches "ess". A query
            // made only of whitespace counts as no search.
            var matching = s.Friends.Where(f => string.IsNullOrWhiteSpace(_search.Text)
                || (f.Person.Name + " " + f.Game).Contains(_search.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                .Where(f => _filter != "online" || f.Presence != "offline")
                .Where(f => _filter != "unread" || f.Unread > 0).ToList();
            // Non-offline friends are ordered by rank, then by name. For example, friends that are
            // in-game, away and online sort as 0, 1, 3.
            var friends = matching.Where(f => f.Presence != "offline")
                .OrderBy(f => order.GetValueOrDefault(f.Presence, 9)).ThenBy(f => f.Person.Name).ToList();
            var offline = matching.Where(f => f.Presence == "offline")
                .OrderBy(f => f.Person.Name).ToList();
            if (friends.Count > 0) _list.Children.Add(Section(Loc.F("fr.online", friends.Count)));
            foreach (var f in friends) _list.Children.Add(FriendRow(f));
            // Nothing matched. "fr.none" is shown when the user has no friends at all; otherwise
            // the text says the filters matched nothing.
            if (matching.Count == 0) _list.Children.Add(new TextBlock { Text = s.Friends.Count == 0 ? Loc.S("fr.none") : T("Keine weiteren Treffer.", "No more matches."), Foreground = B("Dim"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            if (offline.Count > 0)
            {
                var panel = new StackPanel();
                // While a search or the unread filter is active, the offline list is forced open.
                // Toggling it during that time does not overwrite the remembered _offlineOpen.
                var searching = !string.IsNullOrWhiteSpace(_search.Text) || _filter == "unread";
                var expander = new Expander
                {
                    Header = Loc.F("fr.offline", offline.Count),
                    IsExpanded = _offlineOpen || searching,
                    Content = panel,
                    Margin = new Thickness(0, 8, 0, 8),
                };
                expander.Expanded += (_, _) => { if (!searching) _offlineOpen = true; };
                expander.Collapsed += (_, _) => { if (!searching) _offlineOpen = false; };
                _list.Children.Add(expander);
                foreach (var f in offline) panel.Children.Add(FriendRow(f));
            }
            // Outgoing requests are listed as plain rows. Right-clicking one asks for
            // confirmation, then withdraws the request through RemoveFriendAsync and resyncs.
            if (s.Outgoing.Count > 0)
            {
                _list.Children.Add(Section(Loc.S("fr.pending")));
                foreach (var r in s.Outgoing)
                {
                    var row = PersonRow(r.Person, Loc.S("fr.waiting"));
                    row.MouseRightButtonUp += async (_, _) =>
                    { if (await MainWindow.Instance.Confirm(Loc.S("fr.cancelRequest"), r.Person.Name, Loc.S("fr.cancelRequest"), false)) { await SocialApi.RemoveFriendAsync(AppState.Client, r.Person.UserId); await SocialService.SyncAsync(); } };
                    _list.Children.Add(row);
                }
            }
        }

        /// <summary>
        /// Small uppercase caption used for list sections.
        /// </summary>
        private UIElement Section(string text) => new TextBlock
        {
            Text = text.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.Bold,
            Foreground = B("Dim"), Margin = new Thickness(0, 6, 0, 8),
        };

        /// <summary>
        /// An "ingame" friend shows the game name through "pres.playing", or "?" when no game is
        /// set. Every other presence looks up the key "pres." followed by the presence value.
        /// </summary>
        private static string PresenceText(FriendInfo f)
        { if (f.Presence == "ingame") return Loc.F("pres.playing", f.Game ?? "?"); return Loc.S("pres." + f.Presence); }

        /// <summary>
        /// Unrecognised presence values, including "offline", get the Dim brush.
        /// </summary>
        private Brush PresenceBrush(string p) => p switch
        {
            "ingame" => B("Info"), "online" => B("Lime"), "busy" => B("Danger"), "away" => B("Warn"), _ => B("Dim"),
        };

        /// <summary>
        /// Draws a rounded initial tile in the person's colour with a presence dot at the bottom
        /// right. The dot's Bg2 border separates it from the tile.
        /// </summary>
        private Grid Avatar(PersonInfo p, string presence)
        {
            // An AvatarColor that ColorConverter cannot parse falls back to YellowGreen instead of
            // breaking the row.
            Color tint;
            try { tint = (Color)ColorConverter.ConvertFromString(p.AvatarColor); }
            catch { tint = Colors.YellowGreen; }
            var grid = new Grid { Width = 40, Height = 40, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            // The fill uses the tint at alpha 0x33 (51 of 255, about 20 %), while the border and
            // letter use it fully opaque. An empty name shows "?".
            grid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(15),
                Background = new SolidColorBrush(Color.FromArgb(0x33, tint.R, tint.G, tint.B)),
                BorderBrush = new SolidColorBrush(tint),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = p.Name.Length > 0 ? p.Name[..1].ToUpperInvariant() : "?",
                    FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(tint),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            });
            grid.Children.Add(new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                Background = PresenceBrush(presence), BorderBrush = B("Bg2"), BorderThickness = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            });
            return grid;
        }

        /// <summary>
        /// Shared row for requests and friends. With the default "offline" presence, request rows
        /// get a muted name and a dim dot. The negative side margin cancels the 6-pixel padding, so
        /// text lines up with the panel edge while the hover background extends past it.
        /// </summary>
        private Border PersonRow(PersonInfo p, string sub, Brush? subBrush = null,
            string presence = "offline", int unread = 0)
        {
            var dock = new DockPanel();
            dock.Children.Add(Avatar(p, presence));
            // Children[0] is the avatar just added, docked to the left.
            DockPanel.SetDock(dock.Children[0], Dock.Left);
            // The unread badge is added only for counts above zero and is docked to the right
            // before the text, so the text fills the middle.
            if (unread > 0)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(9), Background = B("Lime"),
                    Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = unread.ToString(), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = B("LimeInk") },
                };
                DockPanel.SetDock(badge, Dock.Right);
                dock.Children.Add(badge);
            }
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = p.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                Foreground = presence == "offline" ? B("Muted") : B("Text"),
            });
            text.Children.Add(new TextBlock { Text = sub, FontSize = 11, Foreground = subBrush ?? B("Dim"), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap });
            dock.Children.Add(text);
            var row = new Border { Child = dock, Padding = new Thickness(6, 5, 6, 5), CornerRadius = new CornerRadius(6), Background = Brushes.Transparent, Cursor = Cursors.Hand, Margin = new Thickness(-6, 0, -6, 2) };
            row.MouseEnter += (_, _) => row.Background = B("Panel");
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            return row;
        }

        /// <summary>
        /// A friend card has the person row on the left and chat and "more" buttons on the right.
        /// Below them there is a join button when the friend is in an open lobby with room.
        /// </summary>
        private UIElement FriendRow(FriendInfo f)
        {
            var stack = new StackPanel();
            var row = new DockPanel();
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var messageButton = IconButton("\uE8F2", Loc.S("fr.message"), () => OpenChat(f.Person));
            messageButton.ToolTip = T("Chat öffnen", "Open chat");
            actions.Children.Add(messageButton);
            // The button's own action does nothing. Its separate Click handler builds a fresh menu
            // each time and opens it anchored to the button.
            var more = IconButton("\uE712", T("Weitere Aktionen", "More actions"), () => Task.CompletedTask);
            more.Click += (_, _) =>
            {
                var menu = FriendMenu(f);
                menu.PlacementTarget = more;
                menu.IsOpen = true;
            };
            actions.Children.Add(more);
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);
            // In-game friends get their subtitle in the Info brush. Other presences keep the
            // default dim subtitle.
            var personRow = PersonRow(f.Person, PresenceText(f),
                f.Presence == "ingame" ? B("Info") : null, f.Presence, f.Unread);
            personRow.ToolTip = T("Profil ansehen", "View profile");
            // Left-clicking the row opens the profile. Right-clicking uses a context menu built
            // once per render.
            personRow.MouseLeftButtonUp += (_, _) => ShellView.Instance?.OpenProfile(f.Person.UserId);
            personRow.ContextMenu = FriendMenu(f);
            row.Children.Add(personRow);
            stack.Children.Add(row);
            // Joining is offered only for an "Open" lobby that is not full. For example, 3 of 4
            // members shows the button, and 4 of 4 does not.
            if (f.Lobby is { State: "Open" } lobby && lobby.Members < lobby.MaxPlayers)
            {
                var joinLobby = SmallButton(Loc.S("lobby.join"), "BtnBase", async () =>
                {
                    await ShellView.Instance!.OpenLobbyByCode(lobby.Code);
                });
                joinLobby.ToolTip = $"{lobby.Name} · {lobby.Members}/{lobby.MaxPlayers}";
                joinLobby.Margin = new Thickness(44, 6, 0, 0);
                joinLobby.HorizontalAlignment = HorizontalAlignment.Left;
                stack.Children.Add(joinLobby);
            }
            return new Border
            {
                Background = B("Panel"), CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 7, 6, 7), Margin = new Thickness(0, 0, 0, 6),
                Child = stack,
            };
        }

        /// <summary>
        /// Builds a per-friend menu. Each item runs its action, then SyncAsync, and turns a
        /// HubApiException into an error toast.
        /// </summary>
        private ContextMenu FriendMenu(FriendInfo f)
        {
            var m = new ContextMenu();
            // Adds one item to m. After the action, a resync runs even when a confirm dialog
            // inside it was declined.
            ContextMenu Add(string text, Func<Task> act)
            {
                var item = new MenuItem { Header = text };
                item.Click += async (_, _) =>
                { try { await act(); await SocialService.SyncAsync(); } catch (HubApiException e) { MainWindow.Instance.ShowToast(e.Message, true); } };
                m.Items.Add(item); return m;
            }
            Add(Loc.S("fr.message"), () => OpenChat(f.Person));
            Add(T("Profil ansehen", "View profile"), () =>
            {
                ShellView.Instance?.OpenProfile(f.Person.UserId);
                return Task.CompletedTask;
            });
            // Inviting is offered only if ShellView reports a current lobby when this menu is
            // built. That lobby id is the one captured for the invite.
            if (ShellView.Instance?.CurrentLobbyId is { } lobby)
            {
                Add(Loc.S("fr.invite"), async () =>
                {
                    await SocialApi.InviteAsync(AppState.Client, f.Person.UserId, lobby);
                    MainWindow.Instance.ShowToast(Loc.F("fr.invited", f.Person.Name));
                });
            }
            // Removing and blocking both ask for confirmation first. The last argument of Confirm
            // is true for both.
            Add(Loc.S("fr.remove"), async () =>
            {
                if (await MainWindow.Instance.Confirm(Loc.S("fr.remove"), f.Person.Name, Loc.S("fr.remove"), true))
                    await SocialApi.RemoveFriendAsync(AppState.Client, f.Person.UserId);
            });
            Add(Loc.S("fr.block"), async () =>
            {
                if (await MainWindow.Instance.Confirm(Loc.S("fr.block"), Loc.F("fr.blockText", f.Person.Name), Loc.S("fr.block"), true))
                    await SocialApi.BlockAsync(AppState.Client, f.Person.UserId);
            });
            // Reporting opens ReportDialog. A HubApiException from the report call is caught and
            // shown by this menu item's handler.
            Add(Loc.S("fr.report"), () => ReportDialog(f.Person));
            return m;
        }

        /// <summary>
        /// Square ghost button that shows a Segoe MDL2 Assets glyph. Only HubApiException from the
        /// action is caught and shown as a toast.
        /// </summary>
        private Button IconButton(string glyph, string tip, Func<Task> act)
        {
            var b = new Button { Style = S("Ghost"), Width = 34, Height = 32, Padding = new Thickness(0), ToolTip = tip, Content = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 15 } };
            b.Click += async (_, _) => { try { await act(); } catch (HubApiException e) { MainWindow.Instance.ShowToast(e.Message, true); } };
            return b;
        }

        /// <summary>
        /// Compact text button with the given style key. Its error handling matches IconButton.
        /// </summary>
        private Button SmallButton(string text, string style, Func<Task> act)
        {
            var b = new Button { Content = text, Style = S(style), Height = 28, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 6, 0), FontSize = 12 };
            b.Click += async (_, _) => { try { await act(); } catch (HubApiException e) { MainWindow.Instance.ShowToast(e.Message, true); } };
            return b;
        }

        /// <summary>
        /// Builds the chat layer once: a header with a back button and titles, a composer at the
        /// very bottom, an emoji row above it, and the message scroller filling the rest. The
        /// composer is docked before the emoji row, so it takes the outer bottom edge.
        /// </summary>
        private void BuildChat()
        {
            _chat.Background = B("Bg2");
            _chat.Visibility = Visibility.Collapsed;
            var head = new DockPanel { Margin = new Thickness(10, 12, 12, 10) };
            var back = new Button { Style = S("Ghost"), Width = 32, Height = 32, Padding = new Thickness(0), Content = new TextBlock { Text = "\uE72B", FontFamily = new FontFamily("Segoe MDL2 Assets") } };
            // Going back clears the open conversation both here and in the service. Render then
            // collapses the chat layer.
            back.Click += (_, _) => { _chatWith = null; SocialService.OpenChat = null; Render(); };
            DockPanel.SetDock(back, Dock.Left);
            head.Children.Add(back);
            var titles = new StackPanel { Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(_chatTitle);
            titles.Children.Add(_chatSub);
            head.Children.Add(titles);
            DockPanel.SetDock(head, Dock.Top);
            _chat.Children.Add(head);

            var composer = new DockPanel { Margin = new Thickness(12, 8, 12, 14) };
            var send = new Button { Content = Loc.S("lobby.send"), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 0, 10, 0) };
            send.Click += async (_, _) => await SendChat();
            // Enter sends the message. The TextBox does not accept returns, so messages are
            // single-line.
            _chatBox.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await SendChat(); };
            DockPanel.SetDock(send, Dock.Right);
            composer.Children.Add(send);
            composer.Children.Add(_chatBox);
            DockPanel.SetDock(composer, Dock.Bottom);
            _chat.Children.Add(composer);

            var emojis = new WrapPanel { Margin = new Thickness(12, 0, 12, 4) };
            foreach (var emoji in new[] { "😀", "😂", "👍", "❤️", "🎮", "🏆" })
            {
                var b = new Button { Content = emoji, Width = 35, Height = 28, Padding = new Thickness(0), Style = S("Ghost") };
                // The emoji is appended at the end of the text, not at the caret, and the caret is
                // then moved to the end.
                b.Click += (_, _) => { _chatBox.Text += emoji; _chatBox.Focus(); _chatBox.CaretIndex = _chatBox.Text.Length; };
                emojis.Children.Add(b);
            }
            DockPanel.SetDock(emojis, Dock.Bottom);
            _chat.Children.Add(emojis);
            _chatScroll.Padding = new Thickness(12, 0, 12, 0);
            _chat.Children.Add(_chatScroll);
        }

        /// <summary>
        /// Refreshes the chat title and presence line from the current state. If the partner is no
        /// longer in the friends list, the header keeps its previous text.
        /// </summary>
        private void RenderChatHeader()
        {
            var s = SocialService.State;
            var f = s?.Friends.FirstOrDefault(x => x.Person.UserId == _chatWith);
            if (f is null) return;
            _chatTitle.Text = f.Person.Name;
            _chatSub.Text = PresenceText(f);
            _chatSub.Foreground = PresenceBrush(f.Presence);
        }

        /// <summary>
        /// Switches to the chat layer at once with the partner's name and an empty list. It then
        /// loads the conversation, marks it read on the server and resyncs. Any failure becomes a
        /// toast, and the composer gets focus either way.
        /// </summary>
        public async Task OpenChat(PersonInfo p)
        {
            _chatWith = p.UserId;
            SocialService.OpenChat = p.UserId;
            _chatTitle.Text = p.Name;
            _chat.Visibility = Visibility.Visible;
            // Lines from a previous partner are removed before the new conversation loads.
            _chatLines.Children.Clear();
            try
            {
                foreach (var m in await SocialService.ConversationAsync(p.UserId)) AddLine(m);
                await SocialApi.MarkReadAsync(AppState.Client, p.UserId);
                await SocialService.SyncAsync();
            }
            catch (Exception e) { MainWindow.Instance.ShowToast(e.Message, true); }
            _chatBox.Focus();
        }

        /// <summary>
        /// A message counts as the user's own when its sender is the signed-in user. With no user,
        /// every message is drawn as the partner's.
        /// </summary>
        private void AddLine(DirectMessageInfo m)
        {
            bool mine = m.FromId == AppState.User?.Id;
            // Own messages are right-aligned with a 30-pixel gap on the left and drawn in the lime
            // style. Partner messages mirror this on the left.
            var bubble = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(mine ? 30 : 0, 0, mine ? 0 : 30, 6),
                HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Background = mine ? B("LimeSoft") : B("Panel2"),
                BorderBrush = mine ? B("Lime") : B("Line2"), BorderThickness = new Thickness(1),
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = m.Text, TextWrapping = TextWrapping.Wrap });
            // Shows local time as HH:mm. Own messages add a read or sent mark according to m.Read.
            stack.Children.Add(new TextBlock
            {
                Text = m.At.LocalDateTime.ToString("HH:mm") + (mine ? (m.Read ? " · gelesen ✓✓" : " · gesendet ✓") : ""), FontSize = 10,
                Foreground = B("Dim"), HorizontalAlignment = HorizontalAlignment.Right,
            });
            bubble.Child = stack;
            _chatLines.Children.Add(bubble);
            _chatScroll.ScrollToEnd();
        }

        /// <summary>
        /// Reloads the open conversation straight from SocialApi and redraws all lines, so read
        /// marks update. It does nothing when no chat is open, the panel is hidden, the main window
        /// is inactive or a reload is already running.
        /// </summary>
        private async Task RefreshReceipts()
        {
            if (_receiptRefresh || _chatWith is not { } id || !IsVisible || !MainWindow.Instance.IsActive) return;
            _receiptRefresh = true;
            try
            {
                var messages = await SocialApi.ConversationAsync(AppState.Client, id);
                // If the user switched to another chat during the request, the fetched lines
                // belong to the old partner and are dropped.
                if (_chatWith != id) return;
                _chatLines.Children.Clear();
                foreach (var m in messages) AddLine(m);
            }
            catch { }
            finally { _receiptRefresh = false; }
        }
        /// <summary>
        /// A message from the open chat partner is drawn only when the partner's list in
        /// SocialService.Conversations already contains it. A message from anyone else produces a
        /// toast instead.
        /// </summary>
        private void OnMessage(DirectMessageInfo m)
        {
            if (m.FromId == _chatWith)
            {
                if (SocialService.Conversations.TryGetValue(m.FromId, out var loaded) && loaded.Contains(m)) AddLine(m);
                return;
            }
            var name = SocialService.State?.Friends.FirstOrDefault(f => f.Person.UserId == m.FromId)?.Person.Name ?? "?";
            // Long texts are cut to 80 characters with " …" appended. For example, a 100-character
            // message shows its first 80 characters. An unknown sender is shown as "?".
            MainWindow.Instance.ShowToast($"{name}: " + (m.Text.Length > 80 ? m.Text[..80] + " …" : m.Text));
        }

        /// <summary>
        /// Sends the trimmed text to the open partner. The box is emptied before the request and
        /// refilled only on HubApiException, so a failed message can be sent again.
        /// </summary>
        private async Task SendChat()
        {
            var text = _chatBox.Text.Trim();
            // Empty or whitespace-only input, or no open chat, sends nothing.
            if (text.Length == 0 || _chatWith is not { } to) return;
            _chatBox.Text = "";
            try
            {
                await SocialApi.SendMessageAsync(AppState.Client, to, text);
                var all = await SocialService.ConversationAsync(to);
                // Draws the sent message immediately with a temporary id counted down from
                // long.MaxValue. For example, with 5 loaded messages the id is long.MaxValue - 5.
                // Read is left at its default, so the line shows the "sent" mark.
                var optimistic = new DirectMessageInfo { Id = long.MaxValue - all.Count, FromId = AppState.User!.Id, ToId = to, Text = text, At = DateTimeOffset.Now };
                AddLine(optimistic);
                await SocialService.SyncAsync();
                // The partner's entry in SocialService.Conversations is removed before
                // ConversationAsync is called again, so that call does not find the old entry.
                SocialService.Conversations.Remove(to);
                await SocialService.ConversationAsync(to);
            }
            catch (HubApiException e) { MainWindow.Instance.ShowToast(e.Message, true); _chatBox.Text = text; }
        }

        /// <summary>Freund per Namen suchen und per Codekarte hinzufügen — kein Code raten nötig.</summary>
        private async Task AddFriendDialog()
        {
            // The search box and result list are shared by the local Search function and the
            // dialog content built below.
            TextBox box = new();
            StackPanel results = new() { Margin = new Thickness(0, 10, 0, 0) };

            // Clears earlier results and queries the server only for at least 3 characters after
            // trimming. For example, "ab" leaves the list empty.
            async Task Search()
            {
                results.Children.Clear();
                var q = box.Text.Trim();
                if (q.Length < 3) return;
                try
                {
                    foreach (var r in await SocialApi.SearchAsync(AppState.Client, q))
                    {
                        DockPanel row = new() { Margin = new Thickness(0, 0, 0, 6) };
                        // The button label follows the relation: already a friend, request
                        // waiting, accept an incoming request, or send a new one.
                        string label = r.Relation switch
                        { "friend" => Loc.S("fr.isFriend"), "outgoing" => Loc.S("fr.waiting"),
                          "incoming" => Loc.S("fr.accept"), _ => Loc.S("fr.send") };
                        // Only users with no relation or an incoming request get an enabled
                        // Primary button. The others get a disabled BtnBase button.
                        Button add = new() { Content = label, Height = 30, Style = S(r.Relation is null or "none" or "incoming" ? "Primary" : "BtnBase"), Padding = new Thickness(10, 0, 10, 0) };
                        add.IsEnabled = r.Relation is null or "none" or "incoming";
                        // The user id is copied into a local so the click handler keeps this row's
                        // user.
                        var uid = r.UserId;
                        add.Click += async (_, _) =>
                        {
                            try
                            {
                                // An incoming request is accepted; any other enabled case sends a
                                // new friend request.
                                if (r.Relation == "incoming") await SocialApi.AcceptFriendAsync(AppState.Client, uid);
                                else await SocialApi.RequestFriendAsync(AppState.Client, uid);
                                // After success the button is disabled and labelled "fr.sent", for
                                // an accept as well as a new request.
                                add.IsEnabled = false; add.Content = Loc.S("fr.sent");
                                await SocialService.SyncAsync();
                            }
                            catch (HubApiException e) { MainWindow.Instance.ShowToast(e.Message, true); }
                        };
                        DockPanel.SetDock(add, Dock.Right);
                        row.Children.Add(add);
                        TextBlock name = new() { VerticalAlignment = VerticalAlignment.Center };
                        name.Inlines.Add(new Run(r.Name) { FontWeight = FontWeights.SemiBold });
                        name.Inlines.Add(new Run("  #" + r.FriendCode) { Foreground = B("Dim"), FontFamily = new FontFamily("Consolas") });
                        row.Children.Add(name);
                        results.Children.Add(row);
                    }
                    // An empty answer shows "fr.noResults" instead of a blank area.
                    if (results.Children.Count == 0)
                        results.Children.Add(new TextBlock { Text = Loc.S("fr.noResults"), Foreground = B("Dim") });
                }
                catch (HubApiException e) { results.Children.Add(new TextBlock { Text = e.Message, Foreground = B("Danger") }); }
            }
            box.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Search(); };
            var searchButton = new Button { Content = Loc.S("fr.search"), Margin = new Thickness(8, 0, 0, 0) };
            searchButton.Click += async (_, _) => await Search();

            DockPanel searchRow = new();
            DockPanel.SetDock(searchButton, Dock.Right);
            searchRow.Children.Add(searchButton);
            searchRow.Children.Add(box);
            StackPanel content = new() { Children = { searchRow, results } };
            // Shows the search UI in a modal dialog with one close button and waits until it is
            // dismissed.
            await MainWindow.Instance.Dialog(Loc.S("fr.add"), Loc.S("fr.addText"), content,
                ("close", Loc.S("dlg.ok"), "Primary"));
        }
        /// <summary>Letzte Meldungen inkl. Lobby-Einladungen; Öffnen markiert sie gelesen, Klick tritt bei bzw. nimmt an.</summary>
        private async Task NotificationsDialog()
        {
            // The state is read once, so the friend-request checks below use the snapshot taken
            // when the dialog opened.
            var s = SocialService.State;
            StackPanel list = new();
            // Shows at most the first 30 entries of SocialService.Notifications, in the order the
            // service keeps them.
            var recent = SocialService.Notifications.Take(30).ToList();
            if (recent.Count == 0)
                list.Children.Add(new TextBlock { Text = Loc.S("fr.noNotifications"), Foreground = B("Dim") });
            foreach (var n in recent)
            {
                StackPanel row = new() { Margin = new Thickness(0, 0, 0, 10) };
                // Each row shows its time as day.month and hours:minutes in local time, above the
                // text. Unread entries are drawn semi-bold.
                row.Children.Add(new TextBlock { Text = n.At.LocalDateTime.ToString("dd.MM. HH:mm"), FontSize = 11, Foreground = B("Dim") });
                row.Children.Add(new TextBlock { Text = n.Text, TextWrapping = TextWrapping.Wrap, FontWeight = n.Read ? FontWeights.Normal : FontWeights.SemiBold });
                // A lobby invite that carries a code gets a join button. It closes the overlay
                // before opening the lobby.
                if (n.Kind == "lobby-invite" && n.Ref is { } code)
                {
                    var join = SmallButton(Loc.S("lobby.join"), "Primary", async () =>
                    { MainWindow.Instance.CloseOverlay(); await ShellView.Instance!.OpenLobbyByCode(code); });
                    join.HorizontalAlignment = HorizontalAlignment.Left; join.Margin = new Thickness(0, 4, 0, 0);
                    row.Children.Add(join);
                }
                // A friend-request entry gets an accept button only while that sender still has a
                // pending incoming request.
                if (n.Kind == "friend-request" && n.FromId is { } from && s is not null
                    && s.Incoming.Any(r => r.Person.UserId == from))
                {
                    var accept = SmallButton(Loc.S("fr.accept"), "Primary", async () =>
                    {
                        await SocialApi.AcceptFriendAsync(AppState.Client, from);
                        await SocialService.SyncAsync();
                        MainWindow.Instance.CloseOverlay();
                    });
                    accept.HorizontalAlignment = HorizontalAlignment.Left;
                    accept.Margin = new Thickness(0, 4, 0, 0);
                    row.Children.Add(accept);
                }
                list.Children.Add(row);
            }
            // Marks everything up to the highest shown id as read on the server, then sets the
            // local flags. This happens before the dialog is shown, so the bold text still
            // reflects the earlier state. If the server call fails, the local flags stay unchanged
            // and the error is ignored.
            try { if (recent.Count > 0) await SocialApi.NotificationsReadAsync(AppState.Client, recent.Max(n => n.Id)); foreach (var n in recent) n.Read = true; }
            catch { }
            ScrollViewer scroll = new() { MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list };
            await MainWindow.Instance.Dialog(Loc.S("fr.notifications"), "", scroll);
            // A resync runs after the dialog closes so the bell count and lists catch up.
            await SocialService.SyncAsync();
        }

        /// <summary>
        /// Asks for a reason, one of chat, name, cheating or other, with "chat" preselected, plus
        /// free text. The report is sent only when the dialog returns "ok".
        /// </summary>
        private async Task ReportDialog(PersonInfo p)
        {
            StackPanel content = new();
            string reason = "chat";
            foreach (var key in new[] { "chat", "name", "cheating", "other" })
            {
                RadioButton rb = new() { Content = Loc.S("rep." + key), Style = S("Seg"), GroupName = "rep", IsChecked = key == "chat", Margin = new Thickness(0, 0, 0, 6) };
                // Each radio button writes its own key into reason when checked, so the last
                // checked option is the one sent.
                rb.Checked += (_, _) => reason = key;
                content.Children.Add(rb);
            }
            TextBox text = new() { Height = 70, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 8, 0, 0) };
            content.Children.Add(text);
            // Cancelling or closing the dialog returns anything other than "ok", and nothing is
            // sent.
            if (await MainWindow.Instance.Dialog(Loc.F("fr.reportTitle", p.Name), Loc.S("fr.reportText"), content,
                ("cancel", Loc.S("dlg.cancel"), "Ghost"), ("ok", Loc.S("fr.report"), "DangerBtn")) != "ok") return;
            // A failure here propagates to the caller, where FriendMenu's item handler turns a
            // HubApiException into a toast.
            await SocialApi.ReportAsync(AppState.Client, p.UserId, reason, text.Text);
            MainWindow.Instance.ShowToast(Loc.S("fr.reported"));
        }
    }
}
