using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GalvoLor.Launcher.Services;
using GalvoLor.Launcher.Views;
using GalvoLor.Shared;

namespace GalvoLor.Launcher;

/// <summary>The launcher's window: hosts the sign-in, consent or shell view, and shows the banner,
/// toasts and the dialog overlay for every view.</summary>
public partial class MainWindow : Window
{
    /// <summary>The notices version an account must have confirmed before the shell opens.</summary>
    public const string NoticesVersion = "2026-10-23-hub2";

    public static MainWindow Instance { get; private set; } = null!;

    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(1) };
    private TaskCompletionSource<string?>? _dialog;
    private string? _banner;
    private string? _outdated;

    public MainWindow()
    {
        Instance = this;
        InitializeComponent();
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Toast.Visibility = Visibility.Collapsed; };
        _updateTimer.Tick += async (_, _) => await CheckClientUpdatesAsync(false);
        Loaded += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        if (AppState.Client.Api.Http.DefaultRequestHeaders.Authorization is null) ShowAuth();
        else
        {
            try
            {
                AppState.User = await AppState.Client.MeAsync();
                ShowShell();
            }
            catch (HubApiException ex) when (ex.Status == 401)
            {
                AppState.SaveToken(null);
                AppState.Client.SetToken(null);
                ShowAuth();
            }
            catch { ShowAuth(); }
        }
        await CheckServerAsync();
        await CheckClientUpdatesAsync(false);
        _updateTimer.Start();
    }

    public void ShowAuth() => Host.Content = new AuthView();

    /// <summary>Opens the shell, or the consent view while the account has not confirmed the current
    /// notices; ConsentView calls this again after posting its confirmation.</summary>
    public async void ShowShell()
    {
        try
        {
            var privacy = await AppState.Client.Api.GetAsync("api/community/privacy");
            var confirmed = privacy.ValueKind == JsonValueKind.Object && privacy.TryGetProperty("version", out var v)
                && v.ValueKind == JsonValueKind.String && v.GetString() == NoticesVersion;
            Host.Content = confirmed ? new ShellView() : new ConsentView();
        }
        catch (HubApiException ex) when (ex.Status == 401)
        {
            AppState.SaveToken(null);
            AppState.Client.SetToken(null);
            AppState.User = null;
            ShowAuth();
        }
        catch (Exception ex)
        {
            ShowAuth();
            ShowToast(ex.Message, true);
        }
    }

    public void ShowToast(string text, bool error = false)
    {
        ToastText.Text = text;
        Toast.Background = (Brush)FindResource(error ? "DangerSoft" : "LimeSoft");
        Toast.BorderBrush = (Brush)FindResource(error ? "Danger" : "Lime");
        ToastText.Foreground = (Brush)FindResource(error ? "Text" : "Lime");
        Toast.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    /// <summary>Shows a line above the views; null hides it, unless a newer launcher is known.</summary>
    public void SetBanner(string? text)
    {
        _banner = text;
        BannerText.Text = text ?? _outdated ?? "";
        Banner.Visibility = BannerText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public async Task CheckServerAsync()
    {
        try
        {
            await AppState.Client.StatusAsync();
            SetBanner(null);
        }
        catch { SetBanner(Loc.S("server.offline")); }
    }

    /// <summary>Compares the hub's newest launcher version with this one; interactive checks also
    /// answer with a toast when nothing is newer or the hub does not answer.</summary>
    public async Task CheckClientUpdatesAsync(bool interactive)
    {
        try
        {
            var status = await AppState.Client.StatusAsync();
            var latest = status.TryGetProperty("launcherVersion", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            _outdated = Version.TryParse(latest, out var newest) && Version.TryParse(AppState.Version, out var mine) && newest > mine
                ? Loc.F("launcher.outdated", latest!) : null;
            SetBanner(_banner);
            if (interactive) ShowToast(_outdated ?? Loc.F("set.version", AppState.Version));
        }
        catch
        {
            if (interactive) ShowToast(Loc.S("server.offline"), true);
        }
    }

    public async Task<bool> Confirm(string title, string text, string okLabel, bool danger) =>
        await Dialog(title, text, null, ("cancel", Loc.S("dlg.cancel"), "Ghost"), ("ok", okLabel, danger ? "DangerBtn" : "Primary")) == "ok";

    public Task Error(string text) => Dialog(Loc.S("dlg.error"), text, null);

    /// <summary>Shows the overlay and answers the key of the button pressed, or null when it is
    /// closed otherwise. Without buttons there is one OK.</summary>
    public Task<string?> Dialog(string title, string text, UIElement? body, params (string Key, string Label, string Style)[] buttons)
    {
        CloseOverlay();
        var dialog = _dialog = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        DialogTitle.Text = title;
        DialogText.Text = text;
        DialogText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DialogBody.Content = body;
        DialogButtons.Children.Clear();
        if (buttons.Length == 0) buttons = [("ok", Loc.S("dlg.ok"), "Primary")];
        foreach (var (key, label, style) in buttons)
        {
            var button = new Button { Content = label, Style = (Style)FindResource(style), Margin = new Thickness(8, 0, 0, 0) };
            button.Click += (_, _) => Finish(key);
            DialogButtons.Children.Add(button);
        }
        Overlay.Visibility = Visibility.Visible;
        return dialog.Task;
    }

    public void CloseOverlay() => Finish(null);

    private void Finish(string? key)
    {
        var dialog = _dialog;
        _dialog = null;
        Overlay.Visibility = Visibility.Collapsed;
        DialogBody.Content = null;
        dialog?.TrySetResult(key);
    }
}
