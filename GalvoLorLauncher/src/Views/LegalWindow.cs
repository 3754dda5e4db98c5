/*
 * Shows one of three fixed legal pages in a themed window, first from an HTML copy embedded in the
 * application resources and then, once loaded, from a live fetch of the same URL. Both sources go
 * through Render, which takes the main element, removes svg, script, style and nav blocks and
 * turns h1–h3, p and li elements into FlowDocument paragraphs with clickable http, https and
 * mailto links. RefreshAsync uses the retry button's enabled state to keep fetches from
 * overlapping, and a token cancelled on close stops late results from touching the window. A
 * failed refresh leaves the last rendered text in place and only changes the status line.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using GalvoLor.Launcher.Services;

namespace GalvoLor.Launcher.Views;

public sealed class LegalWindow : Window
{
    private readonly string _url;
    private readonly TextBlock _status;
    private readonly FlowDocumentScrollViewer _reader;
    private readonly CancellationTokenSource _closed = new();
    private readonly Button _retry;
    /// <summary>
    /// Exact-match list of URLs; the embedded resource name comes from the path, so each entry
    /// needs a matching file, e.g. ".../agb/" maps to Assets/Legal/agb.html.
    /// </summary>
    public static bool Supports(string url) => url is "https://studio.example/impressum/" or "https://studio.example/datenschutz/" or "https://studio.example/agb/";
    public LegalWindow(string url)
    {
        _status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new(0,8,0,0) };
        _reader = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsToolBarVisible=false };
        // Checked before the URL is used to pick a title or build a resource path.
        if (!Supports(url)) throw new ArgumentException("Unknown legal document.", "url");
        _url = url;
        // "/agb/" gives the terms title and "/impressum/" the imprint title; only the remaining
        // whitelisted URL, "/datenschutz/", falls through to privacy.
        Title = Loc.S(url.Contains("/agb/") ? "legal.terms" : url.Contains("/impressum/") ? "legal.imprint" : "legal.privacy");
        // Sizes are clamped to the work area, and the minimums are clamped below them so MinWidth
        // never exceeds Width on small screens.
        Width = Math.Min(860, SystemParameters.WorkArea.Width); Height = Math.Min(740, SystemParameters.WorkArea.Height);
        MinWidth = Math.Min(420, Width); MinHeight = Math.Min(300, Height);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = (Brush)FindResource("Bg"); Foreground = (Brush)FindResource("Text"); FontFamily = (FontFamily)FindResource("Body"); ShowInTaskbar = false;
        var root = new Grid { Margin = new(24) }; root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new()); root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var header = new StackPanel { Margin = new(0,0,0,16) }; header.Children.Add(new TextBlock { Text = Title, FontSize = 24, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        header.Children.Add(new TextBlock { Text = url, Foreground=(Brush)FindResource("Muted"), FontSize=12 }); _status.Foreground=(Brush)FindResource("Muted"); header.Children.Add(_status); root.Children.Add(header);
        Grid.SetRow(_reader,1); root.Children.Add(_reader);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0,16,0,0) };
        var retry=new Button { Content=Loc.S("legal.retry"), Style=(Style)FindResource("Ghost"), Margin=new(0,0,8,0) }; _retry=retry; retry.Click += async (_,_)=>await RefreshAsync(); buttons.Children.Add(retry);
        var browser=new Button { Content=Loc.S("legal.browser"), Style=(Style)FindResource("Ghost"), Margin=new(0,0,8,0) }; browser.Click += (_,_)=>OpenLink(_url); buttons.Children.Add(browser);
        var close=new Button { Content=Loc.S("legal.close"), Style=(Style)FindResource("Primary"), IsCancel=true }; close.Click += (_,_)=>Close(); buttons.Children.Add(close);
        Grid.SetRow(buttons,2); root.Children.Add(buttons); Content=root;
        // The path "/datenschutz/" is trimmed to "datenschutz", giving
        // .../Assets/Legal/datenschutz.html.
        var resource = $"pack://application:,,,/LanveNex;component/Assets/Legal/{new Uri(url).AbsolutePath.Trim('/')}.html";
        // The snapshot renders synchronously so the window has content before any network call; if
        // it lacks a main element, Render throws and construction fails.
        using var stream=Application.GetResourceStream(new Uri(resource)).Stream; using var html=new StreamReader(stream); Render(html.ReadToEnd()); _status.Text=Loc.S("legal.snapshot");
        // Closing cancels _closed, which aborts a pending fetch and makes any later RefreshAsync
        // call return at once.
        Loaded += async (_,_)=>await RefreshAsync(); Closed+=(_,_)=>_closed.Cancel(); PreviewKeyDown += (_,e)=>{ if(e.Key == Key.Escape){ Close(); e.Handled=true; } };
    }
    public async Task RefreshAsync()
    {
        // A disabled retry button means a fetch is in flight, so the Loaded handler and repeated
        // clicks cannot start a second one.
        if (!_retry.IsEnabled || _closed.IsCancellationRequested) return;
        _retry.IsEnabled = false;
        // Any failure here, including timeout, an HTTP error status, the size limit or Render
        // finding no content, ends in the offline status unless the window has closed.
        try
        {
            // Linked so that either closing the window or the 8-second limit cancels the request
            // and reads.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode and shows
            // the offline status.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var client = new HttpClient(handler);
            using var request = new HttpRequestMessage(HttpMethod.Get, _url);
            request.Headers.CacheControl = new() { NoCache = true };
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var buffer = new MemoryStream(); var bytes = new byte[8192]; int n;
            // Reads 8 KB chunks and stops at 524,288 bytes: with 520,000 buffered, a full
            // 8,192-byte chunk makes 528,192 and throws.
            while ((n = await source.ReadAsync(bytes, timeout.Token)) > 0) { if (buffer.Length + n > 524_288) throw new IOException("Document too large."); buffer.Write(bytes,0,n); }
            if (_closed.IsCancellationRequested) return;
            // The body is decoded as UTF-8 whatever charset the server declares.
            Render(Encoding.UTF8.GetString(buffer.ToArray())); _status.Text=Loc.S("legal.live");
        }
        catch { if (!_closed.IsCancellationRequested) _status.Text=Loc.S("legal.offline"); }
        finally { _retry.IsEnabled = true; }
    }
    private void Render(string html)
    {
        // The lazy match takes the first main element up to its first closing tag.
        var match = Regex.Match(html, "<main\\b[^>]*>(.*?)</main>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!match.Success) throw new IOException("No document content.");
        // The backreference makes each removed block end at a closing tag of the same name.
        var main = Regex.Replace(match.Groups[1].Value, "<(svg|script|style|nav)\\b[^>]*>.*?</\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var document = new FlowDocument { FontFamily=FontFamily, FontSize=15, TextAlignment=TextAlignment.Left, Foreground=Foreground, Background=Background, PagePadding=new(0,0,16,0) };
        // Only h1–h3, p and li elements become paragraphs; text outside them is dropped.
        foreach (Match element in Regex.Matches(main, "<(h[1-3]|p|li)\\b[^>]*>(.*?)</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            var paragraph = new Paragraph { Margin=new(0,0,0,12), LineHeight=24 };
            // All three heading levels share one size and weight.
            if (element.Groups[1].Value.StartsWith("h", StringComparison.OrdinalIgnoreCase)) { paragraph.FontSize=20; paragraph.FontWeight=FontWeights.Bold; paragraph.Margin=new(0,12,0,10); }
            if (string.Equals(element.Groups[1].Value, "li", StringComparison.OrdinalIgnoreCase)) paragraph.Inlines.Add(new Run("• "));
            var text = element.Groups[2].Value; var position=0;
            // Text before each link becomes a plain Run and position moves past the link, so the
            // remainder is added after the loop.
            foreach (Match link in Regex.Matches(text, "<a\\b[^>]*href=[\"']([^\"']+)[\"'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                paragraph.Inlines.Add(new Run(Plain(text[position..link.Index])));
                // The href is resolved against the page URL, so "/agb/" becomes absolute; schemes
                // other than http, https and mailto render as plain text.
                if (Uri.TryCreate(new Uri(_url), WebUtility.HtmlDecode(link.Groups[1].Value), out var target) && target.Scheme is "https" or "http" or "mailto")
                {
                    var hyperlink = new Hyperlink(new Run(Plain(link.Groups[2].Value))) { Foreground=(Brush)FindResource("Lime"), ToolTip=target.ToString() };
                    hyperlink.Click += (_,_)=>OpenLink(target.ToString()); paragraph.Inlines.Add(hyperlink);
                }
                else paragraph.Inlines.Add(new Run(Plain(link.Groups[2].Value)));
                position = link.Index + link.Length;
            }
            paragraph.Inlines.Add(new Run(Plain(text[position..])));
            document.Blocks.Add(paragraph);
        }
        // Throwing before the assignment keeps the previous document on screen when a refresh
        // yields nothing.
        if (document.Blocks.Count==0) throw new IOException("Empty document."); _reader.Document = document;
    }
    /// <summary>
    /// Tags are stripped before entities are decoded, so an escaped "&amp;lt;b&amp;gt;" survives as
    /// visible text instead of being removed.
    /// </summary>
    private static string Plain(string value) => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(value, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", ""));
    /// <summary>
    /// Shell execution hands the URL to the system's default handler; if that fails, the status
    /// line shows the URL.
    /// </summary>
    private void OpenLink(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute=true }); } catch { _status.Text=Loc.S("legal.openError") + " " + url; } }
}
