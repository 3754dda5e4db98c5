/*
 * Drives the joined lobby's live behaviour. A timer calls PollAsync, which does one of two things.
 * With no lobby it periodically refreshes the lobby list. With a lobby it fetches the lobby's
 * detail, passing the cached revision and the last chat id seen. Fresh detail adds new chat lines
 * through AddChat, rebuilds the room through RenderRoom and lets MaybeStartMatch launch the game
 * once per match number. User actions go through Act, which uses _busy to block overlapping
 * actions and then forces a poll so the user's own change shows at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GalvoLor.Launcher.Core;
using GalvoLor.Launcher.Services;
using GalvoLor.Shared;

namespace GalvoLor.Launcher.Views;

public partial class LobbyView
{
    /// <summary>
    /// Jede Aktion holt anschließend sofort den Stand ab — sonst sieht man
    /// seinen eigenen Klick erst nach der nächsten Abfrage.
    /// </summary>
    async Task Act(Func<Task> f)
    {
        // A click that arrives while another action runs is dropped, not queued; the finally block
        // clears _busy even when the action throws.
        if (_busy) return;
        _busy = true;
        // The forced poll passes revision -1 instead of the cached revision, so the view does not
        // wait for the next timer tick to show the result.
        try { await f(); await PollAsync(force: true); }
        catch (HubApiException ex) { MainWindow.Instance.ShowToast(ex.Message, true); }
        catch (Exception ex) { MainWindow.Instance.ShowToast(ex.Message, true); }
        finally { _busy = false; }
    }

    async Task PollAsync(bool force = false)
    {
        // Once logged out, the timer is stopped and no request is sent.
        if (AppState.User == null) { _timer.Stop(); return; }
        _tick++;
        try
        {
            // A null _lobbyId means the view is in list mode.
            if (_lobbyId is not { } id)
            {
                // In list mode the list reloads only while visible and on every fourth tick, e.g.
                // ticks 4, 8, 12; at the 1.5-second interval that is about every 6 seconds.
                if (IsVisible && _tick % 4 == 0) await RefreshListAsync();
                return;
            }

            // The condition parses as (force || _lobby == null) ? -1 : revision, so a first load
            // or forced poll sends -1 and any other poll sends the cached revision.
            var d = await OnlineApi.LobbyAsync(AppState.Client, id,
                force || _lobby == null ? -1 : _lobby.Revision, _lastMessageId);
            // An unchanged lobby still calls MaybeStartMatch, so a start that was skipped because
            // the game's op was busy is retried on later ticks.
            if (d.Unchanged) { MaybeStartMatch(); return; }
            if (!d.IsMember || d.State == "Closed")
            {
                // Nicht (mehr) Mitglied oder Lobby geschlossen: statt eines
                // leeren Raums zeigen wir wieder die Liste.
                _lobbyId = null;
                _lobby = null;
                await RefreshListAsync();
                return;
            }
            // Only ids above the cursor are added, so messages returned again are not shown twice.
            foreach (var m in d.Messages.Where(m => m.Id > _lastMessageId))
                AddChat(m);
            // The largest id in the batch becomes the new cursor; an empty batch leaves it as it
            // was.
            if (d.Messages.Count > 0) _lastMessageId = d.Messages.Max(m => m.Id);
            _lobby = d;
            RenderRoom();
            MaybeStartMatch();
        }
        catch (HubApiException ex) when (ex.Status == 404)
        {
            // A 404 for the lobby is handled like leaving: the ids are cleared and the list is
            // shown again. Any other failure is swallowed, and the next tick tries again.
            _lobbyId = null;
            _lobby = null;
            await RefreshListAsync();
        }
        catch { /* flüchtig */ }
    }

    /// <summary>
    /// Sobald die Lobby startet, startet jeder Spieler das Match genau einmal.
    /// </summary>
    void MaybeStartMatch()
    {
        var d = _lobby;
        // Only the Starting and InGame states launch a match. _startedMatch begins at -1, so match
        // number 0 still counts as new, and each higher MatchCount launches once more.
        if (d is not { State: "Starting" or "InGame" } || d.MatchCount == _startedMatch)
            return;
        var g = _games.FirstOrDefault(x => x.Slug == d.Game);
        // The match starts only while the game's op is idle; during an install or another run nothing
        // starts here.
        if (g == null || GameOps.Get(g.Slug).Kind != OpKind.None) return;
        // The match number is recorded before the launch, so later polls do not start a second run
        // of the same match.
        _startedMatch = d.MatchCount;
        // The launch is not awaited. Its status callback stores a localized text and redraws the
        // room, and RenderRoom appends that text to the subtitle.
        _ = GameOps.PlayLobbyAsync(g, d.Channel, d.Id, s => { _status = Loc.S("lobby.status." + s); RenderRoom(); });
    }

    // -------------------------------------------------------- Zeichnen --
    void RenderRoom()
    {
        // RenderRoom also runs on language changes, possibly before any detail has loaded.
        if (_lobby is not { } d) return;
        ShowRoom(true);
        RoomName.Text = d.Name;
        CodeText.Text = d.Code;
        StateText.Text = Loc.S("lobby.state." + d.State);
        StatePill.Background = (System.Windows.Media.Brush)FindResource(
            d.State == "Open" ? "Panel2" : "LimeSoft");
        RoomSub.Text = $"{d.GameName} · {Loc.F("lobby.players", d.Members.Count, d.MaxPlayers)} · {d.Channel}"
            + (string.IsNullOrEmpty(_status) ? "" : "   —   " + _status);

        // me is null when the current user is not in the member list; then the Ready button shows
        // not-ready and no role is checked.
        var me = d.Members.FirstOrDefault(m => m.UserId == AppState.User?.Id);
        bool open = d.State == "Open";
        ReadyBtn.Visibility = d.IsHost ? Visibility.Collapsed : Visibility.Visible;
        ReadyBtn.Content = me?.Ready == true ? "✓ " + Loc.S("lobby.ready") : Loc.S("lobby.notReady");
        ReadyBtn.Style = (Style)FindResource(me?.Ready == true ? "Primary" : "BtnBase");
        ReadyBtn.IsEnabled = open;
        StartBtn.Visibility = d.IsHost ? Visibility.Visible : Visibility.Collapsed;
        // Every listed member must be reported ready, including the host, who has no Ready button.
        StartBtn.IsEnabled = open && d.Members.All(m => m.Ready);

        // Every render rebuilds all rows, and the new handlers capture this render's d.
        Members.Children.Clear();
        foreach (var m in d.Members)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The kick button appears only for the host, never on the host's own row, and only
            // while the lobby is Open.
            if (d.IsHost && !m.Host && open)
            {
                var uid = m.UserId;
                var kick = new Button
                {
                    Content = Loc.S("lobby.kick"),
                    Style = (Style)FindResource("Ghost"),
                    Height = 28,
                    Padding = new Thickness(8, 0, 8, 0),
                };
                kick.Click += async (_, _) => await Act(() => OnlineApi.KickAsync(AppState.Client, d.Id, uid));
                DockPanel.SetDock(kick, Dock.Right);
                row.Children.Add(kick);
            }
            var dot = new TextBlock
            {
                Text = m.Ready ? "✓" : "…",
                Width = 22,
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource(m.Ready ? "Lime" : "Dim"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            var name = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
            };
            name.Inlines.Add(new Run(m.Name)
            {
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource(m.Online ? "Text" : "Dim"),
            });
            name.Inlines.Add(new Run("   " + Loc.S("role." + m.Role))
            { Foreground = (System.Windows.Media.Brush)FindResource("Muted") });
            if (m.Host)
                name.Inlines.Add(new Run("   " + Loc.S("lobby.host").ToUpperInvariant())
                {
                    Foreground = (System.Windows.Media.Brush)FindResource("Lime"),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                });
            row.Children.Add(name);
            Members.Children.Add(row);
        }

        Roles.Children.Clear();
        foreach (var r in d.Roles)
        {
            // Ist die Rolle nur einfach vergeben, kann ein zweiter sie nicht
            // wählen — aber der Besitzer selbst darf sie behalten oder lassen.
            var taken = d.Exclusive.Contains(r)
                && d.Members.Any(m => m.Role == r && m.UserId != AppState.User?.Id);
            var rb = new RadioButton
            {
                Content = Loc.S("role." + r),
                Style = (Style)FindResource("Seg"),
                GroupName = "role",
                IsChecked = me?.Role == r,
                IsEnabled = open && !taken,
                Margin = new Thickness(0, 0, 0, 6),
            };
            // IsChecked is set in the initializer before this handler is attached, so building the
            // row does not send a request.
            rb.Checked += async (_, _) =>
            {
                // The me from this render is compared, so re-checking the role already held sends
                // nothing.
                if (me?.Role == r) return;
                await Act(() => OnlineApi.SetRoleAsync(AppState.Client, d.Id, r));
            };
            Roles.Children.Add(rb);
        }

        Options.Children.Clear();
        OptionsCard.Visibility = d.Options.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var o in d.Options)
        {
            var cb = new CheckBox
            {
                Content = o.Label,
                IsChecked = o.On,
                IsEnabled = d.IsHost && open,
                Margin = new Thickness(0, 0, 0, 8),
            };
            var key = o.Key;
            // Every click sends the whole option map. The clicked key takes the checkbox's new
            // state and the other keys keep the values from this render; the two nulls are passed
            // for the other settings.
            cb.Click += async (_, _) => await Act(() =>
                OnlineApi.LobbySettingsAsync(AppState.Client, d.Id, null, null,
                    d.Options.ToDictionary(x => x.Key, x => x.Key == key ? cb.IsChecked == true : x.On)));
            Options.Children.Add(cb);
        }
    }

    void AddChat(LobbyMessageInfo m)
    {
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        // The message time is converted to local time and shown as hours and minutes.
        line.Inlines.Add(new Run(m.At.LocalDateTime.ToString("HH:mm") + "  ")
        { Foreground = (System.Windows.Media.Brush)FindResource("Dim"), FontSize = 11 });
        if (m.System)
            line.Inlines.Add(new Run(m.Text)
            {
                Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
                FontStyle = FontStyles.Italic,
            });
        else
        {
            line.Inlines.Add(new Run(m.Name + ": ")
            {
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource("Lime"),
            });
            line.Inlines.Add(new Run(m.Text));
        }
        Chat.Children.Add(line);
        while (Chat.Children.Count > 200) Chat.Children.RemoveAt(0);
        ChatScroll.ScrollToEnd();
    }
}
