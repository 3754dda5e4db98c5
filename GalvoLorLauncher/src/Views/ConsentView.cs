/*
 * Builds, entirely in code, a consent screen where a signed-in user must accept the privacy notice
 * and the terms before entering the app. Two checkboxes gate a continue button. Accepting posts
 * the acceptance with the current notices version and switches the main window to the shell.
 * Logging out clears the saved and client tokens and returns to the sign-in view. Errors from the
 * acceptance call appear in a message block at the bottom.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalvoLor.Launcher.Services;

namespace GalvoLor.Launcher.Views;

public sealed class ConsentView : UserControl
{
    public ConsentView()
    {
        var panel = new StackPanel { MaxWidth = 650, Margin = new Thickness(30), VerticalAlignment = VerticalAlignment.Top };
        panel.Children.Add(new TextBlock { Text = Loc.S("consent.title"), FontSize = 30, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = Loc.S("consent.info"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 16) });
        // Each pair gives a path slug for the legal page and the localization key for its button
        // label.
        foreach (var (slug, key) in new[] { ("datenschutz", "legal.privacy"), ("agb", "legal.terms") })
        {
            var link = new Button { Content = Loc.S(key), Style = (Style)FindResource("Ghost"), HorizontalAlignment = HorizontalAlignment.Left };
            // The legal page opens as a modal dialog owned by the main window, so the consent
            // screen is blocked until it closes.
            link.Click += (_, _) => new LegalWindow("https://studio.example/" + slug + "/") { Owner = MainWindow.Instance }.ShowDialog();
            panel.Children.Add(link);
        }
        var privacy = new CheckBox { Content = new TextBlock { Text = Loc.S("consent.privacy"), TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 16, 0, 12) };
        var terms = new CheckBox { Content = new TextBlock { Text = Loc.S("consent.terms"), TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 0, 0, 20) };
        panel.Children.Add(privacy);
        panel.Children.Add(terms);
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var accept = new Button { Content = Loc.S("consent.continue"), Style = (Style)FindResource("Primary"), IsEnabled = false };
        // All four handlers recompute the same condition, so the button is enabled only while both
        // boxes are checked; IsChecked is a nullable bool, hence the comparison with true.
        privacy.Checked += (_, _) => accept.IsEnabled = privacy.IsChecked == true && terms.IsChecked == true;
        privacy.Unchecked += (_, _) => accept.IsEnabled = privacy.IsChecked == true && terms.IsChecked == true;
        terms.Checked += (_, _) => accept.IsEnabled = privacy.IsChecked == true && terms.IsChecked == true;
        terms.Unchecked += (_, _) => accept.IsEnabled = privacy.IsChecked == true && terms.IsChecked == true;
        accept.Click += async (_, _) =>
        {
            // Checks the boxes again so the post is never sent unless both are checked.
            if (privacy.IsChecked != true || terms.IsChecked != true) return;
            // Disabled during the request so repeated clicks send no duplicate posts; it is
            // re-enabled only when the call fails.
            accept.IsEnabled = false;
            try
            {
                await AppState.Client.Api.PostAsync("api/community/privacy", new { version = MainWindow.NoticesVersion, privacy = true, terms = true });
                MainWindow.Instance.ShowShell();
            }
            catch (Exception ex) { message.Text = ex.Message; accept.IsEnabled = true; }
        };
        panel.Children.Add(accept);
        var logout = new Button { Content = Loc.S("nav.logout"), Style = (Style)FindResource("Ghost"), Margin = new Thickness(0, 8, 0, 8) };
        logout.Click += async (_, _) =>
        {
            // Server logout errors are swallowed so local sign-out always proceeds.
            try { await AppState.Client.LogoutAsync(); } catch { }
            AppState.SaveToken(null);
            AppState.Client.SetToken(null);
            AppState.User = null;
            MainWindow.Instance.ShowAuth();
        };
        panel.Children.Add(logout);
        panel.Children.Add(message);
        // A scroll viewer keeps long localized text reachable in small windows.
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
