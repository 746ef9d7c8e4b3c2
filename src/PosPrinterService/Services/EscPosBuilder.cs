using System;
using System.Collections.Generic;
using System.Text;

namespace PosPrinterService.Services
{
    /// <summary>
    /// Accumulates ESC/POS commands. Methods append to an internal buffer and return this
    /// so calls can be chained. Call Build() to get the final byte sequence.
    ///
    /// Two render modes (chosen per printer via config):
    ///  - Text  : send CP1251 bytes + ESC/POS code-page/align/bold/size commands. Fast, works
    ///            for printers whose firmware has a Cyrillic code page.
    ///  - Image : render the receipt as a monochrome bitmap and send it via GS v 0 raster:
    ///            Cyrillic on any printer, at the configured dot width, but much more data
    ///            and slower to print.
    /// </summary>
    public class EscPosBuilder
    {
        private readonly Encoding _cyrillic;
        private readonly bool _imageMode;
        private readonly int _widthChars;
        private readonly int _widthDots;

        private readonly List<byte> _buf = new List<byte>();
        private TextAlign _align = TextAlign.Left;
        private bool _bold, _big;

        // Image-mode state
        private readonly List<RasterLine> _pendingLines = new List<RasterLine>();
        private readonly StringBuilder _partialLine = new StringBuilder();

        public EscPosBuilder(PrinterConfig? config = null)
        {
            _cyrillic = Encoding.GetEncoding(1251);
            // Without a config, or with any RenderMode other than "Image" (case-insensitive), the
            // builder uses text mode.
            _imageMode = config != null && config.RenderMode.Equals("Image", StringComparison.OrdinalIgnoreCase);
            // These fallbacks apply only when no config is passed. A PrinterConfig supplies its
            // own defaults, e.g. 42 chars.
            _widthChars = config?.PaperWidthChars ?? 48;
            _widthDots = config?.PaperWidthDots ?? 576;
        }

        public EscPosBuilder Init()
        {
            // Resets the printer's formatting so bold, size or alignment from a previous job
            // doesn't carry over. It is buffered in image mode too.
            _buf.AddRange(new byte[] { 0x1B, 0x40 }); // ESC @
            return this;
        }

        /// <summary>Select character code table. n=17 is the standard CP1251 for most printers.</summary>
        public EscPosBuilder SetCodePage(byte n)
        {
            if (_imageMode) return this; // irrelevant: text rasterised as pixels
            _buf.AddRange(new byte[] { 0x1C, 0x2E });             // cancel Kanji mode
            _buf.AddRange(new byte[] { 0x1B, 0x74, n });          // ESC t n
            return this;
        }

        public EscPosBuilder Align(TextAlign align)
        {
            // Stored before the mode check so that in image mode it applies to every line added
            // after this call.
            _align = align;
            if (_imageMode) return this; // applied per line at render time
            byte a = align switch { TextAlign.Left => 0, TextAlign.Center => 1, TextAlign.Right => 2, _ => 0 };
            _buf.AddRange(new byte[] { 0x1B, 0x61, a });
            return this;
        }

        public EscPosBuilder Bold(bool on)
        {
            _bold = on;
            if (_imageMode) return this;
            _buf.AddRange(new byte[] { 0x1B, 0x45, (byte)(on ? 1 : 0) });
            return this;
        }

        public EscPosBuilder BigText(bool on) // double width + height
        {
            _big = on;
            if (_imageMode) return this;
            // 0x11 sets both the width and height multipliers to 2. 0x00 returns to normal size.
            byte s = (byte)(on ? 0x11 : 0x00);
            _buf.AddRange(new byte[] { 0x1D, 0x21, s });
            return this;
        }

        public EscPosBuilder Underline(bool on)
        {
            if (_imageMode) return this;
            _buf.AddRange(new byte[] { 0x1B, 0x2D, (byte)(on ? 1 : 0) });
            return this;
        }

        /// <summary>Write text + newline.</summary>
        public EscPosBuilder Line(string text = "")
        {
            if (_imageMode)
            {
                // Text queued by Text() is prefixed, so Text("a").Line("b") renders as one line
                // "ab" with the formatting current at this call.
                _pendingLines.Add(new RasterLine(_partialLine?.ToString() + text, _align, _bold, _big));
                _partialLine.Clear();
                return this;
            }
            // Characters CP1251 cannot represent are replaced by the encoder's replacement
            // character.
            _buf.AddRange(_cyrillic.GetBytes(text));
            _buf.Add(0x0A);
            return this;
        }

        /// <summary>Write text without newline (for mid-line formatting like totals).</summary>
        public EscPosBuilder Text(string text)
        {
            if (_imageMode)
            {
                _partialLine.Append(text);
                return this;
            }
            _buf.AddRange(_cyrillic.GetBytes(text));
            return this;
        }

        public EscPosBuilder NewLine() => Line("");

        /// <summary>Feed n lines.</summary>
        public EscPosBuilder FeedLines(int n)
        {
            // Queued image lines must be rasterised first so the feed lands after them, not
            // before.
            FlushImage(); // paper advance between pages
            // n is cast to a byte, so values above 255 wrap: 300 feeds 44 lines.
            _buf.AddRange(new byte[] { 0x1B, 0x64, (byte)n });
            return this;
        }

        /// <summary>Print a horizontal rule of the given width.</summary>
        public EscPosBuilder Separator(int width, char ch = '-') => Line(new string(ch, width));

        /// <summary>Print left/right aligned in a given char width.</summary>
        public EscPosBuilder TwoColumn(string left, string right, int width)
        {
            // Only the left text is cut, so the right text stays whole. Example: width 42 and a
            // 7-char right text leave the left at most 34 chars.
            if (left.Length + right.Length + 1 > width)
            {
                int maxLeft = Math.Max(0, width - right.Length - 1);
                left = left.Length > maxLeft ? left.Substring(0, maxLeft) : left;
            }
            int gap = width - left.Length - right.Length;
            // If the right text alone is too wide, the gap is forced to 1 and the line runs past
            // width.
            if (gap < 1) gap = 1;
            return Line(left + new string(' ', gap) + right);
        }

        /// <summary>Partial cut with feed. partial=false for full cut.</summary>
        public EscPosBuilder Cut(bool partial = true)
        {
            // Feeds 4 lines so the last printed line is past the cut. This also flushes pending
            // image lines.
            FeedLines(4);
            _buf.AddRange(new byte[] { 0x1D, 0x56, (byte)(partial ? 1 : 0) });
            return this;
        }

        /// <summary>
        /// Monochrome raster bitmap: GS v 0 raster. 1 bit per pixel, MSB left;
        /// 1 = black. widthBytes = image width / 8.
        /// </summary>
        public EscPosBuilder RasterImage(byte[] monochromeBitmap, int widthBytes, int heightPixels)
        {
            _buf.AddRange(new byte[] { 0x1D, 0x76, 0x30, 0x00 });
            // Width and height are sent low byte first as xL xH yL yH. Example: 72 bytes × 128
            // rows is 48 00 80 00.
            _buf.Add((byte)(widthBytes & 0xFF));
            _buf.Add((byte)((widthBytes >> 8) & 0xFF));
            _buf.Add((byte)(heightPixels & 0xFF));
            _buf.Add((byte)((heightPixels >> 8) & 0xFF));
            _buf.AddRange(monochromeBitmap);
            return this;
        }

        public byte[] Build()
        {
            FlushImage(); // anything still buffered becomes the last page
            return _buf.ToArray();
        }

        /// <summary>Turn accumulated text lines into a raster image and append it to the buffer.</summary>
        private void FlushImage()
        {
            if (!_imageMode) return;
            // Text() content with no closing Line() would otherwise be lost.
            if (_partialLine != null && _partialLine.Length > 0) Line(""); // last line without \n

            if (_pendingLines.Count == 0) return;
            var (bits, widthBytes, totalHeight) = RasterRenderer.Render(_pendingLines, _widthChars, _widthDots);
            // Clearing here makes lines added later start a new image.
            _pendingLines.Clear();

            // Send in 128-row slices so the printer doesn't time out on
            // one huge command for a long slip.
            const int slice = 128;
            for (int y = 0; y < totalHeight; y += slice)
            {
                // The last slice may be shorter: 300 rows go out as 128, 128 and 44.
                int h = Math.Min(slice, totalHeight - y);
                var part = new byte[widthBytes * h];
                // Rows are stored back to back, widthBytes each, so row y starts at y *
                // widthBytes.
                Array.Copy(bits, y * widthBytes, part, 0, part.Length);
                RasterImage(part, widthBytes, h);
            }
        }
    }
}
