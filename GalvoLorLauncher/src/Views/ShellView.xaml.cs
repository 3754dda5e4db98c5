/*
 * Acts as the signed-in shell. Navigation radio buttons swap the Page content, a friends panel is
 * placed by window width or user toggle, and a status button sets presence. The header shows the
 * user's avatar, and a button logs out. The constructor expects AppState.User to be set and
 * publishes itself as the static Instance for other views to call. Library and lobby views are
 * cached so their state survives navigation, while the other pages are rebuilt on each visit.
 * Subscriptions to SocialService and Loc are added on Loaded and removed on Unloaded.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GalvoLor.Launcher.Services;

namespace GalvoLor.Launcher.Views;

public partial class ShellView : UserControl
{
    /// <summary>
    /// Set by the constructor to the most recently built shell; nothing here clears it.
    /// </summary>
    public static ShellView? Instance { get; private set; }

    private Border? _avatarBorder;
    /// <summary>
    /// Null means the panel follows the width rule; the first toggle click pins an explicit choice.
    /// </summary>
    private bool? _friendsOpen;
    private LibraryView? _library;
    private LobbyView? _lobbies;

    /// <summary>
    /// Null until the lobby page has been opened or a lobby was joined by code.
    /// </summary>
    public Guid? CurrentLobbyId => _lobbies?.CurrentLobbyId;

    public ShellView()
    {
        Instance = this;
        InitializeComponent();
        // Kept so RefreshAvatar can replace the letter placeholder with the drawn avatar image.
        _avatarBorder = Avatar.Parent as Border;

        FriendsHost.Content = new FriendsPanel();
        SocialService.Start();
        SizeChanged += (_, _) => LayoutFriends();
        // Re-runs layout on a language change because the toggle text is localized. The handler is
        // removed on Unloaded, so a discarded shell is not kept alive by Loc.
        Loc.I.PropertyChanged += OnLanguageChanged;
        LayoutFriends();

        // A null user makes the DisplayName access below throw.
        var u = AppState.User!;
        UserName.Text = u.DisplayName;
        UserName.ToolTip = u.Email;
        // First letter of the display name in upper case, or "?" for an empty name.
        Avatar.Text = u.DisplayName.Length > 0 ? u.DisplayName[..1].ToUpperInvariant() : "?";
        if (App.Embedded) NavLib.IsChecked = true;
        else NavHome.IsChecked = true;
        ControllerNavigation.Start();
        Unloaded += (_, _) => { ControllerNavigation.Stop(); SocialService.Changed -= RefreshStatus; Loc.I.PropertyChanged -= OnLanguageChanged; };
        // Each handler is removed before being added, so repeated loads and the constructor's own
        // subscription never leave duplicates.
        Loaded += (_, _) => { SocialService.Changed -= RefreshStatus; SocialService.Changed += RefreshStatus; Loc.I.PropertyChanged -= OnLanguageChanged; Loc.I.PropertyChanged += OnLanguageChanged; RefreshStatus(); };
        Loaded += async (_, _) => await RefreshAvatar();
    }

    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs args) => LayoutFriends();

    private void RefreshStatus()
    {
        // Null social state means no sync has completed yet, shown as connecting.
        string? status = SocialService.State?.Me.Status;
        StatusButton.Content = status switch
        {
            null => Loc.I.Lang == "en" ? "Connecting …" : "Verbinde …",
            _ => "●  " + Loc.S("pres." + status) + "  ▾"
        };
        // "invisible" and any unknown or null status fall through to the muted colour.
        StatusButton.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource(status switch
        { "online" => "Lime", "away" => "Warn", "busy" => "Danger", _ => "Muted" });
        StatusButton.ToolTip = Loc.I.Lang == "en" ? "Change your presence" : "Deinen Online-Status ändern";
    }

    private void Status_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = StatusButton };
        foreach (var status in new[] { "online", "away", "busy", "invisible" })
        {
            var item = new MenuItem
            {
                Header = Loc.S("pres." + status),
                IsCheckable = true,
                IsChecked = SocialService.State?.Me.Status == status
            };
            // The button stays disabled for the request; the status is re-synced before the label
            // is redrawn.
            item.Click += async (_, _) =>
            {
                StatusButton.IsEnabled = false;
                try
                {
                    await SocialApi.SetStatusAsync(AppState.Client, status);
                    await SocialService.SyncAsync();
                    RefreshStatus();
                }
                catch (Exception ex) { MainWindow.Instance.ShowToast(ex.Message, true); }
                finally { StatusButton.IsEnabled = true; }
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    public void OpenGroups()
    {
        // Checking the tab raises Nav_Checked, which shows the profile page; the next line then
        // replaces it with chat, so the order matters.
        foreach (var nav in FindNav())
            if ((string?)nav.Tag == "community") nav.IsChecked = true;
        Page.Content = new HubView("chat");
    }

    public async Task OpenLobbyByCode(string code)
    {
        // Created before the tab is checked so Nav_Checked reuses this same instance and the join
        // runs on the displayed view.
        _lobbies ??= new LobbyView();
        foreach (var nav in FindNav()) if ((string?)nav.Tag == "lobbies") nav.IsChecked = true;
        await _lobbies.JoinByCodeAsync(code);
    }

    public void OpenLibrary()
    {
        NavLib.IsChecked = true;
    }

    public async Task RefreshAvatar()
    {
        try
        {
            var res = await AppState.Client.Api.GetAsync($"api/community/profiles/{AppState.User!.Id}");
            // With no profile in the reply, the letter placeholder stays.
            if (!res.TryGetProperty("profile", out var p)) return;
            // A missing "character" or "picture" key throws and is swallowed by the catch below.
            var img = AvatarArt.Create(p.GetProperty("character").GetString() ?? "0,0,0,0",
                p.GetProperty("picture").GetString() ?? "");
            img.Width = 36; img.Height = 36;
            if (_avatarBorder is not null) _avatarBorder.Child = img;
        }
        catch { }
    }

    public void OpenHome()
    {
        NavHome.IsChecked = true;
    }

    public void OpenProfile(Guid id)
    {
        foreach (var nav in FindNav()) if ((string?)nav.Tag == "community") nav.IsChecked = true;
        Page.Content = new HubView("profile", id);
    }

    /// <summary>
    /// Walks the whole visual tree under the shell depth-first with an explicit stack, lazily
    /// yielding radio buttons in the "nav" group.
    /// </summary>
    private IEnumerable<RadioButton> FindNav()
    {
        var stack = new System.Collections.Generic.Stack<System.Windows.DependencyObject>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var d = stack.Pop();
            if (d is RadioButton r && r.GroupName == "nav") yield return r;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
                stack.Push(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
        }
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Any tag not listed, including the library tab's, shows the cached library view.
        Page.Content = (((FrameworkElement)sender).Tag as string) switch
        {
            "home" => new HubView("home"),
            "community" => new HubView("profile"),
            "news" => new NewsView(),
            "lobbies" => _lobbies ??= new LobbyView(),
            "challenges" => new ChallengesView(),
            "settings" => new SettingsView(),
            "account" => new AccountView(),
            _ => _library ??= new LibraryView()
        };
    }

    private void LayoutFriends()
    {
        // At 1400 pixels wide the panel is hidden by default and sits in column 1; below 1200 it
        // overlays from column 0 across both columns, right-aligned; from 1600 it opens
        // automatically.
        var panelOpen = _friendsOpen ?? ActualWidth >= 1600;
        FriendsHost.Visibility = panelOpen ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(FriendsHost, ActualWidth < 1200 ? 0 : 1);
        Grid.SetColumnSpan(FriendsHost, ActualWidth < 1200 ? 2 : 1);
        FriendsHost.HorizontalAlignment = ActualWidth < 1200 ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
        FriendsToggle.Content = (Loc.I.Lang == "en" ? "Friends" : "Freunde") + (panelOpen ? "  ›" : "  ‹");
        FriendsToggle.ToolTip = Loc.I.Lang == "en" ? "Show or hide friends" : "Freundesliste ein- oder ausblenden";
    }

    private void Friends_Click(object sender, RoutedEventArgs e)
    {
        // Inverts the current visibility and pins it, so later resizes no longer open or close the
        // panel.
        _friendsOpen = FriendsHost.Visibility != Visibility.Visible;
        LayoutFriends();
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        // Logout is refused while a game operation is running.
        if (GameOps.AnyBusy)
        {
            MainWindow.Instance.ShowToast(Loc.S("lib.running"), true);
            return;
        }
        // Server logout errors are ignored; local sign-out proceeds regardless.
        try { await AppState.Client.LogoutAsync(); } catch { }
        SocialService.Stop();
        AppState.SaveToken(null);
        AppState.Client.SetToken(null);
        AppState.User = null;
        MainWindow.Instance.ShowAuth();
    }
}
