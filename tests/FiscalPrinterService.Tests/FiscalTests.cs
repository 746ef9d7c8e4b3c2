using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

namespace FiscalPrinterService.Tests;

/// <summary>
/// The service as Program joins it, on the serial line of stubs/start.sh with the device stand-in
/// at its other end. The device keeps its counters between runs, so the tests compare before
/// and after. One class, so its tests take the line one at a time.
/// </summary>
public class FiscalTests : IDisposable
{
    /// <summary>
    /// Resolved once for the class, from the repository root rather than the working directory, so
    /// the tests find the line from any build output folder.
    /// </summary>
    private static readonly string SerialLine = Path.Combine(RepoRoot(), "stubs", "run", "ttyFiscal");

    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own host and
    /// with it its own FiscalService singleton, which opens the port itself.
    /// </summary>
    private readonly HttpClient _client = Service(SerialLine);

    /// <summary>
    /// Walks up from the test binaries' folder until it reaches the directory that holds
    /// stubs/start.sh.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "start.sh"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>
    /// Only SerialPort is supplied here; the baud rate and the other device settings still come
    /// from config.json.
    /// </summary>
    private static HttpClient Service(string serialPort) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, config) =>
            config.AddInMemoryCollection(new Dictionary<string, string?> { ["SerialPort"] = serialPort }))).CreateClient();

    // Each test's service lets go of the line for the next one.
    public void Dispose() => _client.GetAsync("/api/fiscal/disconnect").Wait();

    /// <summary>
    /// Paths ending in connect, status, current-receipt or health go as GET, all others as a JSON
    /// POST; "disconnect" ends in "connect", so it is a GET too. Every reply body is read as JSON.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(string path, object? body = null)
    {
        var response = path.EndsWith("connect") || path.EndsWith("status") || path.EndsWith("current-receipt") || path.EndsWith("health")
            ? await _client.GetAsync("/api/fiscal/" + path)
            : await _client.PostAsJsonAsync("/api/fiscal/" + path, body);
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    /// <summary>
    /// Gives null for a JSON null and the raw text otherwise, so a field parses the same way
    /// whether it is sent as a number or as a string.
    /// </summary>
    private static string? Text(JsonElement body, string name) =>
        body.GetProperty(name).ValueKind == JsonValueKind.Null ? null : body.GetProperty(name).ToString();

    /// <summary>
    /// Returned as a tuple, so two readings compare by value in Assert.Equal.
    /// </summary>
    private async Task<(int Closure, decimal DayTotal)> ControlReportAsync()
    {
        var (status, body) = await SendAsync("control-report");
        Assert.Equal(HttpStatusCode.OK, status);
        return (int.Parse(Text(body, "closureNumber")!), decimal.Parse(Text(body, "dailySalesTotal")!, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The default tax code is the Cyrillic letter А, not the Latin A.
    /// </summary>
    private static object Item(string name, decimal price, decimal quantity = 1, string taxCode = "А") =>
        new { name, price, quantity, taxCode };

    // Sends the request once another caller's 100-item receipt is open on the device, and checks
    // that receipt still prints whole.
    private async Task<T> WhileAReceiptPrintsAsync<T>(Func<Task<T>> request)
    {
        // The 100 items at 10 each come to exactly 1000, which amount pays in full, so this
        // receipt closes normally.
        var print = SendAsync("print", new { items = Enumerable.Range(1, 100).Select(i => Item("Артикл " + i, 10)).ToArray(), amount = 1000 });
        // Polls until the device reports the receipt open. If the print finishes before any poll
        // sees it open, the loop stops as well and the request then runs after it.
        while (!print.IsCompleted && !(await SendAsync("current-receipt")).Body.GetProperty("receiptOpen").GetBoolean()) { }
        var result = await request();
        var (status, body) = await print;
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(100, body.GetProperty("printedItems").GetArrayLength());
        return result;
    }

    [Fact]
    public async Task Health_answers_without_the_device()
    {
        var (status, body) = await SendAsync("health");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("OK", Text(body, "status"));
    }

    [Fact]
    public async Task Connect_reads_the_device_and_status_reconnects_after_a_disconnect()
    {
        var (connectStatus, _) = await SendAsync("connect");
        Assert.Equal(HttpStatusCode.OK, connectStatus);

        var (_, device) = await SendAsync("status");
        Assert.True(device.GetProperty("connected").GetBoolean());
        Assert.True(device.GetProperty("paperOk").GetBoolean());
        Assert.False(device.GetProperty("receiptOpen").GetBoolean());

        // After the disconnect, status connects again on its own, so it still reports connected.
        await SendAsync("disconnect");
        (_, device) = await SendAsync("status");
        Assert.True(device.GetProperty("connected").GetBoolean());
    }

    [Fact]
    public async Task A_serial_port_that_does_not_exist_reports_not_connected()
    {
        // This host has its own client, so Dispose never sends a disconnect to it.
        var client = Service("/dev/no-such-serial-port");

        var connect = await client.GetAsync("/api/fiscal/connect");
        Assert.Equal(HttpStatusCode.BadRequest, connect.StatusCode);
        Assert.Equal("CONNECTION_ERROR", Text(await connect.Content.ReadFromJsonAsync<JsonElement>(), "errorCode"));

        var status = await client.GetFromJsonAsync<JsonElement>("/api/fiscal/status");
        Assert.False(status.GetProperty("connected").GetBoolean());
        Assert.Equal("NOT_CONNECTED", Text(status, "errorCode"));
    }

    [Fact]
    public async Task Print_closes_a_receipt_and_the_day_total_grows_by_its_amount()
    {
        var before = await ControlReportAsync();

        // 60 + 45.5 × 2 = 151, paid exactly, so the receipt closes and the day total grows by 151
        // while the closure number stays the same.
        var (status, body) = await SendAsync("print", new
        {
            items = new[] { Item("Еспресо", 60), Item("Кроасан", 45.5m, 2, "Б") },
            amount = 151,
            paymentType = "P",
        });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(string.IsNullOrEmpty(Text(body, "receiptNumber")));
        var after = await ControlReportAsync();
        Assert.Equal(before.Closure, after.Closure);
        Assert.Equal(before.DayTotal + 151, after.DayTotal);
    }

    [Fact]
    public async Task Print_with_a_discount_percent_takes_it_off_the_total()
    {
        var before = await ControlReportAsync();

        // Minus 10 percent of 200 is 20, so 180 pays the receipt exactly and is what the day total
        // gains.
        var (status, _) = await SendAsync("print", new { items = new[] { Item("Пица", 200) }, discount = -10, amount = 180, paymentType = "D" });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(before.DayTotal + 180, (await ControlReportAsync()).DayTotal);
    }

    [Fact]
    public async Task Storno_prints_a_void_receipt_for_the_items()
    {
        // The response message must name the storned receipt number 12, and the void receipt gets
        // a number of its own.
        var (status, body) = await SendAsync("storno", new { receiptNumber = "12", items = new[] { Item("Еспресо", 60) }, amount = 60 });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("12", Text(body, "message"));
        Assert.False(string.IsNullOrEmpty(Text(body, "receiptNumber")));
    }

    [Fact]
    public async Task Daily_report_closes_the_day_and_the_control_report_does_not()
    {
        Assert.Equal(HttpStatusCode.OK, (await SendAsync("print", new { items = new[] { Item("Чај", 50) }, amount = 50 })).Status);
        // Two control reports in a row must match, because reading one resets nothing.
        var x = await ControlReportAsync();
        Assert.Equal(x, await ControlReportAsync());

        // The daily report returns the same closure and total the control report showed, then
        // opens closure + 1 with a total of 0.
        var (status, z) = await SendAsync("daily-report");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(x.Closure.ToString(), Text(z, "closureNumber"));
        Assert.Equal(x.DayTotal, decimal.Parse(Text(z, "dailySalesTotal")!, CultureInfo.InvariantCulture));
        Assert.Equal((x.Closure + 1, 0m), await ControlReportAsync());

        // Either report asked for while a receipt prints waits for it and counts it.
        Assert.Equal((x.Closure + 1, 1000m), await WhileAReceiptPrintsAsync(ControlReportAsync));
        (status, z) = await WhileAReceiptPrintsAsync(() => SendAsync("daily-report"));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(2000m, decimal.Parse(Text(z, "dailySalesTotal")!, CultureInfo.InvariantCulture));
    }

    [Fact]
    public async Task Periodic_report_prints_a_range_and_refuses_one_that_ends_before_it_starts()
    {
        // The dates go as ISO strings. The second request leaves out detailed and is refused for
        // its order alone.
        var (status, _) = await SendAsync("periodic-report", new { from = "2026-11-01", to = "2026-11-30", detailed = true });
        Assert.Equal(HttpStatusCode.OK, status);

        var (backwards, body) = await SendAsync("periodic-report", new { from = "2026-11-30", to = "2026-11-01" });
        Assert.Equal(HttpStatusCode.BadRequest, backwards);
        Assert.Equal("VALIDATION_ERROR", Text(body, "errorCode"));
    }

    [Fact]
    public async Task Cash_movements_change_the_cash_held_and_a_cash_out_past_it_is_refused()
    {
        var (inStatus, cashIn) = await SendAsync("cash-movement", new { amount = 500, cashOut = false });
        Assert.Equal(HttpStatusCode.OK, inStatus);
        // held is whatever cash the device holds after the 500 comes in, including cash from
        // earlier receipts and tests.
        var held = decimal.Parse(Text(cashIn, "cashSum")!, CultureInfo.InvariantCulture);

        var (outStatus, cashOut) = await SendAsync("cash-movement", new { amount = 200, cashOut = true });
        Assert.Equal(HttpStatusCode.OK, outStatus);
        Assert.Equal(held - 200, decimal.Parse(Text(cashOut, "cashSum")!, CultureInfo.InvariantCulture));

        // After the 200 went out only held - 200 is left, so asking for all of held is more than
        // the till has. If held was 500, 300 remains and 500 is refused.
        var (refused, body) = await SendAsync("cash-movement", new { amount = held, cashOut = true });
        Assert.Equal(HttpStatusCode.BadRequest, refused);
        Assert.Equal("CASH_MOVEMENT_REFUSED", Text(body, "errorCode"));

        var (zero, zeroBody) = await SendAsync("cash-movement", new { amount = 0, cashOut = false });
        Assert.Equal(HttpStatusCode.BadRequest, zero);
        Assert.Equal("VALIDATION_ERROR", Text(zeroBody, "errorCode"));
    }

    [Fact]
    public async Task A_receipt_paid_short_or_a_storno_without_its_amount_stays_open_until_it_is_resolved()
    {
        // 300 + 250 = 550 is due and only 400 is paid, so the receipt cannot close and stays open
        // on the device.
        var (shortPaid, _) = await SendAsync("print", new { items = new[] { Item("Бифтек", 300), Item("Вино", 250) }, amount = 400 });
        Assert.Equal(HttpStatusCode.BadRequest, shortPaid);

        var (_, current) = await SendAsync("current-receipt");
        Assert.True(current.GetProperty("receiptOpen").GetBoolean());
        Assert.Equal(2, current.GetProperty("itemsRegistered").GetInt32());
        Assert.Equal(550m, current.GetProperty("amount").GetDecimal());
        Assert.Equal(400m, current.GetProperty("tender").GetDecimal());
        Assert.Equal(2, current.GetProperty("items").GetArrayLength());

        // While that receipt is open, any new print is refused before it starts.
        var (_, second) = await SendAsync("print", new { items = new[] { Item("Вода", 40) }, amount = 40 });
        Assert.Equal("RECEIPT_ALREADY_OPEN", Text(second, "errorCode"));

        // The stuck receipt is settled and closed, and gets a receipt number.
        var (resolved, body) = await SendAsync("resolve-stuck-receipt");
        Assert.Equal(HttpStatusCode.OK, resolved);
        Assert.False(string.IsNullOrEmpty(Text(body, "receiptNumber")));
        Assert.False((await SendAsync("current-receipt")).Body.GetProperty("receiptOpen").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await SendAsync("print", new { items = new[] { Item("Вода", 40) }, amount = 40 })).Status);

        // The void receipt of a storno sent without its amount is settled and closed the same way.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync("storno", new { receiptNumber = "1", items = new[] { Item("Вода", 40) } })).Status);
        Assert.True((await SendAsync("current-receipt")).Body.GetProperty("receiptOpen").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await SendAsync("resolve-stuck-receipt")).Status);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync("print", new { items = new[] { Item("Вода", 40) }, amount = 40 })).Status);

        // Asked for while another caller's receipt prints, it waits and finds nothing to resolve.
        Assert.Equal(HttpStatusCode.OK, (await WhileAReceiptPrintsAsync(() => SendAsync("resolve-stuck-receipt"))).Status);
    }

    [Fact]
    public async Task Invalid_receipts_are_refused_before_anything_is_printed()
    {
        var before = await ControlReportAsync();
        // The requests are, in order: no items, a zero amount, an unknown payment type, tax code
        // Г, and a 51-character name. The service refuses each one, and the unchanged control
        // report shows nothing reached the device.
        var invalid = new object[]
        {
            new { items = Array.Empty<object>(), amount = 10 },
            new { items = new[] { Item("Сок", 10) }, amount = 0 },
            new { items = new[] { Item("Сок", 10) }, amount = 10, paymentType = "X" },
            new { items = new[] { Item("Сок", 10, taxCode: "Г") }, amount = 10 },
            new { items = new[] { Item(new string('Ш', 51), 10) }, amount = 10 },
        };

        foreach (var request in invalid)
        {
            var (status, body) = await SendAsync("print", request);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("VALIDATION_ERROR", Text(body, "errorCode"));
        }
        Assert.Equal(before, await ControlReportAsync());
    }

    [Fact]
    public async Task A_sale_the_device_refuses_closes_the_receipt_with_the_items_before_it()
    {
        // 150 + 9,999,999 = 10,000,149 is over the device's receipt limit of 9,999,999.99, so the
        // second sale is refused. The receipt then closes with only the first item, which the 150
        // covers.
        var (status, body) = await SendAsync("print", new { items = new[] { Item("Салата", 150), Item("Шампањ", 9_999_999m) }, amount = 150 });

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.False(string.IsNullOrEmpty(Text(body, "receiptNumber")));
        Assert.Equal("Салата", body.GetProperty("printedItems")[0].GetProperty("name").GetString());
        Assert.Equal("Шампањ", body.GetProperty("notPrintedItems")[0].GetProperty("name").GetString());
        Assert.False((await SendAsync("current-receipt")).Body.GetProperty("receiptOpen").GetBoolean());
    }
}
