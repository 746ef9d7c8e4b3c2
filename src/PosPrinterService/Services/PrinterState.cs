namespace PosPrinterService.Services;

/// <summary>
/// A snapshot of the printer's status: whether it is usable, a short code and a message.
/// </summary>
public record PrinterState(bool Ok, string Code, string Message)
{
    /// <summary>
    /// Shared default for a usable printer; a record instance, so its values cannot be changed
    /// through this reference.
    /// </summary>
    public static readonly PrinterState Ready = new(true, "OK", "Ready");
}

public class PrinterUnavailableException : Exception
{
    public string Code { get; }

    /// <summary>
    /// The state's code is carried along so callers can report why the printer failed, not just the
    /// message.
    /// </summary>
    public PrinterUnavailableException(PrinterState state) : base(state.Message) => Code = state.Code;
    public PrinterUnavailableException(string code, string message) : base(message) => Code = code;
}
