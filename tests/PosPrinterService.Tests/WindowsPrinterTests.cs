/*
 * Runs the service with the prosmekta printer from appsettings.json on its Windows connection and
 * checks the results through the queue POS-80: the spool file it writes in the run folder, the
 * /printers list and the /status codes. Two extra keys, one naming an unknown queue and one naming
 * none, cover the not-found and not-configured codes. A CUPS disable and enable around one test
 * covers a paused queue.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PosPrinterService.Tests;

/// <summary>
/// The "prosmekta" printer of appsettings.json, a Windows printer: on this machine the spooler
/// stand-in (stubs/winspool) over the CUPS queue POS-80 that stubs/start.sh adds.
/// </summary>
public class WindowsPrinterTests
{
    private const string Queue = "POS-80";

    private static readonly string SpoolFile = Path.Combine(RunFolder(), Queue + ".prn");

    /// <summary>
    /// ghost names a queue that does not exist and unnamed has no WindowsPrinterName at all.
    /// prosmekta comes from appsettings.json unchanged.
    /// </summary>
    private readonly HttpClient _client = TestPrinter.Service(
        ("Printing:Printers:ghost:Connection", "Windows"),
        ("Printing:Printers:ghost:WindowsPrinterName", "NoSuchQueue"),
        ("Printing:Printers:unnamed:Connection", "Windows")).CreateClient();

    /// <summary>
    /// Walks up from the test binaries until a folder holds stubs/start.sh, so this assumes that
    /// script lies in some ancestor folder.
    /// </summary>
    private static string RunFolder()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "start.sh"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "run");
    }

    private async Task<Dictionary<string, string?>> StatusCodesAsync() =>
        (await _client.GetFromJsonAsync<JsonElement>("/status")).GetProperty("printers").EnumerateArray()
            .ToDictionary(p => p.GetProperty("printerKey").GetString()!, p => p.GetProperty("code").GetString());

    /// <summary>
    /// Runs a CUPS command with the queue name as its argument and waits for it to exit, so the
    /// queue's state has changed before the next status call.
    /// </summary>
    private static void Cups(string command) => Process.Start(command, Queue).WaitForExit();

    [Fact]
    public async Task Prosmekta_on_the_Windows_printer_lands_in_the_spooler()
    {
        // The spool file keeps growing across jobs, so only the bytes past its earlier length
        // belong to this print.
        long before = File.Exists(SpoolFile) ? new FileInfo(SpoolFile).Length : 0;

        var response = await _client.PostAsJsonAsync("/prosmekta", new
        {
            tableNumber = "12",
            items = new object[] { new { name = "Пастрмајлија", qty = 1, price = 280 }, new { name = "Скопско", qty = 2, price = 120 } },
        });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var text = TestPrinter.Cp1251.GetString(File.ReadAllBytes(SpoolFile).AsSpan((int)before));
        Assert.Contains("Маса: 12", text);
        Assert.Contains("Пастрмајлија", text);
        // The total is 280 + 2 x 120 = 520.
        Assert.Matches(@"ВКУПНО: +520\.00 ден\.", text);
    }

    [Fact]
    public async Task Printers_lists_the_installed_queue()
    {
        var body = await _client.GetFromJsonAsync<JsonElement>("/printers");
        Assert.Contains(Queue, body.GetProperty("printers").EnumerateArray().Select(p => p.GetString()));
    }

    [Fact]
    public async Task Status_follows_the_queue_and_a_paused_printer_refuses_to_print()
    {
        var codes = await StatusCodesAsync();
        Assert.Equal("OK", codes["prosmekta"]);
        Assert.Equal("PRINTER_NOT_FOUND", codes["ghost"]);
        Assert.Equal("NOT_CONFIGURED", codes["unnamed"]);

        Cups("cupsdisable");
        try
        {
            Assert.Equal("PRINTER_PAUSED", (await StatusCodesAsync())["prosmekta"]);
            var response = await _client.PostAsJsonAsync("/prosmekta", new { items = new[] { new { name = "Кафе", price = 60 } } });
            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
            Assert.Equal("PRINTER_PAUSED", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        }
        finally
        {
            // Re-enabling in finally keeps the queue printing for the other tests even when an
            // assert above fails.
            Cups("cupsenable");
        }
    }
}
