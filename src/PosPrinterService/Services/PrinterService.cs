using System.Net.Sockets;
using Microsoft.Extensions.Options;

namespace PosPrinterService.Services
{
    public class PrintingOptions
    {
        public Dictionary<string, PrinterConfig> Printers { get; set; } = new();
    }

    public class PrinterConfig
    {
        /// <summary>
        /// Any value other than "Windows" (case-insensitive) goes to the network sender, see
        /// SenderFor.
        /// </summary>
        public string Connection { get; set; } = "Windows"; // "Windows" or "Network"
        public string Ip { get; set; } = "";
        public int Port { get; set; } = 9100;
        public string WindowsPrinterName { get; set; } = "";
        public byte CodePage { get; set; } = 17;  // CP1251
        /// <summary>
        /// Passed to the raster renderer in image mode.
        /// </summary>
        public int PaperWidthChars { get; set; } = 42;
        /// <summary>
        /// 576 dots / 8 = 72 bytes per raster row.
        /// </summary>
        public int PaperWidthDots { get; set; } = 576;  // 80mm-class head

        // "Text" = ESC/POS text + code page (fast, works when the printer's firmware has the
        //          Cyrillic table). "Image" = lines rendered as a monochrome bitmap and sent
        //          via GS v 0 raster — Cyrillic on any printer, but more data and slower.
        public string RenderMode { get; set; } = "Text";
    }

    public class PrinterService
    {
        private readonly PrintingOptions _options;
        private readonly ILogger<PrinterService> _logger;
        /// <summary>
        /// Created once and reused, since this service is registered as a singleton.
        /// </summary>
        private readonly NetworkRawSender _network = new();
        private readonly WindowsRawSender _windows = new();

        public PrinterService(IOptions<PrintingOptions> options, ILogger<PrinterService> logger)
        {
            _options = options.Value;
            _logger = logger;
        }

        public PrinterConfig GetConfig(string printerKey)
        {
            // Throws instead of returning null, so PrintAsync never reaches a sender for an
            // unknown key.
            if (!_options.Printers.TryGetValue(printerKey, out var cfg))
                throw new KeyNotFoundException($"No printer named \"{printerKey}\" configured in appsettings.json under Printing:Printers.");
            return cfg;
        }

        public bool HasConfig(string printerKey) => _options.Printers.ContainsKey(printerKey);

        public IReadOnlyDictionary<string, PrinterConfig> AllConfigs => _options.Printers;

        /// <summary>
        /// Misspellings of "Windows" also land on the TCP sender.
        /// </summary>
        private IRawSender SenderFor(PrinterConfig cfg) =>
            cfg.Connection.Equals("Windows", StringComparison.OrdinalIgnoreCase) ? _windows : _network;

        /// <summary>Send raw ESC/POS bytes to the named printer.
        /// Throws an exception on failure; caller should return 503 to frontend.</summary>
        public async Task PrintAsync(string printerKey, byte[] data)
        {
            var cfg = GetConfig(printerKey);
            _logger.LogInformation("Printing {Bytes} bytes to \"{Key}\" via {Connection}", data.Length, printerKey, cfg.Connection);
            await SenderFor(cfg).SendAsync(data, cfg);
        }

        /// <summary>One cheap check instead of a real print: the Windows sender
        /// queries its printer; for IP printers it's a 1.5s TCP connect.
        /// Unknown keys report NOT_CONFIGURED.</summary>
        public PrinterState GetState(string printerKey)
        {
            // Unlike GetConfig, an unknown key becomes a state instead of an exception, so a check
            // over many printers keeps going.
            if (!_options.Printers.TryGetValue(printerKey, out var cfg))
                return new PrinterState(false, "NOT_CONFIGURED", $"No printer named \"{printerKey}\" configured in appsettings.json under Printing:Printers.");
            return SenderFor(cfg).GetState(cfg);
        }
    }
}
