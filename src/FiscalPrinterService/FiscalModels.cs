namespace FiscalPrinterService
{
    /// <summary>
    /// Request to print a sales receipt. The operator and till fields are nullable, so leaving them
    /// out is different from sending zero.
    /// </summary>
    public class PrintReceiptRequest
    {
        public List<ReceiptItem> Items { get; set; } = new();
        /// <summary>
        /// A void receipt has to repeat the original payment type, so keep this default in step
        /// with StornoRequest.PaymentType.
        /// </summary>
        public string PaymentType { get; set; } = "P";
        public decimal Discount { get; set; }
        public decimal Amount { get; set; }

        /// <summary>
        /// Optional per-request cashier override.
        /// </summary>
        public int? OperatorCode { get; set; }
        /// <summary>
        /// Goes with OperatorCode as one override pair.
        /// </summary>
        public string? OperatorPassword { get; set; }

        /// <summary>
        /// Optional till number for the request.
        /// </summary>
        public int? TillNumber { get; set; }
    }

    public class ReceiptItem
    {
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
        public decimal Quantity { get; set; } = 1.000m; // Quantity with 3 decimal precision (xxxxxx.xxx)
        /// <summary>
        /// The Swagger examples use this same character, so change both together.
        /// </summary>
        public string TaxCode { get; set; } = "А";
        public bool IsMacedonianProduct { get; set; }
    }

    public class StornoRequest
    {
        public string ReceiptNumber { get; set; } = "";
        public decimal Amount { get; set; }

        /// <summary>
        /// The original receipt's items and payment type. A void receipt
        /// re-registers the same goods and prices with the same payment type
        /// as the original, so the caller has to supply both alongside the
        /// original receipt number.
        /// </summary>
        public List<ReceiptItem> Items { get; set; } = new();
        /// <summary>
        /// Same default as PrintReceiptRequest.PaymentType, so a void with the type left out
        /// matches a receipt printed with it left out.
        /// </summary>
        public string PaymentType { get; set; } = "P";

        /// <summary>Same optional per-request operator override as PrintReceiptRequest.</summary>
        public int? OperatorCode { get; set; }
        public string? OperatorPassword { get; set; }

        /// <summary>Same optional till number as PrintReceiptRequest.</summary>
        public int? TillNumber { get; set; }
    }

    public class PeriodicReportRequest
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        /// <summary>false = short report, true = detailed report.</summary>
        public bool Detailed { get; set; }
    }

    public class FiscalResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        /// <summary>
        /// Set in local time when the object is constructed, not when the response is sent.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string? ReceiptNumber { get; set; }
        public string? TotalDocuments { get; set; }
        public string? ClosureNumber { get; set; }
        public string? DailySalesTotal { get; set; }
        public string? ErrorCode { get; set; }
        /// <summary>
        /// Both lists start empty, so they are never null unless a caller assigns null.
        /// </summary>
        public List<ReceiptItem> PrintedItems { get; set; } = new();
        public List<ReceiptItem> NotPrintedItems { get; set; } = new();

        /// <summary>True when the device needs someone at the printer to
        /// intervene before the receipt can be completed.</summary>
        public bool RequiresManualIntervention { get; set; }
    }

    public class CashMovementRequest
    {
        public decimal Amount { get; set; }
        /// <summary>true = cash OUT of the till, false = cash INTO the till.</summary>
        public bool CashOut { get; set; }
    }

    /// <summary>
    /// Inherits Success, Message, Timestamp and the error fields, so cash movements report results
    /// the same way receipts do.
    /// </summary>
    public class CashMovementResult : FiscalResult
    {
        public string? CashSum { get; set; }
        public string? ServIn { get; set; }
        public string? ServOut { get; set; }
    }

    public class FiscalDeviceStatus
    {
        public bool Connected { get; set; }
        public bool ReceiptOpen { get; set; }
        public bool PaperOk { get; set; }
        public bool PaperLow { get; set; }
        public bool JournalPaperLow { get; set; }
        public bool JournalPaperEnd { get; set; }
        public bool FiscalMemoryOk { get; set; }
        public bool CoverOpen { get; set; }
        public bool PrinterMechanismFailure { get; set; }
        public bool ClockNeedsSetting { get; set; }
        /// <summary>
        /// These default to empty strings rather than null, so a status with no error still
        /// serialises both fields.
        /// </summary>
        public string ErrorMessage { get; set; } = "";
        public string ErrorCode { get; set; } = "";
    }

    public class FiscalCurrentReceiptInfo
    {
        public bool Connected { get; set; }
        public bool ReceiptOpen { get; set; }
        public int ItemsRegistered { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Nullable, so a receipt with no tender yet can be told apart from a zero tender.
        /// </summary>
        public decimal? Tender { get; set; }
        public string? ErrorMessage { get; set; }
        public List<ReceiptItem> Items { get; set; } = new();
    }
}
