using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace PosPrinterService.Services;

/// <summary>A single text line to rasterize.</summary>
internal record RasterLine(string Text, TextAlign Align, bool Bold, bool Big);

/// <summary>
/// Rasterizes text lines into a 1-bit bitmap (for GS v 0), so the text prints as pixels
/// instead of relying on the printer's built-in font. Font metrics are in pixels and
/// NoFontFallback is set so GDI+ does not substitute glyphs from other fonts.
/// </summary>
internal static partial class RasterRenderer
{
    private const string FontName = "Consolas";

    /// <summary>Rasterizes lines to a monochrome bitmap widthPx wide (rounded down to a
    /// multiple of 8), with widthChars monospace columns per line.
    /// Returns (packed bits, widthBytes, heightPx).</summary>
    public static (byte[] Bits, int WidthBytes, int HeightPx) Render(
        IReadOnlyList<RasterLine> lines, int widthChars, int widthPx)
    {
        // GS v 0 packs eight pixels per byte, so the width must be a whole number of bytes; 580 px
        // becomes 576 px, giving 72 bytes per row.
        widthPx -= widthPx % 8;
        using var normal = FitFont(widthPx, widthChars);
        using var bold = new Font(normal, FontStyle.Bold);
        using var big = new Font(normal.FontFamily, normal.Size * 2, FontStyle.Regular, GraphicsUnit.Pixel);
        using var bigBold = new Font(big, FontStyle.Bold);

        // Wrap to columns and pair each wrapped piece with its font and alignment.
        var rows = new List<(string Text, RasterLine Src, Font Font)>();
        foreach (var raw in lines)
        {
            var font = raw.Big ? (raw.Bold ? bigBold : big) : (raw.Bold ? bold : normal);
            // Double-size text takes two columns per character, so a 48-column paper fits 24 big
            // characters per row.
            var maxChars = raw.Big ? widthChars / 2 : widthChars;
            foreach (var piece in Wrap(raw.Text, maxChars))
                rows.Add((piece, raw, font));
        }

        // At least one pixel high, so an empty line list still yields a valid bitmap.
        var heightPx = Math.Max(1, rows.Sum(row => (int)Math.Ceiling(row.Font.GetHeight())));
        using var bmp = new Bitmap(widthPx, heightPx, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            // NoFontFallback keeps GDI+ from substituting glyphs from other fonts.
            using var fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
            fmt.FormatFlags |= StringFormatFlags.NoFontFallback;
            var y = 0f;
            foreach (var (text, src, font) in rows)
            {
                var w = g.MeasureString(text, font, PointF.Empty, fmt).Width;
                // Centre and right offsets are clamped at zero so text wider than the paper starts
                // at the left edge instead of being cut off on the left.
                var x = src.Align switch
                {
                    TextAlign.Center => Math.Max(0, (widthPx - w) / 2),
                    TextAlign.Right => Math.Max(0, widthPx - w),
                    _ => 0f,
                };
                g.DrawString(text, font, Brushes.Black, x, y, fmt);
                // Row heights are rounded up the same way as the bitmap height, so the rows never
                // run past the bottom.
                y += (float)Math.Ceiling(font.GetHeight());
            }
        }
        return (ToMonochrome(bmp), widthPx / 8, heightPx);
    }

    /// <summary>A font scaled so widthChars monospace columns fit in widthPx.</summary>
    private static Font FitFont(int widthPx, int widthChars)
    {
        using var tmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(tmp);
        using var probe = new Font(FontName, 100f, FontStyle.Regular, GraphicsUnit.Pixel);
        // Average of ten wide glyphs at a 100 px probe size gives the per-column width; the ratio
        // to the wanted width then scales that 100 px linearly.
        var charWidth = g.MeasureString(new string('M', 10), probe, PointF.Empty, StringFormat.GenericTypographic).Width / 10f;
        // Render sets each glyph on whole dots, so a column is a whole number of dots, rounded
        // down: 576 px over 42 columns gives 13 dots a column, not 13.71 drawn as 14.
        var wanted = widthPx / widthChars;
        return new Font(FontName, 100f * wanted / charWidth, FontStyle.Regular, GraphicsUnit.Pixel);
    }

    private static IEnumerable<string> Wrap(string text, int maxChars)
    {
        // A non-positive width returns the text unwrapped rather than looping forever.
        if (maxChars <= 0 || text.Length <= maxChars) { yield return text; yield break; }
        var rest = text;
        while (rest.Length > maxChars)
        {
            var cut = rest.LastIndexOf(' ', maxChars);
            // No space to break at within the limit, so the word is split hard at maxChars.
            if (cut <= 0) cut = maxChars;
            yield return rest[..cut].TrimEnd();
            rest = rest[cut..].TrimStart();
        }
        if (rest.Length > 0) yield return rest;
    }
}
