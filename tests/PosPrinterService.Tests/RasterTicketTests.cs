using System.Net.Http.Json;

namespace PosPrinterService.Tests;

/// <summary>A printer with RenderMode Image gets the ticket as GS v 0 raster slices.</summary>
public class RasterTicketTests
{
    [Fact]
    public async Task Markica_in_image_mode_arrives_as_raster_slices_whole_width_and_a_long_name_wraps()
    {
        using var printer = new TestPrinter();
        var client = TestPrinter.Service(TestPrinter.Network("markica", printer.Port, "Image")).CreateClient();

        async Task<byte[]> PrintAsync(string name)
        {
            var printed = printer.ReceiveAsync();
            (await client.PostAsJsonAsync("/markica", new { tableNumber = "5", items = new[] { new { name, qty = 2 } } })).EnsureSuccessStatusCode();
            return await printed;
        }

        var shortTicket = await PrintAsync("Пица");
        var slices = Slices(shortTicket);
        Assert.NotEmpty(slices);
        Assert.All(slices, s => Assert.Equal(72, s.WidthBytes));
        Assert.All(slices, s => Assert.InRange(s.Rows, 1, 128));
        Assert.Contains(slices, s => s.Dark > 0);
        // The text is drawn as pixels, not sent as code page bytes.
        var text = TestPrinter.Cp1251.GetBytes("Пица");
        Assert.Equal(-1, shortTicket.AsSpan().IndexOf(text));
        // All 42 columns fit on the paper: a dot row through a separator crosses each of its dashes.
        Assert.Contains(DarkRuns(slices), runs => runs.Count == 42 && runs.Distinct().Count() == 1);

        var longTicket = await PrintAsync(string.Join(' ', Enumerable.Repeat("Пица Капричиоза", 6)));
        Assert.True(Slices(longTicket).Sum(s => s.Rows) > slices.Sum(s => s.Rows));
    }

    /// <summary>Every GS v 0 command in the bytes: its width in bytes, its rows, its dark dots and its bits.</summary>
    private static List<(int WidthBytes, int Rows, int Dark, byte[] Bits)> Slices(byte[] bytes)
    {
        var slices = new List<(int, int, int, byte[])>();
        for (int i = 0; i + 8 <= bytes.Length; i++)
        {
            if (bytes[i] != 0x1D || bytes[i + 1] != 0x76 || bytes[i + 2] != 0x30) continue;
            int width = bytes[i + 4] | bytes[i + 5] << 8, rows = bytes[i + 6] | bytes[i + 7] << 8;
            var bits = bytes.AsSpan(i + 8, width * rows);
            int dark = 0;
            foreach (var b in bits) dark += System.Numerics.BitOperations.PopCount(b);
            slices.Add((width, rows, dark, bits.ToArray()));
            i += 7 + width * rows;
        }
        return slices;
    }

    /// <summary>The lengths of the runs of dark dots along each dot row of the slices.</summary>
    private static IEnumerable<List<int>> DarkRuns(List<(int WidthBytes, int Rows, int Dark, byte[] Bits)> slices)
    {
        foreach (var s in slices)
            for (int y = 0; y < s.Rows; y++)
            {
                var runs = new List<int>();
                for (int x = 0, run = 0; x <= s.WidthBytes * 8; x++)
                {
                    if (x < s.WidthBytes * 8 && (s.Bits[y * s.WidthBytes + x / 8] >> (7 - x % 8) & 1) == 1) run++;
                    else if (run > 0) { runs.Add(run); run = 0; }
                }
                yield return runs;
            }
    }
}
