using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PosPrinterService.Services;

internal static partial class RasterRenderer
{
    /// <summary>
    /// Packs the rendered bitmap into GS v 0 raster data: rows of width/8 bytes, top row first,
    /// most significant bit the leftmost pixel, a set bit a dark pixel.
    /// </summary>
    private static byte[] ToMonochrome(Bitmap bmp)
    {
        int widthBytes = bmp.Width / 8;
        var bits = new byte[widthBytes * bmp.Height];
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[bmp.Width * 4];
            for (int y = 0; y < bmp.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < widthBytes * 8; x++)
                {
                    // Pixels are stored B, G, R, A. Darker than mid-grey prints as a dot.
                    int level = (row[x * 4] + row[x * 4 + 1] + row[x * 4 + 2]) / 3;
                    if (level < 128)
                        bits[y * widthBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }
        }
        finally { bmp.UnlockBits(data); }
        return bits;
    }
}
