/*
 * Builds a 150 by 150 avatar image from a base64-encoded picture. When the picture is empty or
 * cannot be decoded, it instead draws a face on a 160-unit vector canvas from four palette
 * indices. The drawn result is frozen and scaled into the image with UniformToFill.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalvoLor.Launcher.Views;

public static class AvatarArt
{
    /// <summary>
    /// Parses a colour string into a brush, using a new BrushConverter on each call.
    /// </summary>
    static Brush B(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;

    // The description is a compact list of 4 indices into the editor palettes.
    // Invalid/missing values deliberately resolve to the local default avatar.
    public static Image Create(string config, string picture = "")
    {
        if (!string.IsNullOrEmpty(picture))
        {
            // Any decoding failure, including invalid base64, is swallowed and falls through to
            // the drawn avatar.
            try
            {
                using var ms = new MemoryStream(Convert.FromBase64String(picture));
                var source = new BitmapImage();
                source.BeginInit();
                // OnLoad reads the whole stream during EndInit, which lets the using statement
                // dispose the MemoryStream right after.
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.StreamSource = ms;
                source.EndInit();
                source.Freeze();
                return new Image { Source = source, Width = 150, Height = 150, Stretch = Stretch.UniformToFill };
            }
            catch { }
        }
        // Each comma-separated entry becomes a value from 0 to 5, so "2,x,1,9" gives [2,0,1,5]; an
        // empty config yields a single entry, which the length check below turns into four zeros.
        var parts = config.Split(',').Select(x => int.TryParse(x, out var n) ? Math.Clamp(n, 0, 5) : 0).ToArray();
        if (parts.Length != 4) parts = new int[4];
        var skin = new[] { "#F6D5BB", "#EBC09C", "#DDA573", "#B77C51", "#885336", "#503124" };
        var haircolor = new[] { "#17202B", "#653E27", "#DFBC64", "#B64E32", "#A8B4C1", "#2388D8" };
        var accent = new[] { "#008CFF", "#00BED1", "#C83E54", "#249865", "#8950CB", "#E8EDF4" };
        var group = new DrawingGroup();
        using (var d = group.Open())
        {
            d.DrawRoundedRectangle(B("#142338"), null, new Rect(0, 0, 160, 160), 24, 24);
            // Index 0 picks the skin colour, 1 the hair shape, 2 the hair colour, and 3 the accent
            // colour used here and in the band for shape 4.
            d.DrawEllipse(B(accent[parts[3]]), null, new Point(80, 166), 63, 62);
            d.DrawRoundedRectangle(B(skin[parts[0]]), null, new Rect(67, 89, 26, 32), 8, 8);
            d.DrawEllipse(B(skin[parts[0]]), null, new Point(80, 68), 35, 42);
            // Shape 5 draws no hair. Shape 3 draws a tall block and repaints a smaller face
            // ellipse over it so the hair frames the face. Shape 1 gets rounder horizontal
            // corners.
            if (parts[1] != 5)
            {
                d.DrawRoundedRectangle(B(haircolor[parts[2]]), null, new Rect(44, 24, 72, parts[1] == 3 ? 77 : 26), parts[1] == 1 ? 22 : 12, 12);
                if (parts[1] == 3) d.DrawEllipse(B(skin[parts[0]]), null, new Point(80, 70), 29, 33);
            }
            if (parts[1] == 4) d.DrawRoundedRectangle(B(accent[parts[3]]), null, new Rect(40, 23, 81, 22), 6, 6);
            d.DrawEllipse(Brushes.White, null, new Point(68, 68), 6, 5);
            d.DrawEllipse(Brushes.White, null, new Point(92, 68), 6, 5);
            d.DrawEllipse(B("#142338"), null, new Point(68, 69), 2.5, 3);
            d.DrawEllipse(B("#142338"), null, new Point(92, 69), 2.5, 3);
            d.DrawLine(new Pen(B("#A35B54"), 2.5), new Point(72, 88), new Point(88, 88));
        }
        group.Freeze();
        return new Image { Source = new DrawingImage(group), Width = 150, Height = 150, Stretch = Stretch.UniformToFill };
    }
}
