/*
 * Drives the service over HTTP against a loopback listener that plays a network printer, then
 * checks the bytes that listener received, decoded as code page 1251. Each test builds the service
 * with settings that map printer keys to the listener's port, starts accepting a connection before
 * it posts, and asserts on both the HTTP answer and the printed text. Other tests point a key at a
 * closed port or name an unknown key to check the refusal codes, and the last one calls
 * EscPosBuilder directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PosPrinterService.Services;

namespace PosPrinterService.Tests;

/// <summary>The jobs on network printers of the test's own.</summary>
public class NetworkPrinterTests : IDisposable
{
    /// <summary>
    /// One listener per test instance. Each ReceiveAsync takes the next connection and reads it
    /// until the service closes it, so every print needs its own ReceiveAsync call.
    /// </summary>
    private readonly TestPrinter _printer = new();
    private readonly HttpClient _client;

    public NetworkPrinterTests()
    {
        // Both keys point at the test's printer, so nothing here reaches the spooler.
        _client = TestPrinter.Service(TestPrinter.Network("markica", _printer.Port)
            .Concat(TestPrinter.Network("prosmekta", _printer.Port)).ToArray()).CreateClient();
    }

    public void Dispose() => _printer.Dispose();

    /// <summary>
    /// Accepting starts before the post, so the service's connection is taken as soon as it
    /// arrives. The printed text is awaited only after the OK check, so a failed request fails at
    /// once instead of waiting out the listener's 30-second timeout.
    /// </summary>
    private async Task<(HttpResponseMessage Response, string Printed)> PrintAsync(string path, object body)
    {
        var printed = _printer.ReceiveTextAsync();
        var response = await _client.PostAsJsonAsync(path, body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (response, await printed);
    }

    [Fact]
    public async Task Health_answers_ok()
    {
        var body = await _client.GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("ok", body.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Markica_prints_every_item_without_prices()
    {
        var (_, text) = await PrintAsync("/markica", new
        {
            tableNumber = "5",
            items = new object[] { new { name = "Пица Маргарита", qty = 2, price = 250 }, new { name = "Кока Кола", qty = 1 } },
        });
        Assert.Contains("МАРКИЦА", text);
        Assert.Contains("Маса: 5", text);
        Assert.Contains("2 x Пица Маргарита", text);
        Assert.Contains("1 x Кока Кола", text);
        // The 250 given as the first item's price must not appear, because this ticket carries
        // only names and quantities.
        Assert.DoesNotContain("250", text);
    }

    [Fact]
    public async Task Prosmekta_prints_line_totals_and_the_total_after_the_discount()
    {
        var (_, text) = await PrintAsync("/prosmekta", new
        {
            discount = 20,
            items = new object[] { new { name = "Пица", qty = 2, price = 250 }, new { name = "Кола", qty = 1, price = 90 } },
        });
        Assert.Contains("ПРЕСМЕТКА", text);
        // The first item's line total is 2 x 250 = 500.00.
        Assert.Contains("500.00", text);
        Assert.Contains("-20.00", text);
        // The items sum to 500 + 90 = 590, and the discount of 20 is taken off as an amount,
        // giving 570.00; taken as a percentage it would give 472.
        Assert.Matches(@"ВКУПНО: +570\.00 ден\.", text);
    }

    [Fact]
    public async Task Razdolzi_falls_back_to_the_prosmekta_printer()
    {
        var (response, text) = await PrintAsync("/razdolzi", new
        {
            waiter = "Марија", from = "2026-04-01", to = "2026-04-08", total = 1540,
            items = new object[] { new { name = "Пица", qty = 4, amount = 1000 } },
        });
        // The answer names the printer the job went to. With only markica and prosmekta set here,
        // the test expects prosmekta.
        Assert.Equal("prosmekta", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("printerKey").GetString());
        Assert.Contains("Келнер: Марија", text);
        // The ISO dates of the request are printed as day.month.year, joined by a dash.
        Assert.Contains("Период: 01.04.2026 - 08.04.2026", text);
        Assert.Contains("ПРОДАДЕНИ АРТИКЛИ", text);
        Assert.Matches(@"ВКУПНО НАПЛАТЕНО: +1540\.00 ден\.", text);
    }

    [Fact]
    public async Task Razdolzi_shows_a_single_day_once_and_an_unparsed_date_as_it_came()
    {
        var (_, oneDay) = await PrintAsync("/razdolzi", new { waiter = "Марија", from = "2026-04-08", to = "2026-04-08" });
        // When from equals to, the day prints only once and the line ends straight after it, with
        // no dash part.
        Assert.Contains("Период: 08.04.2026\n", oneDay);

        // A from that does not parse as a date, sent with no to, is printed as it came.
        var (_, open) = await PrintAsync("/razdolzi", new { waiter = "Марија", from = "вчера" });
        Assert.Contains("Период: вчера\n", open);
        // No items: the item section is left out.
        Assert.DoesNotContain("ПРОДАДЕНИ АРТИКЛИ", open);
    }

    [Fact]
    public async Task Codepage_test_prints_a_line_per_code_page_switched_with_ESC_t()
    {
        // Listening starts before the post so its single connection is caught; the request itself
        // has no body.
        var printed = _printer.ReceiveAsync();
        var response = await _client.PostAsync("/codepage-test", null);
        var bytes = await printed;
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();

        var pages = body.GetProperty("codepages").EnumerateArray().Select(p => p.GetInt32()).ToList();
        Assert.Equal(new[] { 6, 7, 17, 18, 22, 34, 46, 59, 73 }, pages);
        var text = TestPrinter.Cp1251.GetString(bytes);
        foreach (var page in pages)
        {
            // Each line is ESC t followed by the page number as a single byte, then the number
            // right-aligned to three places. For page 6 that is ESC t, byte 6, two spaces and 6.
            Assert.Contains($"\x1bt{(char)page}{page,3}: Македонија", text);
        }
    }

    [Fact]
    public async Task Status_reports_a_listening_printer_ok_and_a_closed_port_offline()
    {
        // This is a separate service in which prosmekta points at a port freed by ClosedPort, so
        // the status check for it finds nothing listening.
        var client = TestPrinter.Service(TestPrinter.Network("markica", _printer.Port)
            .Concat(TestPrinter.Network("prosmekta", TestPrinter.ClosedPort())).ToArray()).CreateClient();

        var printers = (await client.GetFromJsonAsync<JsonElement>("/status")).GetProperty("printers")
            .EnumerateArray().ToDictionary(p => p.GetProperty("printerKey").GetString()!, p => p.GetProperty("code").GetString());
        Assert.Equal("OK", printers["markica"]);
        Assert.Equal("PRINTER_OFFLINE", printers["prosmekta"]);
    }

    [Fact]
    public async Task Requests_that_cannot_print_are_refused()
    {
        // An empty item list is refused with 400 before any printer is reached, so no ReceiveAsync
        // is started in this test.
        var empty = await _client.PostAsJsonAsync("/markica", new { items = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);

        var noWaiter = await _client.PostAsJsonAsync("/razdolzi", new { total = 10 });
        Assert.Equal(HttpStatusCode.BadRequest, noWaiter.StatusCode);

        // An unknown printerKey gets 503 with NOT_CONFIGURED rather than 400, even though the
        // items themselves are valid.
        var unknown = await _client.PostAsJsonAsync("/prosmekta", new { printerKey = "terasa", items = new[] { new { name = "Кола", price = 90 } } });
        Assert.Equal(HttpStatusCode.ServiceUnavailable, unknown.StatusCode);
        Assert.Equal("NOT_CONFIGURED", (await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }

    [Fact]
    public async Task A_network_printer_that_is_off_answers_503_PRINTER_OFFLINE()
    {
        var client = TestPrinter.Service(TestPrinter.Network("markica", TestPrinter.ClosedPort())).CreateClient();

        var response = await client.PostAsJsonAsync("/markica", new { items = new[] { new { name = "Пица" } } });

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal("PRINTER_OFFLINE", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }

    [Fact]
    public void TwoColumn_cuts_only_the_left_text_to_keep_the_right_whole()
    {
        // Width 20, minus one space and the 7 characters of 1234.00, leaves 12 for the left text.
        // The 40 a's are therefore cut to 12, and the right column stays whole.
        var text = TestPrinter.Cp1251.GetString(new EscPosBuilder().TwoColumn(new string('a', 40), "1234.00", 20).Build());
        Assert.Equal(new string('a', 12) + " 1234.00\n", text);
    }
}
