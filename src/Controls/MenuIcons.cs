using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TermitMc.Controls;

/// <summary>
/// Иконки пунктов ПКМ.
/// </summary>
public static class MenuIcons
{
    /// <summary>
    /// Fallback chain: glyphs missing from the MDL2 font are looked up in the next listed fonts.
    /// </summary>
    private const string FontFamilyName = "Segoe MDL2 Assets, Segoe UI Symbol, Segoe UI";

    /// <summary>
    /// Иконка пункта меню по Segoe MDL2 Assets, окрашенная по смыслу действия
    /// (<paramref name="actionKey"/>). Без ключа — FgMuted.
    /// </summary>
    public static TextBlock Glyph(string glyph, string? actionKey = null)
    {
        var block = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily(FontFamilyName),
            FontSize = 13,
            MinWidth = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        Recolor(block, actionKey);
        return block;
    }

    /// <summary>Перекрасить уже созданный глиф — на смене темы.</summary>
    public static void Recolor(TextBlock glyph, string? actionKey)
        => glyph.Foreground = ActionBrush(actionKey);

    public static SolidColorBrush ActionBrush(string? actionKey)
    {
        // Frozen brushes cannot change afterwards, so a theme switch needs Recolor to assign a new
        // one.
        var brush = new SolidColorBrush(ActionColor(actionKey));
        brush.Freeze();
        return brush;
    }

    public static Color ActionColor(string? actionKey)
    {
        // Собственный цвет глифа из палитры темы (MenuGlyph*).
        if (actionKey != null
            && Application.Current?.TryFindResource(GlyphKey(actionKey)) is SolidColorBrush themeGlyph)
            return themeGlyph.Color;
        // Цвет действия из палитры темы (Action*): почти серый — приглушённый цвет,
        // иначе осветлённый для тёмной темы.
        if (actionKey != null
            && Application.Current?.TryFindResource("Action" + Title(actionKey))
                is SolidColorBrush themeAction)
        {
            var c = themeAction.Color;
            // A spread under 24 between the largest and smallest channel counts as grey; e.g.
            // (120,128,135) has spread 15 and falls back to the muted colour.
            if (Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) < 24)
                return MutedColor();
            return TintForMenu(c);
        }
        return MutedColor();
    }

    private static string GlyphKey(string? actionKey)
        => actionKey != null ? "MenuGlyph" + Title(actionKey) : "FgMuted";
    /// <summary>
    /// Capitalises the first letter only, e.g. "delete" → "Delete" for the "ActionDelete" or
    /// "MenuGlyphDelete" key; an empty key throws here.
    /// </summary>
    private static string Title(string key) => char.ToUpperInvariant(key[0]) + key[1..];

    /// <summary>PNG-копия того же глифа (20×20).</summary>
    public static Stream IconStream(string glyph, string? actionKey = null)
    {
        // Uses MDL2 alone, without the TextBlock fallback fonts, and size 14 instead of 13, so the
        // PNG can differ from the on-screen glyph.
        var face = new Typeface(new FontFamily("Segoe MDL2 Assets"),
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var formatted = new FormattedText(glyph, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, face, 14, ActionBrush(actionKey), 1);

        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            // Центруем по холсту; глиф шире холста прижимается к краю.
            var x = Math.Max(0, (20 - formatted.Width) / 2);
            // For a 14-unit-tall glyph y = (20 − 14) / 2 = 3; a glyph taller than 20 starts at 0
            // and is clipped at the bottom.
            var y = Math.Max(0, (20 - formatted.Height) / 2);
            ctx.DrawText(formatted, new Point(x, y));
        }
        // 96 DPI makes one device-independent unit one pixel, so the bitmap is exactly 20×20 px.
        var bitmap = new RenderTargetBitmap(20, 20, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var stream = new MemoryStream();
        encoder.Save(stream);
        // Rewound so the caller reads the PNG from the first byte; the caller owns and disposes
        // the stream.
        stream.Position = 0;
        return stream;
    }

    /// <summary>Тёмный UI: основной цвет текста (FgMain) светлый или не задан.</summary>
    private static bool IsDarkUi()
        => Application.Current?.TryFindResource("FgMain") is not SolidColorBrush fg
        || RelativeLuminance(fg.Color) >= 0.45;

    /// <summary>Доля пути к белому при осветлении цвета на тёмном UI.</summary>
    private const double TintToWhiteShare = 0.55;

    /// <summary>На тёмном UI цвет действия смешивается с белым.</summary>
    private static Color TintForMenu(Color c)
        => IsDarkUi() ? Mix(c, Colors.White, TintToWhiteShare) : c;

    /// <summary>
    /// Linear per-channel blend; with t = 0.55, red 200 toward white becomes 200 + 55 × 0.55 =
    /// 230.25 → 230. Alpha is dropped and becomes opaque.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));

    private static double RelativeLuminance(Color c)
    {
        // sRGB channel linearisation; relative luminance of white is 1 and of black 0, so the 0.45
        // threshold in IsDarkUi means fairly light text.
        static double L(double v) { v /= 255.0; return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
        return 0.2126 * L(c.R) + 0.7152 * L(c.G) + 0.0722 * L(c.B);
    }

    /// <summary>Приглушённый цвет темы: FgMuted, иначе FgMain, иначе белый.</summary>
    internal static Color MutedColor()
    {
        if (Application.Current?.TryFindResource("FgMuted") is SolidColorBrush muted)
            return muted.Color;
        // White is the final fallback for when the app has no theme resources.
        return (Application.Current?.TryFindResource("FgMain") as SolidColorBrush)?.Color ?? Colors.White;
    }
}
