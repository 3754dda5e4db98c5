/*
 * Shows and edits the signed-in user's account. When the control loads it fetches the profile and
 * fills the email, name and two-factor fields from AppState.User. Each button handler runs its
 * server calls through Try, which turns any exception into an error dialog and shows a toast only
 * when the work completes. Profile changes are written back into AppState.User. Enabling
 * two-factor reloads the fields. Deleting the account clears the saved token, the client token and
 * the user, then switches to the sign-in view.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GalvoLor.Launcher.Services;
using GalvoLor.Shared;

namespace GalvoLor.Launcher.Views;

public partial class AccountView : UserControl
{
    public AccountView()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    async Task LoadAsync()
    {
        // If the profile request fails, the exception is dropped and the fields are filled from
        // whatever AppState.User already holds.
        try { AppState.User = await AppState.Client.MeAsync(); } catch { }
        var u = AppState.User!;
        Email.Text = u.Email;
        DisplayName.Text = u.DisplayName;
        TwoFaText.Text = u.TotpEnabled ? Loc.S("acc.twofaOn") : Loc.S("acc.twofaOff");
        // The setup button is hidden while two-factor is enabled, so TwoFa_Click can only be
        // reached for accounts without it.
        TwoFaBtn.Visibility = u.TotpEnabled ? Visibility.Collapsed : Visibility.Visible;
    }

    static async Task Try(Func<Task> f, string? ok = null)
    {
        // The ok text is shown only after f finishes without throwing; handlers that pass null
        // show their own toast or none.
        try { await f(); if (ok != null) MainWindow.Instance.ShowToast(ok); }
        catch (HubApiException e) { await MainWindow.Instance.Error(e.Message); }
        catch (Exception e) { await MainWindow.Instance.Error(e.Message); }
    }

    async void SaveName_Click(object s, RoutedEventArgs e) => await Try(async () =>
    {
        // The profile returned by the server replaces AppState.User, so later reads see the new
        // name.
        AppState.User = await AppState.Client.UpdateMeAsync(DisplayName.Text.Trim());
    }, Loc.S("set.saved"));

    async void ChangePw_Click(object s, RoutedEventArgs e) => await Try(async () =>
    {
        await AppState.Client.Api.PostAsync("api/me/password", new { currentPassword = CurPw.Password, newPassword = NewPw.Password });
        // The password boxes are cleared only after the request succeeds; on failure they keep
        // their contents.
        CurPw.Clear(); NewPw.Clear();
    }, Loc.S("set.saved"));

    async void TwoFa_Click(object s, RoutedEventArgs e) => await Try(async () =>
    {
        var r = await AppState.Client.Api.PostAsync("api/me/2fa/setup");
        var secret = r.GetProperty("secret").GetString()!;
        var panel = new StackPanel();
        // Splits the secret into space-separated groups of four characters; for a 10-character
        // secret, (10 + 3) / 4 gives 3 groups of 4, 4 and 2 characters.
        panel.Children.Add(new TextBox { Text = string.Join(" ", Enumerable.Range(0, (secret.Length + 3) / 4).Select(i => secret.Substring(i * 4, Math.Min(4, secret.Length - i * 4)))), IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 18, Margin = new Thickness(0, 0, 0, 12) });
        var code = new TextBox();
        panel.Children.Add(new TextBlock { Text = Loc.S("auth.totp"), Style = (Style)FindResource("Label") });
        panel.Children.Add(code);
        var d = await MainWindow.Instance.Dialog(Loc.S("acc.twofa"), Loc.S("acc.twofaKey"), panel,
            ("cancel", Loc.S("dlg.cancel"), "Ghost"), ("ok", Loc.S("dlg.confirm"), "Primary"));
        // Only a confirmed dialog enables two-factor login and shows the toast; cancelling returns
        // without either.
        if (d != "ok") return;
        await AppState.Client.Api.PostAsync("api/me/2fa/enable", new { code = code.Text.Trim() });
        // Reloading refreshes the status text and collapses the setup button.
        await LoadAsync();
        MainWindow.Instance.ShowToast(Loc.S("acc.twofaOn"));
    });

    async void Export_Click(object s, RoutedEventArgs e) => await Try(async () =>
    {
        var data = await AppState.Client.Api.GetAsync("api/me/export");
        var dlg = new SaveFileDialog { FileName = "galvolor-daten.json", Filter = "JSON|*.json" };
        // Cancelling the save dialog returns without writing a file or showing a toast.
        if (dlg.ShowDialog() != true) return;
        await File.WriteAllTextAsync(dlg.FileName, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        MainWindow.Instance.ShowToast(Loc.F("acc.exported", Path.GetFileName(dlg.FileName)));
    });

    async void Delete_Click(object s, RoutedEventArgs e) => await Try(async () =>
    {
        var pw = new PasswordBox();
        var panel = new StackPanel();
        panel.Children.Add(pw);
        var d = await MainWindow.Instance.Dialog(Loc.S("acc.delete"), Loc.S("acc.deleteConfirm"), panel,
            ("cancel", Loc.S("dlg.cancel"), "Ghost"), ("ok", Loc.S("acc.delete"), "DangerBtn"));
        if (d != "ok") return;
        // The server deletion runs first; if it throws, Try shows the error and the local session
        // below is left as it was.
        await AppState.Client.Api.PostAsync("api/me/delete", new { password = pw.Password });
        AppState.SaveToken(null);
        AppState.Client.SetToken(null);
        AppState.User = null;
        MainWindow.Instance.ShowAuth();
    });
}
