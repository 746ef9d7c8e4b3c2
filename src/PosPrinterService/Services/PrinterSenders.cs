using System;
using System.Net.Sockets;

namespace PosPrinterService.Services
{
    public class NetworkRawSender : IRawSender
    {
        public async Task SendAsync(byte[] data, PrinterConfig config)
        {
            // Disposing the client at the end of the method closes the socket after the write.
            using var client = new TcpClient();

            // Explicit connect timeout — a powered-off printer must NOT hang the request
            var connectTask = client.ConnectAsync(config.Ip, config.Port);
            var timeoutTask = Task.Delay(5000);
            var completed = await Task.WhenAny(connectTask, timeoutTask);
            // A connect that failed also lands here, because client.Connected stays false. Both
            // cases report PRINTER_OFFLINE.
            if (completed != connectTask || !client.Connected)
                throw new PrinterUnavailableException(
                    "PRINTER_OFFLINE",
                    $"Network printer at {config.Ip}:{config.Port} is not reachable (off or disconnected)");

            using var stream = client.GetStream();
            await stream.WriteAsync(data, CancellationToken.None);
            await stream.FlushAsync();
        }

        /// <summary>The only signal available over a raw TCP passthrough is
        /// "can this service still TCP-connect to it in time". Anything that
        /// fails to connect within 1.5s reads as offline. Never prints a test page.</summary>
        public PrinterState GetState(PrinterConfig config)
        {
            try
            {
                using var client = new TcpClient();
                var connectTask = client.ConnectAsync(config.Ip, config.Port);
                // Wait blocks the calling thread for up to 1.5 s. A faulted connect makes Wait
                // throw, which the catch below turns into offline.
                if (connectTask.Wait(1500) && client.Connected)
                    return PrinterState.Ready;
            }
            catch
            {
                // fall through to the unreachable result below
            }
            return new PrinterState(false, "PRINTER_OFFLINE",
                $"Network printer at {config.Ip}:{config.Port} is not reachable (off or disconnected)");
        }
    }
}
