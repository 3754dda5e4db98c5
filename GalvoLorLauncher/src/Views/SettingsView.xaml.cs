/*
 * Edits launcher settings in a form: library folder, server URL, language and parallel download
 * count. The constructor fills the controls from AppState.Settings. Save_Click writes them back,
 * applies the language, persists, and tells the server the new language when signed in. A changed
 * server URL forces a reconnect and a fresh sign-in. A separate button triggers the main window's
 * interactive client update check.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GalvoLor.Launcher.Services;

namespace GalvoLor.Launcher.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Pending download-count choice; it reaches the settings only when Save is clicked.
    /// </summary>
    private int _parallel;

    public SettingsView()
    {
        InitializeComponent();
        var s = AppState.Settings;
        LibraryRoot.Text = s.LibraryRoot;
        Server.Text = s.ServerUrl;
        // Any stored value other than "en", including the empty default, selects German.
        if (s.Language == "en") LangEn.IsChecked = true; else LangDe.IsChecked = true;
        _parallel = s.ParallelDownloads;
        // A stored count outside this list, such as 3, checks no button but stays in _parallel and
        // is saved back unchanged.
        foreach (var n in new[] { 1, 2, 4, 6, 8 })
        {
            var r = new RadioButton { Content = n.ToString(), Style = (Style)FindResource("Seg"), GroupName = "par", IsChecked = n == _parallel };
            // Each lambda captures its own loop value, so the clicked button sets its own count.
            r.Checked += (_, _) => _parallel = n;
            Parallel.Children.Add(r);
        }
        VersionText.Text = "CYDANIX Studios Hub · " + Loc.F("set.version", AppState.Version);
        UpdateHint.Text = Loc.I.Lang == "en"
            ? "Updates are checked at startup and regularly while the hub is open. New versions appear above and can be downloaded and installed directly. Games and settings are preserved."
            : "Updates werden beim Start und regelmäßig im geöffneten Hub geprüft. Neue Versionen erscheinen oben und lassen sich direkt herunterladen und installieren. Spiele und Einstellungen bleiben erhalten.";
        CheckUpdateBtn.Content = Loc.I.Lang == "en" ? "Check for updates" : "Nach Updates suchen";
    }

    private void Browse_Click(object s, RoutedEventArgs e)
    {
        // Falls back to no start folder when the text box does not name an existing directory.
        var d = new OpenFolderDialog { InitialDirectory = Directory.Exists(LibraryRoot.Text) ? LibraryRoot.Text : null };
        if (d.ShowDialog() == true) LibraryRoot.Text = d.FolderName;
    }

    private async void CheckUpdate_Click(object s, RoutedEventArgs e)
    {
        // Disabled so a second click cannot start an overlapping check; finally re-enables it even
        // if the check throws.
        CheckUpdateBtn.IsEnabled = false;
        try { await MainWindow.Instance.CheckClientUpdatesAsync(interactive: true); }
        finally { CheckUpdateBtn.IsEnabled = true; }
    }

    private async void Save_Click(object s, RoutedEventArgs e)
    {
        var cfg = AppState.Settings;
        var serverChanged = cfg.ServerUrl != Server.Text.Trim();
        cfg.LibraryRoot = LibraryRoot.Text.Trim();
        cfg.ParallelDownloads = _parallel;
        cfg.Language = LangEn.IsChecked == true ? "en" : "de";
        cfg.ServerUrl = Server.Text.Trim().TrimEnd('/');
        Loc.I.Set(cfg.Language);
        AppState.Save();
        try
        {
            // A failed server update is ignored, since the settings are already saved locally.
            if (AppState.User is not null) await AppState.Client.UpdateMeAsync(language: cfg.Language);
        }
        catch { }
        if (serverChanged)
        {
            // The old token belongs to the previous server, so it is dropped and the user must
            // sign in again.
            AppState.ReconnectClient();
            AppState.SaveToken(null);
            MainWindow.Instance.ShowAuth();
            await MainWindow.Instance.CheckServerAsync();
        }
        else
        {
            MainWindow.Instance.ShowToast(Loc.S("set.saved"));
        }
    }
}
