/*
 * Chooses each game's presentation by its slug: an accent colour, an optional logo and a hero
 * image. For bully, Art first tries a preview file from an admin-channel install that is checked
 * against its manifest entry, and otherwise draws a vector picture. Handball's art comes from
 * HandballMedia's cache. Unmatched slugs get null, so callers must allow for a missing picture.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalvoLor.Launcher.Core;
using GalvoLor.Shared;
namespace GalvoLor.Launcher.Services;

public static class GamePresentation {
    /// <summary>
    /// Bully's colour is fixed and ignores game.Accent. Other games parse the Accent string as a
    /// WPF colour, and any failure to convert falls back to a fixed blue.
    /// </summary>
    public static Color Accent(GameInfo game) {
        if (game.Slug == "bully") return Color.FromRgb(91, 215, 239);
        try { return (Color)ColorConverter.ConvertFromString(game.Accent); }
        catch { return Color.FromRgb(0, 140, 255); }
    }

    public static ImageSource? Logo(GameInfo game) => game.Slug != "get-the-couch-upstairs" ? null
        : new BitmapImage(new Uri("pack://application:,,,/LanveNex;component/Assets/Games/couch-logo-v1.png"));

    public static ImageSource? Art(GameInfo game) {
        if (game.Slug == "handball") return HandballMedia.Hero(game);
        if (game.Slug == "get-the-couch-upstairs") return new BitmapImage(new Uri("pack://application:,,,/LanveNex;component/Assets/Games/couch-hero-v1.png"));
        if (game.Slug == "unparteiisch") return new BitmapImage(new Uri("pack://application:,,,/LanveNex;component/Assets/Games/unparteiisch-hero.png"));
        if (game.Slug != "bully") return null;
        // An installed preview that passes the checks is used instead of the drawing. Null here
        // only means no usable file.
        var installed = TryInstalledBullyPreview(game);
        if (installed != null) return installed;
        // The fallback is drawn on a 1000 by 500 canvas. Freezing it after the context closes
        // makes it immutable and usable from other threads.
        var group = new DrawingGroup();
        using (var context = group.Open()) {
            context.DrawRectangle(new LinearGradientBrush(Color.FromRgb(9, 26, 47), Color.FromRgb(34, 88, 110), 35), null, new Rect(0, 0, 1000, 500));
            // The rotation and the clip pushed next stay in effect until the two Pops. The clip
            // reuses the rounded rectangle's bounds and radii, so the lines and circles stay
            // inside its outline.
            context.PushTransform(new RotateTransform(-14, 680, 250));
            context.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(170, 207, 220)), new Pen(Brushes.White, 5), new Rect(345, 55, 660, 390), 90, 90);
            context.PushClip(new RectangleGeometry(new Rect(345, 55, 660, 390), 90, 90));
            var cyan = new Pen(new SolidColorBrush(Color.FromArgb(135, 16, 85, 150)), 5);
            var red = new Pen(new SolidColorBrush(Color.FromArgb(150, 181, 51, 70)), 4);
            context.DrawLine(cyan, new Point(570, 55), new Point(570, 445));
            context.DrawLine(cyan, new Point(780, 55), new Point(780, 445));
            context.DrawLine(red, new Point(675, 55), new Point(675, 445));
            context.DrawEllipse(null, cyan, new Point(675, 250), 59, 59);
            foreach (var x in new[] { 450d, 900d }) foreach (var y in new[] { 155d, 345d }) context.DrawEllipse(null, red, new Point(x, y), 38, 38);
            context.DrawEllipse(Brushes.White, null, new Point(675, 250), 5, 5);
            // Both pops come before the last ellipse, so it is drawn upright and unclipped.
            context.Pop(); context.Pop();
            context.DrawEllipse(new SolidColorBrush(Color.FromRgb(4, 11, 20)), new Pen(new SolidColorBrush(Color.FromRgb(91, 215, 239)), 3), new Point(845, 387), 43, 17);
        }
        group.Freeze();
        return new DrawingImage(group);
    }

    private static ImageSource? TryInstalledBullyPreview(GameInfo game) {
        // Returns null unless the player has playable admin access. Below, the saved install
        // state, its manifest and its channel must also name bully and admin.
        if (!game.Access.CanPlay || !string.Equals(game.Access.Type, "admin", StringComparison.OrdinalIgnoreCase)) return null;
        try {
            var dir = AppState.InstallDir("bully");
            var state = InstallEngine.LoadState(dir);
            if (state == null || state.Game != "bully" || state.Manifest.Game != "bully" || state.Channel != "admin") return null;
            // SingleOrDefault throws on a duplicate entry, which the filter below catches. The
            // entry must declare a size from 1 byte to 8 MiB (8,388,608 bytes).
            var file = state.Manifest.Files.SingleOrDefault(file => file.Path == "Bully/Content/HubPreview/hero.png");
            if (file == null || file.Size <= 0 || file.Size > 8 * 1024 * 1024) return null;
            // Example: a dir of C:\X\bully\ trims to C:\X\bully, and the resolved file must start
            // with C:\X\bully\. A path that climbs out with .. is rejected, and so is a sibling
            // like C:\X\bully2.
            var baseFull = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
            var full = Path.GetFullPath(Path.Combine(baseFull, file.Path.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            using var raw = File.OpenRead(full);
            // Hashing reads the stream to its end, so the position is reset before the image is
            // decoded.
            if (raw.Length != file.Size || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(raw)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) return null;
            raw.Position = 0;
            var image = new BitmapImage();
            // OnLoad decodes everything during EndInit, so the stream can be disposed when the
            // method returns.
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = raw; image.DecodePixelWidth = 1600; image.EndInit();
            if (image.PixelWidth > 8192 || image.PixelHeight > 8192) return null;
            image.Freeze(); return image;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or FormatException or ArgumentException) { return null; }
    }
}
