using System.Drawing.Printing;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PosPrinterService.Services;

// Two delivery paths: the Windows spooler (any installed printer)
// and a raw TCP socket (any printer with an IP).
/// <summary>Sends raw ESC/POS bytes to a printer; one per connection type.</summary>
public interface IRawSender
{
    /// <summary>
    /// In the Windows sender this blocks until the job leaves the printer queue or fails.
    /// </summary>
    Task SendAsync(byte[] data, PrinterConfig config);

    /// <summary>What the printer says about itself (powered on, paper loaded, cover closed...).
    /// Cheap availability check that never prints a test page.</summary>
    PrinterState GetState(PrinterConfig config);
}
