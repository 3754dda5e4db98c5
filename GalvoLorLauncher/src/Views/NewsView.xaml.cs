/*
 * Builds the news feed as code-generated cards each time the control is loaded. It fetches items
 * for the current UI language, then turns each into a bordered card. The card has an optional
 * patch pill, a timestamp and game line, a title and a body. Any failure is shown as red text in
 * the same list.
 */
using System.Windows;
using System.Windows.Controls;
using GalvoLor.Launcher.Services;

namespace GalvoLor.Launcher.Views;

public partial class NewsView : UserControl
{
    public NewsView()
    {
        InitializeComponent();
        // Runs on every Loaded, not just once, so the feed is fetched again whenever the view is
        // re-added to the visual tree.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clearing first keeps a reload from stacking a second copy of the cards under the first.
        List.Children.Clear();
        try
        {
            var items = await AppState.Client.NewsAsync(null, Loc.I.Lang);
            // The loop below does nothing for an empty list, so this message is the only child.
            if (items.Count == 0)
                List.Children.Add(new TextBlock { Text = Loc.S("news.empty"), Style = (Style)FindResource("MutedText") });

            foreach (var n in items)
            {
                var card = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 14) };
                // Pinned items keep the card style but get a lime border to stand out.
                if (n.Pinned) card.BorderBrush = (System.Windows.Media.Brush)FindResource("Lime");
                var sp = new StackPanel();
                var head = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
                // Only items of kind "patch" get a pill, and it shows "patch" plus the version
                // when one is present.
                if (n.Kind == "patch")
                    head.Children.Add(new Border
                    {
                        Style = (Style)FindResource("Pill"),
                        Background = (System.Windows.Media.Brush)FindResource("LimeSoft"),
                        BorderBrush = (System.Windows.Media.Brush)FindResource("Lime"),
                        Margin = new Thickness(0, 0, 8, 0),
                        Child = new TextBlock
                        {
                            Text = Loc.S("news.patch") + (n.Version != null ? " " + n.Version : ""),
                            FontSize = 11, FontWeight = FontWeights.Bold,
                            Foreground = (System.Windows.Media.Brush)FindResource("Lime")
                        }
                    });
                head.Children.Add(new TextBlock
                {
                    Text = n.PublishedAt.LocalDateTime.ToString("dd.MM.yyyy HH:mm")
                           + (n.Game != null ? " · " + n.Game : ""),
                    FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("Dim"),
                    VerticalAlignment = VerticalAlignment.Center
                });
                sp.Children.Add(head);
                sp.Children.Add(new TextBlock { Text = n.Title, Style = (Style)FindResource("H2"), Margin = new Thickness(0, 0, 0, 8) });
                sp.Children.Add(new TextBlock { Text = n.Body, Style = (Style)FindResource("MutedText"), LineHeight = 22 });
                card.Child = sp;
                List.Children.Add(card);
            }
        }
        catch (Exception ex)
        {
            // An exception partway through the loop, such as a missing resource key, leaves the
            // cards already built and appends the message after them.
            List.Children.Add(new TextBlock { Text = ex.Message, Foreground = (System.Windows.Media.Brush)FindResource("Danger") });
        }
    }
}
