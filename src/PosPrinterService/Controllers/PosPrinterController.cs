/*
 * Exposes the print service over HTTP: a health ping, a list of installed Windows printers, a live
 * status report per configured printer, and four print endpoints. Each print endpoint validates
 * its body and picks a printer key, from the request or a per-endpoint default. It then fetches
 * that key's config from PrinterService, has ReceiptFormatter turn the request into bytes, and
 * hands them to PrinterService.PrintAsync. Any exception on that path goes through PrintFailed,
 * which logs it and turns it into a 503 or 500 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using PosPrinterService.Models;
using PosPrinterService.Services;

namespace PosPrinterService.Controllers;

/// <summary>
/// With ApiController, a body that fails to bind is answered with a 400 before the action runs; the
/// empty route puts every endpoint at the root, e.g. GET /health.
/// </summary>
[ApiController]
[Route("")]
public class PosPrinterController : ControllerBase
{
    private readonly PrinterService _printers;
    private readonly ILogger<PosPrinterController> _logger;

    public PosPrinterController(PrinterService printers, ILogger<PosPrinterController> logger)
    {
        _printers = printers;
        _logger = logger;
    }

    [HttpGet("health")]
    public IActionResult Health()
    {
        _logger.LogDebug("Health check requested");
        // DateTime.Now is the server's local time, not UTC.
        return Ok(new { status = "ok", time = DateTime.Now });
    }

    [HttpGet("printers")]
    public IActionResult Printers()
    {
        _logger.LogInformation("Installed printers requested");
        // Reads the Windows printer list directly, whether or not any configured printer uses a
        // Windows connection.
        return Ok(new { printers = WindowsRawSender.ListInstalledPrinters() });
    }

    /// <summary>
    /// Prints a test line in each of a set of candidate code pages, so the right one can be
    /// picked by reading the paper.
    /// </summary>
    [HttpPost("codepage-test")]
    public async Task<IActionResult> CodePageTest([FromQuery] string printerKey = "markica")
    {
        // Fixed list of nine code page numbers, all printed on one ticket; the printer is markica
        // unless the query names another key.
        byte[] candidates = { 6, 7, 17, 18, 22, 34, 46, 59, 73 };
        _logger.LogInformation("Code page test requested on \"{0}\"", printerKey);
        try
        {
            var config = _printers.GetConfig(printerKey);
            byte[] data = ReceiptFormatter.BuildCodePageTest(config, candidates);
            await _printers.PrintAsync(printerKey, data);
            // Cast to int so the JSON lists numbers; a byte array would serialize as a base64
            // string.
            return Ok(new { status = "printed", printerKey, codepages = candidates.Select(c => (int)c) });
        }
        catch (Exception ex)
        {
            return PrintFailed(ex, printerKey, "code page test");
        }
    }

    [HttpPost("markica")]
    public async Task<IActionResult> PrintMarkica([FromBody] MarkicaRequest request)
    {
        // Rejected before any printer lookup, so an empty order never reaches a printer.
        if (request.Items == null || request.Items.Count == 0)
            return BadRequest(new { error = "Items is empty." });

        string printerKey = string.IsNullOrWhiteSpace(request.PrinterKey) ? "markica" : request.PrinterKey;
        _logger.LogInformation("Markica requested with {0} items on \"{1}\"", request.Items.Count, printerKey);
        try
        {
            var config = _printers.GetConfig(printerKey);
            byte[] data = ReceiptFormatter.BuildMarkica(request, config);
            await _printers.PrintAsync(printerKey, data);
            return Ok(new { status = "printed", printerKey });
        }
        catch (Exception ex)
        {
            return PrintFailed(ex, printerKey, "markica");
        }
    }

    [HttpPost("prosmekta")]
    public async Task<IActionResult> PrintProsmetka([FromBody] ProsmetkaRequest request)
    {
        if (request.Items == null || request.Items.Count == 0)
            return BadRequest(new { error = "Items is empty." });

        // A blank or whitespace PrinterKey falls back to the prosmekta section.
        string printerKey = string.IsNullOrWhiteSpace(request.PrinterKey) ? "prosmekta" : request.PrinterKey;
        _logger.LogInformation("Prosmetka requested with {0} items on \"{1}\"", request.Items.Count, printerKey);
        try
        {
            var config = _printers.GetConfig(printerKey);
            byte[] data = ReceiptFormatter.BuildProsmetka(request, config);
            await _printers.PrintAsync(printerKey, data);
            return Ok(new { status = "printed", printerKey });
        }
        catch (Exception ex)
        {
            return PrintFailed(ex, printerKey, "prosmetka");
        }
    }

    [HttpPost("razdolzi")]
    public async Task<IActionResult> PrintRazdolzi([FromBody] RazdolziRequest request)
    {
        // Only Waiter is required here; an empty or missing Items list still prints.
        if (string.IsNullOrWhiteSpace(request.Waiter))
            return BadRequest(new { error = "Waiter is required." });

        // Fallback order is the request's key, then a razdolzi section if one is configured, else
        // prosmekta; e.g. no key and no razdolzi config prints on prosmekta.
        string printerKey = !string.IsNullOrWhiteSpace(request.PrinterKey)
            ? request.PrinterKey!
            : (_printers.HasConfig("razdolzi") ? "razdolzi" : "prosmekta");

        _logger.LogInformation("Razdolzi requested for \"{0}\" ({1} items) on \"{2}\"",
            request.Waiter, request.Items?.Count ?? 0, printerKey);
        try
        {
            var config = _printers.GetConfig(printerKey);
            byte[] data = ReceiptFormatter.BuildRazdolzi(request, config);
            await _printers.PrintAsync(printerKey, data);
            return Ok(new { status = "printed", printerKey });
        }
        catch (Exception ex)
        {
            return PrintFailed(ex, printerKey, "razdolzi");
        }
    }

    /// <summary>Live state of every configured printer.</summary>
    [HttpGet("status")]
    public IActionResult Status()
    {
        // Queries state for each configured printer one after another; nothing is printed, and a
        // printer that is down shows ok false with its code.
        var printers = _printers.AllConfigs.Select(kv =>
        {
            var state = _printers.GetState(kv.Key);
            // Windows connections are identified by printer name, any other connection by ip:port.
            string location = kv.Value.Connection.Equals("Windows", StringComparison.OrdinalIgnoreCase)
                ? kv.Value.WindowsPrinterName
                : $"{kv.Value.Ip}:{kv.Value.Port}";
            return new
            {
                printerKey = kv.Key,
                connection = location,
                ok = state.Ok,
                code = state.Code,
                message = state.Message,
            };
        }).ToList();

        return Ok(new { printers });
    }

    /// <summary>Maps a failed print to an HTTP status the caller can act on, and logs it once.</summary>
    private IActionResult PrintFailed(Exception ex, string key, string what)
    {
        // An unavailable printer is logged as a warning without a stack trace; any other exception
        // is logged as an error with the exception attached.
        if (ex is PrinterUnavailableException unavailable)
            _logger.LogWarning("Could not print {0} on \"{1}\" - {2}: {3}", what, key, unavailable.Code, ex.Message);
        else
            _logger.LogError(ex, "Failed to print {0} on \"{1}\"", what, key);

        // PrinterUnavailableException and KeyNotFoundException both become 503 with a code the
        // caller can show, the latter as NOT_CONFIGURED; any other exception becomes a 500 problem
        // response carrying only its message.
        return ex switch
        {
            PrinterUnavailableException u =>
                StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = u.Message, code = u.Code, printerKey = key }),
            KeyNotFoundException =>
                StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = ex.Message, code = "NOT_CONFIGURED", printerKey = key }),
            _ =>
                Problem(detail: ex.Message, title: "Print failed", statusCode: StatusCodes.Status500InternalServerError),
        };
    }
}
