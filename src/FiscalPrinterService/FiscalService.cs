/*
 * Drives a fiscal printer through an Accent.Ecr Ecr instance on a serial port, turning receipt,
 * storno, report, cash-movement and status requests into ordered device commands and result
 * objects. Most public operations first call EnsureConnected, which reopens a dropped port at most
 * once per ReconnectInterval. Printing operations then poll WaitUntilPrintable and send each step
 * through SendCommandWithRetry, which re-sends while only paper or cover problems block it.
 * IsSuccess judges every reply from its result status and status bytes, and HandleError turns
 * failures into messages. _lock serializes port access, while _currentReceiptItems and
 * _currentReceiptPaymentType record the receipt open on the device between its open and close
 * commands.
 */
using Accent.Ecr;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace FiscalPrinterService
{
    /// <summary>
    /// Wrapper around Accent.Ecr.Ecr for fiscal printers.
    /// ecr.dll communicates over a serial COM port (RS232).
    /// </summary>
    public class FiscalService
    {
        /// <summary>
        /// Single device handle created in the constructor and reused for every command. All writes
        /// go through SendCommand under _lock, and only Connect, Disconnect and MarkDisconnected
        /// open or close its port.
        /// </summary>
        private readonly Ecr _ecr;
        /// <summary>
        /// Guards _isConnected, _lastReconnectAttempt and every WriteCommand call. Each SendCommand
        /// takes it for one command only, so it keeps two frames from overlapping on the port but
        /// does not hold a whole receipt's sequence of commands together.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Set true only after OpenPort succeeds in Connect, and cleared by Disconnect,
        /// MarkDisconnected or a failed Connect. EnsureConnected reads it without the lock as a
        /// fast path, then re-checks it under the lock before reconnecting.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Payment type of the receipt this process last opened. ResolveStuckReceipt falls back to
        /// it when the caller gives none, and it is reset to null wherever a receipt is seen
        /// closed.
        /// </summary>
        private string _currentReceiptPaymentType;
        /// <summary>
        /// Chooses which tax-code set ValidateItem accepts: VatPayerTaxCodes when true,
        /// NonVatPayerTaxCodes when false.
        /// </summary>
        private readonly bool _vatPayer;
        /// <summary>
        /// These three defaults fill the open command's operator code, password and till number
        /// whenever the request leaves the matching field null.
        /// </summary>
        private readonly int _defaultOperatorCode;
        private readonly string _defaultOperatorPassword;
        private readonly int _defaultTillNumber;

        /// <summary>
        /// Tax codes a VAT-registered device accepts. The set for a non-VAT device below shares no
        /// code with it, so an item that is valid on one kind of device is rejected on the other.
        /// </summary>
        private static readonly HashSet<string> VatPayerTaxCodes = new() { "А", "Б", "В" };
        private static readonly HashSet<string> NonVatPayerTaxCodes = new() { "Г" };
        /// <summary>
        /// Union of both per-device sets. TaxCodeToByte checks only against this, so the
        /// VAT-specific rule must already have been applied by ValidateItem.
        /// </summary>
        private static readonly HashSet<string> ValidTaxCodes = new() { "А", "Б", "В", "Г" };
        /// <summary>
        /// Single-letter payment codes carried in the 35h settle frame. The lookup is
        /// case-sensitive, so ValidatePaymentType rejects a lower-case code or null.
        /// </summary>
        private static readonly HashSet<string> ValidPaymentTypes = new() { "P", "N", "C", "D" };

        /// <summary>
        /// Shared by SendCommandWithRetry, WaitUntilPrintable and the cash-movement recovery loop.
        /// They poll every 5 seconds for up to 600 seconds, so one blocked step can hold its
        /// calling thread about ten minutes and make roughly 120 further attempts.
        /// </summary>
        private const int RetryIntervalSeconds = 5;
        private const int RetryWindowSeconds = 600;

        // Throttles fresh OpenPort() attempts while the port is known to be down.
        private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Starts at DateTime.MinValue, so the first EnsureConnected call is not throttled;
        /// afterwards it holds the UTC time of the last reconnect attempt. Example: after a failed
        /// reconnect, a call 4 seconds later returns false without touching the port, and a call 10
        /// seconds later tries again.
        /// </summary>
        private DateTime _lastReconnectAttempt = DateTime.MinValue;

        // The receipt lines register on the device as they're sent, so if the process
        // stops before the receipt is closed the device is left holding an open receipt.
        // We track what this process registered so /current-receipt can report what's pending.
        private List<ReceiptItem> _currentReceiptItems = new();

        public readonly object DocumentLock = new object();

        /// <summary>
        /// Only builds the Ecr object and logs the library version. The port is not opened here;
        /// the first Connect or EnsureConnected call does that. A constructor failure is logged and
        /// rethrown to the caller.
        /// </summary>
        public FiscalService(string serialPort, int baudRate,
            bool vatPayer = true, int defaultOperatorCode = 1, string defaultOperatorPassword = "000000", int defaultTillNumber = 1)
        {
            _vatPayer = vatPayer;
            _defaultOperatorCode = defaultOperatorCode;
            _defaultOperatorPassword = defaultOperatorPassword;
            _defaultTillNumber = defaultTillNumber;
            try
            {
                _ecr = new Ecr(serialPort, baudRate);
                Console.WriteLine($"✓ FiscalService initialized for {serialPort} @ {baudRate} baud");
                Console.WriteLine("✓ Ecr DLL Version: " + Ecr.GetVersion());
            }
            catch (Exception ex)
            {
                Console.WriteLine("✗ Error initializing FiscalService: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Opens the port and tunes its serial settings under _lock, so no command can run on a
        /// half-configured port. The outcome is returned as a FiscalResult instead of being thrown.
        /// TuneEcrSerialPort swallows its own errors, so a tuning failure still counts as
        /// connected; only an OpenPort exception gives CONNECTION_ERROR and clears _isConnected.
        /// </summary>
        public FiscalResult Connect()
        {
            try
            {
                lock (_lock)
                {
                    _ecr.OpenPort();
                    TuneEcrSerialPort();
                    _isConnected = true;
                }

                Console.WriteLine("✓ Fiscal device connected on serial port");
                return new FiscalResult
                {
                    Success = true,
                    Message = "Connected to fiscal device",
                    Timestamp = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                _isConnected = false;
                Console.WriteLine("✗ Failed to connect: " + ex.Message);
                return new FiscalResult
                {
                    Success = false,
                    Message = "Failed to connect: " + ex.Message,
                    ErrorCode = "CONNECTION_ERROR",
                    Timestamp = DateTime.Now
                };
            }
        }

        /// <summary>
        /// Closes the port only when this service believes it is open, so a second call does
        /// nothing and still reports success. A ClosePort exception is returned as DISCONNECT_ERROR
        /// and leaves _isConnected true, because the flag is cleared only after ClosePort returns.
        /// </summary>
        public FiscalResult Disconnect()
        {
            try
            {
                lock (_lock)
                {
                    if (_isConnected)
                    {
                        _ecr.ClosePort();
                        _isConnected = false;
                    }
                }
                return new FiscalResult { Success = true, Message = "Disconnected", Timestamp = DateTime.Now };
            }
            catch (Exception ex)
            {
                return new FiscalResult
                {
                    Success = false,
                    Message = "Disconnect error: " + ex.Message,
                    ErrorCode = "DISCONNECT_ERROR",
                    Timestamp = DateTime.Now
                };
            }
        }

        // ==================== RECEIPT OPERATIONS ====================

        /// <summary>
        /// Print fiscal receipt command.
        /// Command 30h (open) - 31h (sale items) - 33h (discount) - 35h (settle/pay) - 38h (close, returns receipt number).
        /// </summary>
        public FiscalResult PrintReceipt(PrintReceiptRequest request)
        {
            // All input checks and the device status check happen before the open command, so a
            // rejected request leaves nothing on the device. EnsureConnected may attempt a
            // reconnect here, throttled to one attempt every 10 seconds.
            if (!EnsureConnected())
            {
                return NotConnected();
            }

            var paymentTypeError = ValidatePaymentType(request.PaymentType);
            if (paymentTypeError != null)
            {
                // Caught here instead of letting a bad paymentType reach the 35H settle,
                // by which time the receipt is already open on the device.
                return ValidationError(paymentTypeError);
            }

            // Every item is checked up front and the first invalid one aborts the request. As a
            // result, no receipt is opened for a request containing an item that ValidateItem
            // rejects.
            foreach (var item in request.Items)
            {
                var error = ValidateItem(item);
                if (error != null)
                {
                    return ValidationError(error);
                }
            }

            // Wait for the printer to become printable before sending anything, so a
            // paper reload in progress doesn't leave a half-printed receipt.
            var status = WaitUntilPrintable("Receipt");
            // WaitUntilPrintable returns its last reading whether or not the wait succeeded. Each
            // condition is therefore re-checked here, in the same order NotPrintable uses:
            // connection, paper, journal roll, cover.
            if (!status.Connected)
            {
                return DeviceNotReady(status);
            }
            if (!status.PaperOk)
            {
                return new FiscalResult { Success = false, Message = "Cannot print: printer is out of paper", ErrorCode = "PAPER_OUT", Timestamp = DateTime.Now };
            }
            if (status.JournalPaperEnd)
            {
                return new FiscalResult { Success = false, Message = "Cannot print: journal (control tape) paper roll is empty", ErrorCode = "PAPER_OUT", Timestamp = DateTime.Now };
            }
            if (status.CoverOpen)
            {
                return new FiscalResult { Success = false, Message = "Cannot print: printer cover is open", ErrorCode = "COVER_OPEN", Timestamp = DateTime.Now };
            }
            // A receipt still open on the device means a previous attempt got cut off
            // before it was closed. It is not closed automatically here; this just
            // refuses to stack another receipt on top of it.
            if (status.ReceiptOpen)
            {
                return new FiscalResult
                {
                    Success = false,
                    Message = "Cannot print: a receipt is already open on the device - call /resolve-stuck-receipt (or /current-receipt to see what's pending) first",
                    ErrorCode = "RECEIPT_ALREADY_OPEN",
                    Timestamp = DateTime.Now
                };
            }

            // What actually reached the device this attempt, so that if a later step
            // fails the receipt can be closed with what was printed.
            var printedItems = new List<ReceiptItem>();

            // Null request fields fall back to the constructor's defaults. The three values are
            // joined with commas into the 30h open frame; for example, operator 1, password 000000
            // and till 1 give "1,000000,1".
            var opCode = request.OperatorCode ?? _defaultOperatorCode;
            var opPwd = request.OperatorPassword ?? _defaultOperatorPassword;
            var till = request.TillNumber ?? _defaultTillNumber;

            try
            {
                Console.WriteLine("→ Opening receipt...");
                // Retried like every receipt step while paper or cover blocks it. A
                // non-recoverable failure returns straight away with nothing tracked yet, because
                // tracking starts only after the open succeeds.
                var openResult = SendCommandWithRetry(
                    () => SendCommand(0x30, $"{opCode},{opPwd},{till}"),
                    "Opening receipt");
                if (!IsSuccess(openResult))
                {
                    Console.WriteLine("✗ Failed to open receipt");
                    return HandleError(openResult, "Failed to open receipt");
                }
                Console.WriteLine("✓ Receipt opened");

                // Tracking shares the printedItems list by reference, so each item appended below
                // becomes visible to GetCurrentReceiptInfo without a second assignment.
                _currentReceiptItems = printedItems;
                _currentReceiptPaymentType = request.PaymentType;

                foreach (var item in request.Items)
                {
                    Console.WriteLine($"→ Printing item: {item.Name}");
                    // Each item goes out as its own 31h frame built by BuildSaleData. It is added
                    // to printedItems only after the device accepts it, which keeps printedItems
                    // in step with what the device has registered.
                    var itemResult = SendCommandWithRetry(
                        () => SendCommand(0x31, BuildSaleData(item)),
                        $"Printing item '{item.Name}'");
                    if (!IsSuccess(itemResult))
                    {
                        Console.WriteLine($"✗ Failed to print item: {item.Name}");

                        // Items are sent in request order and appended only on success, so the
                        // printed count is also the index of the failing item. Example: with five
                        // items where the third fails, two are printed, and Skip(2) reports the
                        // third, fourth and fifth as not printed.
                        var unprintedItems = request.Items.Skip(printedItems.Count).ToList();
                        // The receipt is not left open. Whatever was printed is auto-settled and
                        // closed as a short receipt, and BuildPartialResult merges that outcome
                        // into the error.
                        var close = ClosePartialReceipt(printedItems, request.PaymentType);
                        return BuildPartialResult(
                            HandleError(itemResult, "Failed to print item: " + item.Name),
                            printedItems,
                            unprintedItems,
                            close);
                    }

                    printedItems.Add(item);
                }
                Console.WriteLine("✓ All items printed");

                // A zero discount skips 33h entirely. A positive value gets an explicit plus sign,
                // while a negative one already carries its minus from F2: 10 sends "00,+10.00" and
                // -5 sends "00,-5.00". The value is logged as a percentage.
                if (request.Discount != 0m)
                {
                    Console.WriteLine($"→ Applying discount/surcharge: {request.Discount}%");
                    var sign = request.Discount > 0 ? "+" : "";
                    var discountResult = SendCommandWithRetry(
                        () => SendCommand(0x33, "00," + sign + F2(request.Discount)),
                        "Applying discount/surcharge");
                    if (!IsSuccess(discountResult))
                    {
                        Console.WriteLine("✗ Failed to apply discount/surcharge");

                        // Every item was sold by this point, so the not-printed list is empty and
                        // the receipt is closed without the discount.
                        var close = ClosePartialReceipt(printedItems, request.PaymentType);
                        return BuildPartialResult(
                            HandleError(discountResult, "Failed to apply discount/surcharge (all items were sold, but without the discount)"),
                            printedItems,
                            new List<ReceiptItem>(),
                            close);
                    }
                }

                Console.WriteLine("→ Registering payment...");
                // When there is no discount and the requested amount matches the items'
                // total to the cent, the device settles its own computed total;
                // otherwise the supplied amount is tendered.
                var itemsSum = printedItems.Sum(i => Math.Round(i.Price * i.Quantity, 2));
                // Auto-settle is chosen only for an exact match with no discount, since a discount
                // makes the device total differ from itemsSum. Each line is rounded to cents with
                // Math.Round's default to-even rule before summing. Example: 2 × 1.50 plus 1 ×
                // 4.00 sums to 7.00, so Amount 7.00 auto-settles, while Amount 10.00 tenders
                // "P10.00".
                var exactSettlement = request.Discount == 0m && request.Amount == itemsSum;
                // The settle mode is fixed before the retry loop starts, so every retry sends the
                // same kind of frame.
                var paymentResult = SendCommandWithRetry(
                    () => exactSettlement
                        ? SendCommand(0x35, BuildAutoSettleData(request.PaymentType))
                        : SendCommand(0x35, BuildTenderData(request.PaymentType, request.Amount)),
                    "Registering payment");
                if (!IsSuccess(paymentResult))
                {
                    Console.WriteLine("✗ Failed to register payment");

                    // The items already printed still need a valid close, so they get
                    // a short receipt instead of being left open.
                    var close = ClosePartialReceipt(printedItems, request.PaymentType);
                    return BuildPartialResult(
                        HandleError(paymentResult, "Failed to register payment (settled automatically and closed instead)"),
                        printedItems,
                        new List<ReceiptItem>(),
                        close);
                }
                Console.WriteLine("✓ Payment registered");

                Console.WriteLine("→ Closing receipt...");
                // 38h is the step that issues the receipt. If it fails, the receipt stays open on
                // the device and tracking is left in place, so GetCurrentReceiptInfo and
                // ResolveStuckReceipt can still see it.
                var closeResult = SendCommandWithRetry(() => SendCommand(0x38, ""), "Closing receipt");
                if (!IsSuccess(closeResult))
                {
                    Console.WriteLine("✗ Failed to close receipt");
                    return HandleError(closeResult, "Failed to close receipt");
                }

                // Both counts are the device's text as parsed, possibly empty when the reply could
                // not be split. They are returned to the caller without further checks.
                var (totalDocuments, receiptNumber) = ExtractReceiptCounts(closeResult);
                Console.WriteLine($"✓ Receipt closed: {receiptNumber} (document #{totalDocuments} today)");

                // Cleared here, not earlier - this is what marks the receipt as
                // genuinely closed rather than just stuck mid-print.
                _currentReceiptItems = new List<ReceiptItem>();
                _currentReceiptPaymentType = null;

                return new FiscalResult
                {
                    Success = true,
                    Message = "Receipt printed successfully",
                    ReceiptNumber = receiptNumber,
                    TotalDocuments = totalDocuments,
                    PrintedItems = printedItems,
                    Timestamp = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                // Exceptions end here as PRINT_ERROR, such as an ArgumentException from
                // TaxCodeToByte or a serial error. Tracking is not cleared, since the device may
                // still hold the receipt open.
                Console.WriteLine("✗ Print receipt exception: " + ex.Message);
                return new FiscalResult
                {
                    Success = false,
                    Message = "Print receipt error: " + ex.Message,
                    ErrorCode = "PRINT_ERROR",
                    Timestamp = DateTime.Now
                };
            }
        }

        /// <summary>
        /// Close the open receipt with whatever made it through this attempt.
        /// Settled by the device's automatic amount (35H with no figure), then closed
        /// with 38H. The amount reported back is the sum of the registered items.
        /// </summary>
        private ClosePartialReceiptOutcome ClosePartialReceipt(List<ReceiptItem> registeredItems, string paymentType)
        {
            // These commands are sent without SendCommandWithRetry, so a paper or cover problem
            // during recovery fails at once. It is then reported for manual attention instead of
            // being waited out.
            try
            {
                // Computed locally for the log and the returned outcome only. The settle frame
                // carries no amount, so the device charges its own registered total.
                var amount = registeredItems.Sum(i => Math.Round(i.Price * i.Quantity, 2));

                // Settlement must succeed before 38h is tried. On failure the receipt remains open
                // and tracking is kept, so a later ResolveStuckReceipt can finish it.
                var settlement = SendCommand(0x35, BuildAutoSettleData(paymentType));
                if (!IsSuccess(settlement))
                {
                    Console.WriteLine("✗ Could not settle the open receipt - manual intervention required");
                    return new ClosePartialReceiptOutcome { Success = false, FailureReason = "could not settle the open receipt" };
                }

                var closeResult = SendCommand(0x38, "");
                if (!IsSuccess(closeResult))
                {
                    Console.WriteLine("✗ Could not close the open receipt - manual intervention required");
                    return new ClosePartialReceiptOutcome { Success = false, FailureReason = "could not close the open receipt" };
                }

                var (totalDocuments, receiptNumber) = ExtractReceiptCounts(closeResult);
                Console.WriteLine($"✓ Closed partial receipt {receiptNumber} (document #{totalDocuments} today): {registeredItems.Count} item(s), {F2(amount)} ({paymentType})");

                // Tracking is cleared only after the close succeeds; every failure path above
                // leaves it describing the still-open receipt.
                _currentReceiptItems = new List<ReceiptItem>();
                _currentReceiptPaymentType = null;
                return new ClosePartialReceiptOutcome { Success = true, ReceiptNumber = receiptNumber, TotalDocuments = totalDocuments, Amount = amount };
            }
            catch (Exception ex)
            {
                Console.WriteLine("✗ Error closing partial receipt: " + ex.Message);
                return new ClosePartialReceiptOutcome { Success = false, FailureReason = ex.Message };
            }
        }

        /// <summary>
        /// Mutates and returns the failure produced by HandleError, adding both item lists and the
        /// recovery outcome. Example: two items sold and closed as receipt 17 for 7.00 get " | 2
        /// item(s) were sold and the receipt was closed as 17 (7.00)..." appended. When nothing was
        /// printed, the receipt number is still set but no sentence is added.
        /// </summary>
        private static FiscalResult BuildPartialResult(
            FiscalResult failure,
            List<ReceiptItem> printed,
            List<ReceiptItem> notPrinted,
            ClosePartialReceiptOutcome closeOutcome)
        {
            failure.PrintedItems = printed;
            failure.NotPrintedItems = notPrinted;

            if (closeOutcome.Success)
            {
                failure.ReceiptNumber = closeOutcome.ReceiptNumber;
                failure.TotalDocuments = closeOutcome.TotalDocuments;
                if (printed.Count > 0)
                {
                    failure.Message +=
                        $" | {printed.Count} item(s) were sold and the receipt was closed as {closeOutcome.ReceiptNumber} ({closeOutcome.Amount:F2}). Call /storno with these items if that shouldn't stand.";
                }
            }
            else
            {
                // RequiresManualIntervention is raised only when the recovery close failed. This
                // lets callers tell a cleanly closed short receipt from one still open on the
                // device.
                failure.RequiresManualIntervention = true;
                failure.Message += $" | Additionally, could not close the partial receipt ({closeOutcome.FailureReason}) - printer needs manual attention.";
            }

            return failure;
        }

        // ==================== STORNO (VOID/REVERSE) ====================

        /// <summary>
        /// Void/reverse a receipt: open a storno receipt (55H), register the original
        /// items again on it (31H), settle (35H), close (56H).
        /// </summary>
        public FiscalResult PrintStorno(StornoRequest request)
        {
            // Uses the same gate as PrintReceipt, plus an explicit refusal of a null or empty item
            // list, since a storno has to name the items it reverses.
            if (!EnsureConnected())
            {
                return NotConnected();
            }

            if (request.Items == null || request.Items.Count == 0)
            {
                return ValidationError("Storno requires the items to reverse");
            }

            var paymentTypeError = ValidatePaymentType(request.PaymentType);
            if (paymentTypeError != null)
            {
                return ValidationError(paymentTypeError);
            }

            foreach (var item in request.Items)
            {
                var error = ValidateItem(item);
                if (error != null)
                {
                    return ValidationError(error);
                }
            }

            var status = WaitUntilPrintable("Storno");
            if (!status.Connected)
            {
                return DeviceNotReady(status);
            }
            if (!status.PaperOk)
            {
                return new FiscalResult { Success = false, Message = "Cannot print: printer is out of paper", ErrorCode = "PAPER_OUT", Timestamp = DateTime.Now };
            }
            if (status.JournalPaperEnd)
            {
                return new FiscalResult { Success = false, Message = "Cannot print: journal (control tape) paper roll is empty", ErrorCode = "PAPER_OUT", Timestamp = DateTime.Now };
            }
            if (status.CoverOpen)
            {
                return new FiscalResult { Success = false, Message = "Cannot print: printer cover is open", ErrorCode = "COVER_OPEN", Timestamp = DateTime.Now };
            }
            // Same check as PrintReceipt's: no new document on top of a stuck receipt.
            if (status.ReceiptOpen)
            {
                return new FiscalResult
                {
                    Success = false,
                    Message = "Cannot print: a receipt is already open on the device - call /resolve-stuck-receipt (or /current-receipt to see what's pending) first",
                    ErrorCode = "RECEIPT_ALREADY_OPEN",
                    Timestamp = DateTime.Now
                };
            }

            try
            {
                Console.WriteLine($"→ Printing storno for receipt {request.ReceiptNumber}...");
                var opCode = request.OperatorCode ?? _defaultOperatorCode;
                var opPwd = request.OperatorPassword ?? _defaultOperatorPassword;
                var till = request.TillNumber ?? _defaultTillNumber;

                // 55h opens the storno document with the same operator, password and till frame as
                // a normal receipt's 30h.
                var openVoidResult = SendCommandWithRetry(
                    () => SendCommand(0x55, $"{opCode},{opPwd},{till}"),
                    "Opening void receipt");
                if (!IsSuccess(openVoidResult))
                {
                    Console.WriteLine("✗ Failed to open void receipt");
                    return HandleError(openVoidResult, "Failed to open void receipt");
                }

                // Tracked once the void receipt is open, so a stuck void can be reported.
                _currentReceiptItems = new List<ReceiptItem>(request.Items);
                _currentReceiptPaymentType = request.PaymentType;

                // A failure at this or any later step returns immediately. The void receipt is
                // left open on the device, and tracking still lists every requested item for
                // GetCurrentReceiptInfo and ResolveStuckReceipt.
                foreach (var item in request.Items)
                {
                    Console.WriteLine($"→ Registering void item: {item.Name}");
                    var itemResult = SendCommandWithRetry(
                        () => SendCommand(0x31, BuildSaleData(item)),
                        $"Registering void item '{item.Name}'");
                    if (!IsSuccess(itemResult))
                    {
                        Console.WriteLine($"✗ Failed to register void item: {item.Name}");
                        return HandleError(itemResult, "Failed to register void item: " + item.Name);
                    }
                }

                // Settle with the same rule as PrintReceipt: automatic when the request's
                // amount is the items' total to the cent, otherwise the supplied amount.
                Console.WriteLine("→ Settling void receipt...");
                var itemsSum = request.Items.Sum(i => Math.Round(i.Price * i.Quantity, 2));
                // A storno has no discount, so only the amount comparison decides. Example: items
                // summing to 7.00 with Amount 7.00 auto-settle, while Amount 7.01 tenders that
                // figure.
                var exactSettlement = request.Amount == itemsSum;
                var voidPayment = SendCommandWithRetry(
                    () => exactSettlement
                        ? SendCommand(0x35, BuildAutoSettleData(request.PaymentType))
                        : SendCommand(0x35, BuildTenderData(request.PaymentType, request.Amount)),
                    "Settling void receipt");
                if (!IsSuccess(voidPayment))
                {
                    Console.WriteLine("✗ Failed to settle void receipt");
                    return HandleError(voidPayment, "Failed to settle void receipt");
                }

                Console.WriteLine("→ Closing void receipt...");
                // A storno closes with 56h rather than 38h; ExtractReceiptCounts reads its reply
                // the same way.
                var closeResult = SendCommandWithRetry(
                    () => SendCommand(0x56, ""),
                    "Closing void receipt");
                if (!IsSuccess(closeResult))
                {
                    Console.WriteLine("✗ Failed to close void receipt");
                    return HandleError(closeResult, "Failed to close void receipt");
                }

                var (totalDocuments, receiptNumber) = ExtractReceiptCounts(closeResult);
                Console.WriteLine($"✓ Storno printed for receipt {request.ReceiptNumber} (void receipt {receiptNumber}, document #{totalDocuments} today)");

                _currentReceiptItems = new List<ReceiptItem>();
                _currentReceiptPaymentType = null;

                return new FiscalResult
                {
                    Success = true,
                    Message = $"Storno printed for receipt {request.ReceiptNumber}",
                    ReceiptNumber = receiptNumber,
                    TotalDocuments = totalDocuments,
                    PrintedItems = request.Items,
                    Timestamp = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("✗ Storno error: " + ex.Message);
                return new FiscalResult
                {
                    Success = false,
                    Message = "Storno error: " + ex.Message,
                    ErrorCode = "STORNO_ERROR",
                    Timestamp = DateTime.Now
                };
            }
        }

        // ==================== REPORT OPERATIONS ====================

        /// <summary>
        /// Print Z-report (command 45h, no parameter).
        /// </summary>
        public FiscalResult PrintDailyReport()
        {
            if (!EnsureConnected())
            {
                return NotConnected();
            }

            try
            {
                Console.WriteLine("→ Printing daily report (Z-report)...");
                // Sent once, with no printable wait and no retry, unlike receipts and periodic
                // reports. A paper or cover problem therefore comes back straight away as a
                // failure.
                var result = SendCommand(0x45, "");

                if (!IsSuccess(result))
                {
                    Console.WriteLine("✗ Failed to print daily report");
                    return HandleError(result, "Failed to print daily report");
                }

                // Closure number and total are passed through as the device's text, possibly
                // empty; nothing here converts them to numbers.
                var (closureNumber, dailySalesTotal) = ParseReportResponse(result);

                Console.WriteLine($"✓ Daily report (Z-report) printed - closure #{closureNumber}, day's total {dailySalesTotal}");
                return new FiscalResult
                {
                    Success = true,
                    Message = "Daily report (Z-report) printed successfully",
                    ClosureNumber = closureNumber,
                    DailySalesTotal = dailySalesTotal,
                    Timestamp = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("✗ Daily report error: " + ex.Message);
                return new FiscalResult
                {
                    Success = false,
                    Message = "Daily report error: " + ex.Message,
                    ErrorCode = "DAILY_REPORT_ERROR",
                    Timestamp = DateTime.Now
                };
            }
        }

        public FiscalResult PrintControlReport()
        {
            if (!EnsureConnected())
            {
                return NotConnected();
            }

            try
            {
                Console.WriteLine("→ Printing control report (X-report)...");
                // Same 45h command as the Z-report but with data "2". According to the log line
                // below, this reading does not advance the closure number.
                var result = SendCommand(0x45, "2");
                if (!IsSuccess(result))
                {
                    Console.WriteLine("✗ Failed to print control report");
                    return HandleError(result, "Failed to print control report");
                }

                var (closureNumber, dailySalesTotal) = ParseReportResponse(result);

                Console.WriteLine($"✓ Control report (X-report) printed - current closure #{closureNumber} (not incremented by this report), day's total so far {dailySalesTotal}");
                return new FiscalResult
                {
                    Success = true,
                    Message = "Control report (X-report) printed successfully",
                    ClosureNumber = closureNumber,
                    DailySalesTotal = dailySalesTotal,
                    Timestamp = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("✗ Control report error: " + ex.Message);
                return new FiscalResult
                {
                    Success = false,
                    Message = "Control report error: " + ex.Message,
                    ErrorCode = "CONTROL_REPORT_ERROR",
                    Timestamp = DateTime.Now
                };
            }
        }

        public FiscalResult PrintPeriodicReport(DateTime from, DateTime to, bool detailed)
        {
            if (!EnsureConnected())
            {
                return NotConnected();
            }

            // Detailed and short reports use different command codes but share the same data
            // frame.
            var command = detailed ? (byte)0x5E : (byte)0x4F;
            var reportType = detailed ? "detailed" : "short";
            // Each date becomes six digits: day, month, then two-digit year. Formatting uses the
            // invariant culture, and the two dates are joined by a comma. Any time of day in the
            // DateTime values is not sent.
            var data = from.ToString("ddMMyy", System.Globalization.CultureInfo.InvariantCulture) + "," +
                       to.ToString("ddMMyy", System.Globalization.CultureInfo.InvariantCulture);

            try
            {
                // Waits for the device to be printable like every other printing operation.
                var notPrintable = NotPrintable(WaitUntilPrintable("Periodic report"));
                if (notPrintable != null)
                {
                    return notPrintable;
                }

                Console.WriteLine($"→ Printing {reportType} periodic report {data}...");
                // Retried while paper or cover blocks it. Only success or failure is reported,
                // since no reply fields are parsed for this report.
                var result = SendCommandWithRetry(
                    () => SendCommand(command, data),
                    "Periodic report (" + reportType + ")");
                if (!IsSuccess(result))
                {
                    Console.WriteLine($"✗ Failed to print {reportType} periodic report");
                    return HandleError(result, "Failed to print periodic report");
                }

                Console.WriteLine($"✓ {reportType} periodic report printed ({data})");
                return new FiscalResult { Success = true, Message = "Periodic report printed successfully", Timestamp = DateTime.Now };
            }
            catch (Exception ex)
            {
                Console.WriteLine("✗ Periodic report error: " + ex.Message);
                return new FiscalResult { Success = false, Message = "Periodic report error: " + ex.Message, ErrorCode = "PERIODIC_REPORT_ERROR", Timestamp = DateTime.Now };
            }
        }

        /// <summary>
        /// Registers a cash-in/cash-out for the office (command 46h).
        /// </summary>
        public CashMovementResult RegisterCashMovement(decimal amount, bool cashOut)
        {
            if (!EnsureConnected())
            {
                // The not-connected result is copied into a CashMovementResult, because this
                // method returns that type rather than FiscalResult.
                var notConnected = NotConnected();
                return new CashMovementResult { Success = false, Message = notConnected.Message, ErrorCode = notConnected.ErrorCode, Timestamp = DateTime.Now };
            }

            var verb = cashOut ? "cash-out" : "cash-in";
            // A cash-out is sent as a negative amount, and the 9-character limit counts its minus
            // sign. Example: 12.5 out becomes "-12.50" (6 characters), and 123456.78 in is exactly
            // 9 and passes. 1000000.00 (10 characters) is rejected, as is any zero or negative
            // amount.
            var amountStr = cashOut ? "-" + F2(amount) : F2(amount);
            if (amount <= 0 || amountStr.Length > 9)
            {
                return new CashMovementResult
                {
                    Success = false,
                    Message = $"Invalid amount '{amountStr}' - must be positive and at most 9 characters",
                    ErrorCode = "VALIDATION_ERROR",
                    Timestamp = DateTime.Now
                };
            }

            try
            {
                // Waiting for a printable device first means the first 46h goes out with paper and
                // cover known to be good. NotPrintable turns any remaining blocker into the
                // result.
                var notPrintable = NotPrintable(WaitUntilPrintable("Office " + verb));
                if (notPrintable != null)
                {
                    return new CashMovementResult { Success = false, Message = notPrintable.Message, ErrorCode = notPrintable.ErrorCode, Timestamp = DateTime.Now };
                }

                // Snapshot the device's own running totals BEFORE the command, so that
                // after a failure we can tell "the device counted it" from "it never got through".
                var before = QueryCashTotals();

                Console.WriteLine($"→ Office {verb} {amountStr} (46H)...");
                // Sent directly rather than through SendCommandWithRetry, because a blind resend
                // could register the movement twice. The loop below re-sends only after the totals
                // show the movement was not counted.
                var result = SendCommand(0x46, amountStr);

                // A paper/cover failure is retried once the printer is printable again,
                // but only after the device's totals show the movement was not counted,
                // so it is never sent twice.
                if (!IsSuccess(result) && IsRecoverableFailure(result) && before != null)
                {
                    // The loop has its own 600-second deadline. It skips to the next poll while
                    // the device is still unprintable, and stops early when totals are unreadable,
                    // when a resend succeeds, or when a resend fails for another reason.
                    var recoveryDeadline = DateTime.UtcNow.AddSeconds(RetryWindowSeconds);
                    while (DateTime.UtcNow < recoveryDeadline)
                    {
                        Console.WriteLine($"⚠️  Office {verb} failed (paper/cover) - waiting for the operator, checking in {RetryIntervalSeconds}s...");
                        Thread.Sleep(RetryIntervalSeconds * 1000);

                        var probe = GetDeviceStatus();
                        // Uses the same printable test as WaitUntilPrintable: disconnected, paper
                        // out, journal end or cover open means the operator is not done yet.
                        if (!probe.Connected || !probe.PaperOk || probe.JournalPaperEnd || probe.CoverOpen)
                        {
                            continue;
                        }

                        var after = QueryCashTotals();
                        if (after == null)
                        {
                            Console.WriteLine($"✗ Office {verb}: device totals unreadable - can't tell if it was counted, not sending it again");
                            break;
                        }

                        // Math.Abs compares only the size of the change, so the check holds
                        // whichever sign the device uses for its cash-out total.
                        var movedAmount = cashOut
                            ? Math.Abs(after.Value.ServOut - before.Value.ServOut)
                            : Math.Abs(after.Value.ServIn - before.Value.ServIn);
                        // Half a cent of tolerance absorbs rounding in the reported totals.
                        // Example: a 20.00 cash-in with ServIn rising from 100.00 to 119.996 moved
                        // 19.996, which is at least 19.995, so it is taken as counted.
                        if (movedAmount >= amount - 0.005m)
                        {
                            Console.WriteLine($"✓ Office {verb} {amountStr} was already counted by the device - not sending it again");
                            return new CashMovementResult
                            {
                                Success = true,
                                Message = $"Cash-{(cashOut ? "out" : "in")} registered",
                                ServIn = after.Value.ServIn.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                ServOut = after.Value.ServOut.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                Timestamp = DateTime.Now
                            };
                        }

                        // The counters confirm the movement never happened, so this is safe to send once.
                        result = SendCommand(0x46, amountStr);
                        if (IsSuccess(result) || !IsRecoverableFailure(result))
                        {
                            break;
                        }
                    }
                }

                // Reached after the first send or when the recovery loop ends. A loop that ran out
                // of time leaves its last failing result here.
                if (!IsSuccess(result))
                {
                    Console.WriteLine($"✗ Office {verb} failed");
                    var error = HandleError(result, $"Failed to register {verb}");
                    return new CashMovementResult { Success = false, Message = error.Message, ErrorCode = error.ErrorCode, Timestamp = DateTime.Now };
                }

                // The reply is split on commas. Field 0 begins with the exit code, and fields 1 to
                // 3 are read, when present, as the cash sum and the cash-in and cash-out totals.
                var responseText = GetResponseText(result);
                Console.WriteLine($"→ 46H raw response: '{responseText}'");
                var parts = responseText.Split(',');
                // An "F" exit code means the device refused the movement even though the
                // status bytes were clean; a missing exit code is treated as done.
                var responseCode = responseText.TrimStart().Substring(0, Math.Min(1, responseText.TrimStart().Length));
                // Only the first non-blank character counts; for example, " P,150.00,20.00,0.00"
                // gives "P". An empty reply gives an empty code and falls through to success.
                if (responseCode == "F")
                {
                    Console.WriteLine($"✗ Office {verb} refused by the device (F)");
                    return new CashMovementResult
                    {
                        Success = false,
                        Message = cashOut
                            ? "The device refused the cash-out - more than the cash it holds, or a receipt is open"
                            : "The device refused the cash-in - a receipt is open",
                        ErrorCode = "CASH_MOVEMENT_REFUSED",
                        CashSum = parts.Length >= 2 ? parts[1].Trim() : null,
                        ServIn = parts.Length >= 3 ? parts[2].Trim() : null,
                        ServOut = parts.Length >= 4 ? parts[3].Trim() : null,
                        Timestamp = DateTime.Now
                    };
                }
                // Any code other than P or F, including an empty one, is only logged. The status
                // bytes already passed IsSuccess, so the movement is reported as registered.
                if (responseCode != "P")
                {
                    Console.WriteLine("⚠️  46H returned no readable ExitCode - device status was OK, treating as done");
                }

                Console.WriteLine($"✓ Office {verb} {amountStr} registered");
                return new CashMovementResult
                {
                    Success = true,
                    Message = cashOut ? "Cash-out registered" : "Cash-in registered",
                    CashSum = parts.Length >= 2 ? parts[1].Trim() : null,
                    ServIn = parts.Length >= 3 ? parts[2].Trim() : null,
                    ServOut = parts.Length >= 4 ? parts[3].Trim() : null,
                    Timestamp = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ Office {verb} error: " + ex.Message);
                return new CashMovementResult
                {
                    Success = false,
                    Message = "Cash movement error: " + ex.Message,
                    ErrorCode = "CASH_MOVEMENT_ERROR",
                    Timestamp = DateTime.Now
                };
            }
        }

        /// <summary>
        /// Queries the device's status (command 4Ah) and reports the error flags,
        /// receipt-open state, paper level and cover state from the EcrResult.Status bytes.
        /// </summary>
        public FiscalDeviceStatus GetDeviceStatus()
        {
            // EnsureConnected may reconnect here, so polling status also serves as the reconnect
            // path for WaitUntilPrintable and the cash-movement loop.
            if (!EnsureConnected())
            {
                return new FiscalDeviceStatus
                {
                    Connected = false,
                    ErrorCode = "NOT_CONNECTED",
                    ErrorMessage = "Serial port is not open - check the COM port in config.json and that the cable is plugged in"
                };
            }

            try
            {
                // A reply with fewer than six status bytes is treated as no device at all rather
                // than as a parse problem, since the flags below read bytes 0 to 4.
                var result = SendCommand(0x4A, "X");
                if (result.Status == null || result.Status.Length < 6)
                {
                    return new FiscalDeviceStatus
                    {
                        Connected = false,
                        ErrorCode = "DEVICE_NOT_RESPONDING",
                        ErrorMessage = $"Fiscal device is not responding ({result?.ResultStatus}) - switched off or cable disconnected"
                    };
                }

                var status = result.Status;
                return new FiscalDeviceStatus
                {
                    Connected = true,
                    ReceiptOpen = (status[2] & 0b0010_1000) != 0,
                    PaperOk = (status[2] & 0b0000_0001) == 0,
                    PaperLow = (status[2] & 0b0000_0010) != 0,
                    JournalPaperLow = (status[2] & 0b0001_0000) != 0,
                    JournalPaperEnd = (status[2] & 4) != 0,
                    FiscalMemoryOk = (status[4] & 1) == 0,
                    CoverOpen = (status[1] & 32) != 0,
                    PrinterMechanismFailure = (status[0] & 16) != 0,
                    ClockNeedsSetting = (status[0] & 4) != 0,
                    ErrorMessage = IsSuccess(result) ? "" : result.ResultStatus.ToString()
                };
            }
            catch (Exception ex)
            {
                // A serial failure here means the port is broken; dropping it lets the
                // next EnsureConnected() open a fresh one.
                MarkDisconnected();
                return new FiscalDeviceStatus { Connected = false, ErrorCode = "NOT_CONNECTED", ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Check if the port is currently connected. If not, attempt connection/reconnect.
        /// </summary>
        private bool EnsureConnected()
        {
            // Unlocked fast path: once connected, callers pay no locking cost. The flag is checked
            // again under the lock below before any reconnect.
            if (_isConnected)
            {
                return true;
            }

            lock (_lock)
            {
                // Another thread may have reconnected while we were waiting for the lock.
                if (_isConnected)
                {
                    return true;
                }

                // Throttle fresh OpenPort() attempts so callers get a fast "not connected"
                // while the port is down.
                if (DateTime.UtcNow - _lastReconnectAttempt < ReconnectInterval)
                {
                    return false;
                }
                // The attempt time is stamped before Connect runs, and Connect runs outside this
                // lock block. Concurrent callers within the next 10 seconds therefore get false
                // instead of queuing their own OpenPort.
                _lastReconnectAttempt = DateTime.UtcNow;
            }

            // Connect takes _lock again itself, and its Success flag, not an exception, decides
            // this method's answer.
            return Connect().Success;
        }

        /// <summary>
        /// Close and forget a port that has been proven dead, so the next
        /// EnsureConnected() re-runs Connect().
        /// </summary>
        private void MarkDisconnected()
        {
            // The flag is checked under the lock, so only one caller closes a given open port, and
            // a port already marked down is left alone.
            lock (_lock)
            {
                if (!_isConnected)
                {
                    return;
                }
                try
                {
                    _ecr.ClosePort();
                }
                catch
                {
                    // Already dead - nothing to recover, just forget it.
                }
                _isConnected = false;
            }
        }

        /// <summary>
        /// Query device for receipt currently open on the device (never closed/issued).
        /// </summary>
        public FiscalCurrentReceiptInfo GetCurrentReceiptInfo()
        {
            // Reads the flag directly instead of calling EnsureConnected, so this query does not
            // trigger a reconnect. While the port is down it reports "Not connected" at once.
            if (!_isConnected)
            {
                return new FiscalCurrentReceiptInfo { Connected = false, ErrorMessage = "Not connected" };
            }

            try
            {
                // 4Ch is sent once, without retry. A failed command still reports Connected true
                // along with the HandleError message; ResolveStuckReceipt treats that as an
                // unreadable receipt, not a closed one.
                var result = SendCommand(0x4C, "");
                if (!IsSuccess(result))
                {
                    return new FiscalCurrentReceiptInfo { Connected = true, ErrorMessage = HandleError(result, "Failed to read current receipt").Message };
                }

                var responseText = GetResponseText(result);
                Console.WriteLine($"→ 4Ch (current receipt) raw response: '{responseText}'");
                var (isOpen, itemsRegistered, amount, tender) = ParseCurrentReceiptResponse(responseText);

                // If the device's receipt buffer is no longer open, whatever was tracked
                // in this process is stale.
                if (!isOpen)
                {
                    _currentReceiptItems = new List<ReceiptItem>();
                    _currentReceiptPaymentType = null;
                }

                // ItemsRegistered and Amount come from the device, while Items comes from this
                // process's tracking. After a restart, the device can report items that the list
                // does not show.
                return new FiscalCurrentReceiptInfo
                {
                    Connected = true,
                    ReceiptOpen = isOpen,
                    ItemsRegistered = itemsRegistered,
                    Amount = amount,
                    Tender = tender,
                    Items = new List<ReceiptItem>(_currentReceiptItems)
                };
            }
            catch (Exception ex)
            {
                // Any exception is reported as Connected false. Unlike GetDeviceStatus, this path
                // does not mark the port disconnected.
                return new FiscalCurrentReceiptInfo { Connected = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Parses 4Ch's response, either comma-separated (open flag, item count, amount,
        /// tender) or as fixed-width fields (1 char flag, 4 chars count, two 9-char amounts).
        /// </summary>
        private static (bool isOpen, int itemsRegistered, decimal amount, decimal? tender) ParseCurrentReceiptResponse(string responseText)
        {
            // Any comma switches to the delimited form, and missing or unparsable fields default
            // to closed, 0 items, 0.00 due and no tender. Example: "1,3,12.50," gives open, 3
            // items, 12.50 due and a null tender, since the last field is blank.
            if (responseText.Contains(','))
            {
                var parts = responseText.Split(',');
                var open = parts.Length > 0 && parts[0].Trim() == "1";
                var items = parts.Length > 1 && int.TryParse(parts[1].Trim(), out int i) ? i : 0;
                var amount = parts.Length > 2 ? ParseDeviceAmount(parts[2]).GetValueOrDefault() : 0m;
                var tender = parts.Length > 3 ? ParseDeviceAmount(parts[3]) : null;
                return (open, items, amount, tender);
            }

            // Fixed-width layout: flag at index 0, count at 1-4, amount due at 5-13 and tender at
            // 14-22. Example: "1" + "0003" + "000001250" + "000000000" reads as open, 3 items,
            // 12.50 due and 0.00 tendered.
            var isOpen = responseText.Length >= 1 && responseText[0] == '1';
            var itemsRegistered = responseText.Length >= 5 && int.TryParse(responseText.Substring(1, 4).Trim(), out int count) ? count : 0;

            decimal amountDue;
            // Short replies keep what they have: under 14 characters there is no amount field, and
            // under 23 there is no tender field.
            if (responseText.Length < 14)
            {
                amountDue = 0;
            }
            else
            {
                amountDue = ParseDeviceAmount(responseText.Substring(5, 9)).GetValueOrDefault();
            }

            decimal? tendered;
            if (responseText.Length < 23)
            {
                tendered = null;
            }
            else
            {
                tendered = ParseDeviceAmount(responseText.Substring(14, 9));
            }

            return (isOpen, itemsRegistered, amountDue, tendered);
        }

        /// <summary>
        /// Converts a raw amount slot into display units: a dotted value is taken as-is,
        /// a dot-less value is hundredths ("000000500" = 5.00).
        /// Returns null when the slot isn't a number at all (blanked/unset).
        /// </summary>
        private static decimal? ParseDeviceAmount(string raw)
        {
            // The dot test runs on the trimmed text, so "12.50" stays 12.50 while "1250" becomes
            // 12.50. NumberStyles.Any also accepts a comma as a thousands separator, so "1,250"
            // parses as 1250 and then becomes 12.50.
            var trimmed = raw.Trim();
            if (!decimal.TryParse(trimmed, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var val))
            {
                return null;
            }
            return trimmed.Contains('.') ? val : val / 100;
        }

        /// <summary>
        /// Settles and closes a receipt left open on the device. The amount is either
        /// supplied by the caller or read from the device with 4Ch.
        /// </summary>
        public FiscalResult ResolveStuckReceipt(string paymentType = null, decimal? knownAmount = null)
        {
            if (!EnsureConnected())
            {
                return NotConnected();
            }

            // Take the payment type from the request, then from tracking, else default to cash.
            var effectivePaymentType = paymentType ?? _currentReceiptPaymentType ?? "P";
            if (paymentType == null)
            {
                if (_currentReceiptPaymentType != null)
                {
                    Console.WriteLine($"→ No paymentType given - using the tracked payment type from when this receipt opened: '{effectivePaymentType}'");
                }
                else
                {
                    Console.WriteLine($"→ No paymentType given and none tracked (process may have restarted since the receipt opened) - defaulting to cash ('{effectivePaymentType}')");
                }
            }

            // Validated after the fallback, so a bad supplied or tracked code is refused before
            // anything is sent; the cash default passes this check.
            var paymentTypeError = ValidatePaymentType(effectivePaymentType);
            if (paymentTypeError != null)
            {
                return ValidationError(paymentTypeError);
            }

            try
            {
                decimal amount;
                int alreadyRegistered = 0;

                // Caller already knows the amount - skip the device read.
                if (knownAmount != null)
                {
                    // knownAmount is used only for the log and the result message; the settle
                    // frame below does not carry it. The device still charges its own total, and
                    // the item count is reported as 0.
                    amount = knownAmount.Value;
                    Console.WriteLine($"→ Resolving stuck receipt using caller-supplied amount (4Ch read skipped): {F2(amount)} due");
                }
                else
                {
                    // GetCurrentReceiptInfo does not reconnect, but EnsureConnected above already
                    // has. The checks below then tell apart a down port, a failed read, and a
                    // receipt that is no longer open.
                    var current = GetCurrentReceiptInfo();
                    if (!current.Connected)
                    {
                        return new FiscalResult { Success = false, Message = current.ErrorMessage ?? "Could not read current receipt", ErrorCode = "STATUS_ERROR", Timestamp = DateTime.Now };
                    }
                    if (!string.IsNullOrEmpty(current.ErrorMessage))
                    {
                        return new FiscalResult { Success = false, Message = $"Could not read current receipt: {current.ErrorMessage} - if you know the amount due, retry with knownAmount to skip this read", ErrorCode = "STATUS_ERROR", Timestamp = DateTime.Now };
                    }
                    if (!current.ReceiptOpen)
                    {
                        // Nothing open counts as success, and GetCurrentReceiptInfo has already
                        // cleared any leftover tracking.
                        return new FiscalResult { Success = true, Message = "No receipt is currently open - nothing to resolve", Timestamp = DateTime.Now };
                    }

                    amount = current.Amount;
                    alreadyRegistered = current.ItemsRegistered;
                    Console.WriteLine($"→ Resolving stuck receipt: {alreadyRegistered} item(s), {F2(amount)} due");
                }

                // Settle via 35H automatic mode (bare Tab, no amount) - the device
                // computes the exact total itself.
                Console.WriteLine($"→ Settling via auto-settle (bare Tab{(effectivePaymentType == "P" ? "" : " + '" + effectivePaymentType + "'")}, no Amount) - device computes the exact total itself");
                // Unlike ClosePartialReceipt, settle and close here go through
                // SendCommandWithRetry. A paper or cover problem during resolution therefore waits
                // up to ten minutes for the operator.
                var settlementResult = SendCommandWithRetry(
                    () => SendCommand(0x35, BuildAutoSettleData(effectivePaymentType)),
                    "Settling stuck receipt");

                if (!IsSuccess(settlementResult))
                {
                    return HandleError(settlementResult, "Could not settle the open receipt");
                }

                var closeResult = SendCommandWithRetry(() => SendCommand(0x38, ""), "Closing stuck receipt");
                if (!IsSuccess(closeResult))
                {
                    return HandleError(closeResult, "Could not close the open receipt");
                }

                var (totalDocuments, receiptNumber) = ExtractReceiptCounts(closeResult);
                Console.WriteLine($"✓ Resolved stuck receipt, closed as {receiptNumber} (document #{totalDocuments} today)");

                _currentReceiptItems = new List<ReceiptItem>();
                _currentReceiptPaymentType = null;
                return new FiscalResult
                {
                    Success = true,
                    Message = $"Closed the stuck receipt ({alreadyRegistered} item(s), {F2(amount)} paid as {effectivePaymentType})",
                    ReceiptNumber = receiptNumber,
                    TotalDocuments = totalDocuments,
                    Timestamp = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                // Failures leave tracking untouched, so the call can be repeated once the device
                // is ready.
                return new FiscalResult { Success = false, Message = "Error resolving stuck receipt: " + ex.Message, ErrorCode = "RESOLVE_ERROR", Timestamp = DateTime.Now };
            }
        }

        // ==================== HELPERS ====================

        private void TuneEcrSerialPort()
        {
            try
            {
                // Takes the first non-public instance field whose declared type is exactly
                // SerialPort. A field typed as a base class, or one holding null, leads to the
                // warning branch instead.
                var field = typeof(Ecr).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(f => f.FieldType == typeof(SerialPort));
                if (field?.GetValue(_ecr) is SerialPort sp)
                {
                    // ecr.dll doesn't expose its SerialPort, so its settings are
                    // adjusted via reflection.
                    sp.DtrEnable = true;
                    sp.RtsEnable = true;
                    // SerialPort timeouts are in milliseconds, so a single read or write on this
                    // port blocks for at most 1.5 seconds before the port reports a timeout.
                    sp.ReadTimeout = 1500;
                    sp.WriteTimeout = 1500;
                    Console.WriteLine("✓ Serial port tuned: DTR/RTS enabled, Read/WriteTimeout set to 1500ms");
                }
                else
                {
                    Console.WriteLine("⚠️  Could not locate ecr.dll's internal SerialPort to tune - ecr.dll internals may have changed");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️  Failed to tune serial port: " + ex.Message);
            }
        }

        /// <summary>
        /// Null or empty data becomes an empty payload; anything else is encoded by EcrTranslator
        /// before the frame goes out. The lock is held across the whole WriteCommand call, from
        /// sending the frame to returning its result.
        /// </summary>
        private EcrResult SendCommand(byte command, string data)
        {
            lock (_lock)
            {
                var dataBytes = string.IsNullOrEmpty(data)
                    ? Array.Empty<byte>()
                    : EcrTranslator.ConvertCp1251ToCyrillicByteArray(data);
                return _ecr.WriteCommand(command, dataBytes);
            }
        }

        /// <summary>
        /// Overload for payloads already assembled as bytes, such as the sale, settle and tender
        /// frames, which contain Tab and LF control bytes.
        /// </summary>
        private EcrResult SendCommand(byte command, byte[] data)
        {
            lock (_lock)
            {
                return _ecr.WriteCommand(command, data);
            }
        }

        /// <summary>
        /// Settlement for exactly the device's own computed total: a bare Tab, followed
        /// by the payment-type character unless it is cash (P).
        /// </summary>
        private byte[] BuildAutoSettleData(string paymentType)
        {
            // Example: P gives the single byte 0x09, while D gives 0x09 followed by 'D'. Only the
            // first character is sent, and every caller has already validated the code as one of
            // four single letters.
            return paymentType == "P"
                ? new byte[] { 0x09 }
                : new byte[] { 0x09, (byte)paymentType[0] };
        }

        /// <summary>
        /// Payment data for command 35h: Tab, then the payment type ("P" cash / "N" credit /
        /// "C" cheque / "D" debit card) immediately followed by the amount with two decimals.
        /// </summary>
        private byte[] BuildTenderData(string paymentType, decimal amount)
        {
            // Example: D with 15 gives a Tab, then "D15.00". The type and the amount are encoded
            // together, with no separator between them.
            var amountBytes = EcrTranslator.ConvertCp1251ToCyrillicByteArray(paymentType + F2(amount));
            var bytes = new List<byte>(1 + amountBytes.Length)
            {
                0x09 // Tab
            };
            bytes.AddRange(amountBytes);
            return bytes.ToArray();
        }

        private byte[] BuildSaleData(ReceiptItem item)
        {
            var nameBytes = EcrTranslator.ConvertCp1251ToCyrillicByteArray(item.Name);
            // The item description is printed on up to two lines of 25 bytes each;
            // anything past 50 bytes is dropped.
            var line1 = nameBytes.Take(25).ToArray();
            // The name is split on encoded bytes, not characters; a 30-byte name becomes 25 bytes,
            // an LF, and then the last 5 bytes.
            var line2 = nameBytes.Length > 25
                ? nameBytes.Skip(25).Take(25).ToArray()
                : Array.Empty<byte>();
            if (nameBytes.Length > 50)
            {
                Console.WriteLine($"⚠️  Item name '{item.Name}' exceeds 50 bytes - truncated for printing");
            }

            // Throws ArgumentException for an unknown code, which the caller's catch turns into a
            // PRINT_ERROR or STORNO_ERROR result.
            var taxByte = TaxCodeToByte(item.TaxCode);

            // Price gets two decimals and quantity three, joined by '*'; for example, price 2.5
            // and quantity 2 give "+2.50*2.000".
            var priceQty = EcrTranslator.ConvertCp1251ToCyrillicByteArray("+" + F2(item.Price) + "*" + F3(item.Quantity));

            var bytes = new List<byte>(line1.Length + 1 + line2.Length + 1 + 1 + priceQty.Length);
            bytes.AddRange(line1);
            if (line2.Length > 0)
            {
                bytes.Add(0x0A); // LF - separates the two description lines
                bytes.AddRange(line2);
            }
            bytes.Add(0x09); // Tab - description field terminator

            // Marker byte placed before the tax code for a Macedonian product.
            if (item.IsMacedonianProduct)
            {
                bytes.Add(0x40);
            }

            // Final layout: line1, then LF and line2 if present, Tab, the optional 0x40 marker,
            // the tax byte and price*quantity. Example: a 10-byte name with no marker yields 10
            // name bytes, 0x09, the tax byte, then the encoded "+2.50*2.000".
            bytes.Add(taxByte);
            bytes.AddRange(priceQty);

            return bytes.ToArray();
        }

        private static string ValidatePaymentType(string paymentType)
        {
            if (!ValidPaymentTypes.Contains(paymentType))
            {
                return $"Payment type '{paymentType}' is not valid - use P (cash), N (credit), C (cheque) or D (debit card)";
            }
            return null;
        }

        private static byte TaxCodeToByte(string taxCode)
        {
            if (string.IsNullOrEmpty(taxCode) || !ValidTaxCodes.Contains(taxCode))
            {
                throw new ArgumentException($"Unknown tax code '{taxCode}'");
            }
            // Only the first character of the code is converted; the set check above limits the
            // code to a single letter, so nothing is dropped.
            return EcrTranslator.ConvertCp1251CharToByte(taxCode[0]);
        }

        /// <summary>
        /// The invariant culture keeps the decimal separator a dot whatever the machine's locale,
        /// so 12.5 becomes "12.50" and not "12,50".
        /// </summary>
        private static string F2(decimal value) => value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Quantities get three decimals; for example, 1.5 gives "1.500".
        /// </summary>
        private static string F3(decimal value) => value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Checks the item name and that the tax code is allowed for this printer:
        /// Г for a non-VAT-registered device, А, Б or В for a VAT-registered one.
        /// </summary>
        private string ValidateItem(ReceiptItem item)
        {
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                return "Item name is required";
            }
            // The limit is measured on the encoded bytes, the same form BuildSaleData splits into
            // lines, so the check matches what the printer receives.
            if (EcrTranslator.ConvertCp1251ToCyrillicByteArray(item.Name).Length > 50)
            {
                return $"Item name '{item.Name}' exceeds 50 bytes (25 bytes x 2 description lines)";
            }
            if (!IsTaxCodeAllowed(item.TaxCode))
            {
                return _vatPayer
                    ? $"Tax code '{item.TaxCode}' is not allowed for a VAT-registered device (use А, Б or В)"
                    : $"Tax code '{item.TaxCode}' is not allowed for a non-VAT-registered device (use Г)";
            }
            return null;
        }

        /// <summary>
        /// A null or unlisted code gives false: HashSet&lt;string&gt;.Contains accepts null and
        /// simply finds no match.
        /// </summary>
        private bool IsTaxCodeAllowed(string taxCode) =>
            (_vatPayer ? VatPayerTaxCodes : NonVatPayerTaxCodes).Contains(taxCode);

        /// <summary>
        /// A command only counts as done when the result status is successful and the
        /// status bytes show no paper, cover, mechanism or mode error. When no status
        /// bytes come back, a warning is logged and the result is taken as successful.
        /// </summary>
        private bool IsSuccess(EcrResult result)
        {
            // The property pattern also rejects a null result, so callers can pass any reply
            // straight in.
            if (result is not { ResultStatus: EcrResultStatus.Success })
            {
                return false;
            }
            // Paper-low warnings are not among these flags, so a command sent while paper is low
            // still counts as done.
            if (result.Status != null && result.Status.Length >= 6)
            {
                var paperOut = (result.Status[2] & 0x01) != 0;
                var journalPaperEnd = (result.Status[2] & 0x04) != 0;
                var coverOpen = (result.Status[1] & 0x20) != 0;
                var mechanismFailure = (result.Status[0] & 0x10) != 0;
                // The clock flag is byte 0 bit 0x04, as GetDeviceStatus and HandleError read it.
                var clockNotSet = (result.Status[0] & 0x04) != 0;
                var commandNotAllowed = (result.Status[1] & 0x02) != 0;
                if (paperOut || journalPaperEnd || coverOpen || mechanismFailure || clockNotSet || commandNotAllowed)
                {
                    return false;
                }
            }
            else
            {
                Console.WriteLine($"⚠️  Command reported {result.ResultStatus} but returned no usable status bytes (Status={(result.Status == null ? "null" : $"{result.Status.Length} bytes")}) - hardware state (paper/cover) could not be verified");
            }
            return true;
        }

        /// <summary>
        /// True when the printer is waiting on a human to reload paper or close the
        /// cover - the states a retry can recover from. Everything else is reported
        /// immediately.
        /// </summary>
        private static bool IsRecoverableFailure(EcrResult result)
        {
            // Without six status bytes the cause cannot be read, so the failure is treated as
            // final and no retry happens.
            if (result?.Status is not { Length: >= 6 })
            {
                return false;
            }
            // These three bits match what WaitUntilPrintable waits on, so retrying after a command
            // and waiting before one agree on what an operator can fix.
            var paperOut = (result.Status[2] & 0x01) != 0;
            var journalPaperEnd = (result.Status[2] & 0x04) != 0;
            var coverOpen = (result.Status[1] & 0x20) != 0;
            return paperOut || journalPaperEnd || coverOpen;
        }

        /// <summary>
        /// Polls the device until it is connected and printable (paper OK, journal roll
        /// not empty, cover closed) or the retry window expires, with the same 5s/10min
        /// window SendCommandWithRetry uses. Returns the last status read either way -
        /// the caller re-checks it to decide what to report.
        /// </summary>
        private FiscalDeviceStatus WaitUntilPrintable(string what)
        {
            var status = GetDeviceStatus();
            var deadline = DateTime.UtcNow.AddSeconds(RetryWindowSeconds);
            // The loop exits at once on a disconnected status, so a missing device is reported
            // without the ten-minute wait; only a connected but blocked printer is polled.
            while (status.Connected && (!status.PaperOk || status.JournalPaperEnd || status.CoverOpen) &&
                   DateTime.UtcNow < deadline)
            {
                Console.WriteLine($"⚠️  {what}: paper out / cover open - waiting for the operator (giving up at {deadline.ToLocalTime():HH:mm:ss})...");
                Thread.Sleep(RetryIntervalSeconds * 1000);
                status = GetDeviceStatus();
            }
            return status;
        }

        /// <summary>
        /// Maps a "not printable right now" device status to the reason and code
        /// FiscalResult carries (connection before paper before journal roll before cover).
        /// Null for a printable device.
        /// </summary>
        private static FiscalResult NotPrintable(FiscalDeviceStatus status)
        {
            // Used by periodic reports and cash movements. PrintReceipt and PrintStorno repeat the
            // same checks inline and add the open-receipt test.
            if (!status.Connected)
            {
                return DeviceNotReady(status);
            }
            if (!status.PaperOk)
            {
                return new FiscalResult { Success = false, Message = "Cannot print: printer is out of paper", ErrorCode = "PAPER_OUT", Timestamp = DateTime.Now };
            }
            if (status.JournalPaperEnd)
            {
                return new FiscalResult { Success = false, Message = "Cannot print: journal (control tape) paper roll is empty", ErrorCode = "PAPER_OUT", Timestamp = DateTime.Now };
            }
            if (status.CoverOpen)
            {
                return new FiscalResult { Success = false, Message = "Cannot print: printer cover is open", ErrorCode = "COVER_OPEN", Timestamp = DateTime.Now };
            }
            return null;
        }

        /// <summary>
        /// Retries a printer command for up to 10 minutes, every 5s, while the printer
        /// reports a recoverable paper-out/cover-open failure. Any other failure type is
        /// returned immediately.
        /// </summary>
        private EcrResult SendCommandWithRetry(Func<EcrResult> sendAction, string stepDescription)
        {
            // The first attempt runs outside the loop, so a success or a non-recoverable failure
            // costs no waiting. sendAction is invoked afresh each time, so any frame it builds is
            // rebuilt for every attempt.
            var result = sendAction();
            if (IsSuccess(result) || !IsRecoverableFailure(result))
            {
                return result;
            }

            var deadline = DateTime.UtcNow.AddSeconds(RetryWindowSeconds);
            var attempt = 1;
            // The deadline is checked before each 5-second sleep, so the final attempt can start
            // up to 5 seconds after the deadline. About 120 retries fit in the 600-second window.
            while (DateTime.UtcNow < deadline)
            {
                attempt++;
                // The deadline is a UTC value, so it is converted for the local time printed here.
                Console.WriteLine($"⚠️  {stepDescription} failed (paper/cover) - retrying in {RetryIntervalSeconds}s (attempt {attempt}, giving up at {deadline.ToLocalTime():HH:mm:ss} local)...");
                Thread.Sleep(RetryIntervalSeconds * 1000);
                result = sendAction();
                if (IsSuccess(result) || !IsRecoverableFailure(result))
                {
                    if (IsSuccess(result))
                    {
                        Console.WriteLine($"✓ {stepDescription} succeeded after {attempt} attempt(s)");
                    }
                    return result;
                }
            }

            // The last failing result is returned, so the caller's HandleError can still describe
            // the paper or cover state.
            Console.WriteLine($"✗ {stepDescription} still failing after {RetryWindowSeconds}s of retries - giving up");
            return result;
        }

        /// <summary>
        /// The device's own office-cash totals, read with a bare 46h: fields 2 and 3 of
        /// the response are the cash-in and cash-out totals. Null when they can't be read.
        /// </summary>
        private (decimal ServIn, decimal ServOut)? QueryCashTotals()
        {
            try
            {
                // Only the result status is checked, not the status-byte flags that IsSuccess
                // applies, so totals can still be read while the printer reports a paper or cover
                // problem.
                var result = SendCommand(0x46, "");
                if (result is not { ResultStatus: EcrResultStatus.Success })
                {
                    return null;
                }
                var responseText = GetResponseText(result);
                Console.WriteLine($"→ 46H (totals) raw response: '{responseText}'");
                var parts = responseText.Split(',');
                if (parts.Length < 4)
                {
                    return null;
                }
                // Example: a reply of "P,150.00,200.00,50.00" gives ServIn 200.00 and ServOut
                // 50.00; field 1 is not used here. NumberStyles.Number allows a leading sign, so a
                // negative total parses too.
                if (decimal.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var servIn)
                    && decimal.TryParse(parts[3].Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var servOut))
                {
                    return (servIn, servOut);
                }
                return null;
            }
            catch
            {
                // Any exception counts as unreadable totals. RegisterCashMovement then skips its
                // recovery loop, or stops it without resending.
                return null;
            }
        }

        /// <summary>
        /// Plain result used when EnsureConnected fails. DeviceNotReady is used instead wherever a
        /// status reading with its own error text is available.
        /// </summary>
        private static FiscalResult NotConnected() => new FiscalResult
        {
            Success = false,
            ErrorCode = "NOT_CONNECTED",
            Message = "Fiscal device not connected",
            Timestamp = DateTime.Now
        };

        /// <summary>
        /// Reports the device status's own error code and message when it has them,
        /// falling back to the plain "not connected" result.
        /// </summary>
        private static FiscalResult DeviceNotReady(FiscalDeviceStatus status) => new FiscalResult
        {
            Success = false,
            ErrorCode = string.IsNullOrEmpty(status.ErrorCode) ? "NOT_CONNECTED" : status.ErrorCode,
            Message = string.IsNullOrEmpty(status.ErrorMessage) ? "Fiscal device not connected" : status.ErrorMessage,
            Timestamp = DateTime.Now
        };

        /// <summary>
        /// Input rejected before anything touched the device - not a device failure, so
        /// it gets its own code.
        /// </summary>
        private static FiscalResult ValidationError(string message)
        {
            return new FiscalResult
            {
                Success = false,
                ErrorCode = "VALIDATION_ERROR",
                Message = message,
                Timestamp = DateTime.Now
            };
        }

        private FiscalResult HandleError(EcrResult result, string context)
        {
            // ErrorCode is the library's result-status name. The message is replaced by the first
            // matching status flag in the order written below, so only one cause is reported even
            // when several bits are set. Example: a reply showing both cover open and paper out
            // reports only the cover.
            var errorText = result.ResultStatus.ToString();
            // When no known status bit is set, this context-plus-status text is what the caller
            // receives.
            var message = $"{context} - Status: {errorText}";

            // Map device Status bytes to friendly messages.
            if (result.Status != null && result.Status.Length >= 6)
            {
                var s = result.Status;
                if ((s[0] & 0b0000_0001) != 0) message = "Data syntax error";
                else if ((s[0] & 0b0000_0010) != 0) message = "Invalid command code";
                else if ((s[0] & 0b0000_0100) != 0) message = "Printer clock needs setting";
                else if ((s[0] & 0b0001_0000) != 0) message = "Failure in printing mechanism";
                else if ((s[1] & 0b0010_0000) != 0) message = "Printer cover is open";
                else if ((s[1] & 0b0000_0010) != 0) message = "Command not allowed in the current fiscal mode";
                else if ((s[1] & 0b0000_0001) != 0) message = "A sum field overflowed - command was not applied";
                else if ((s[2] & 0b0000_0001) != 0) message = "No paper in printer";
                else if ((s[2] & 0b0000_0010) != 0) message = "Paper running low (both rolls)";
                else if ((s[4] & 0b0000_0001) != 0) message = "Error writing to fiscal memory";
                else if ((s[4] & 0b0000_0100) != 0) message = "No fiscal memory installed";
            }

            Console.WriteLine("✗ Error: " + message);

            return new FiscalResult
            {
                Success = false,
                Message = message,
                ErrorCode = errorText,
                Timestamp = DateTime.Now
            };
        }

        private (string totalDocuments, string receiptNumber) ExtractReceiptCounts(EcrResult result)
        {
            // The close command returns the total documents of the day and the number
            // of the document issued.
            try
            {
                var responseText = GetResponseText(result);
                Console.WriteLine($"→ 38H/56H (close receipt) raw response: '{responseText}'");
                // Example: "0042,0017" and the fixed-width "00420017" both give ("0042", "0017").
                // A short reply such as "17" is taken as the receipt number alone.
                if (responseText.Contains(','))
                {
                    var parts = responseText.Split(',');
                    var totalDocuments = parts.Length >= 1 ? parts[0].Trim() : "";
                    var receiptNumber = parts.Length >= 2 ? parts[1].Trim() : "";
                    return (totalDocuments, receiptNumber);
                }
                else if (responseText.Length >= 8)
                {
                    return (responseText.Substring(0, 4).Trim(), responseText.Substring(4, 4).Trim());
                }
                else
                {
                    return ("", responseText.Trim());
                }
            }
            catch
            {
                // Parsing problems give empty strings rather than an error, so a receipt that did
                // close is still reported as printed even when its number is unknown.
                return ("", "");
            }
        }

        /// <summary>
        /// Parses the report response: closure number first, then the day's sales total,
        /// either comma-separated or as fixed-width fields (4 and 12 characters).
        /// </summary>
        private (string closureNumber, string dailySalesTotal) ParseReportResponse(EcrResult result)
        {
            try
            {
                var responseText = GetResponseText(result);
                Console.WriteLine($"→ 45H (report) raw response: '{responseText}'");
                // Example: "0123,1500.00" gives closure "0123" and total "1500.00". A fixed-width
                // reply uses characters 0-3 and 4-15, and anything shorter than 16 characters is
                // taken as the closure number alone.
                if (responseText.Contains(','))
                {
                    var parts = responseText.Split(',');
                    var closureNumber = parts.Length >= 1 ? parts[0].Trim() : "";
                    var dailySalesTotal = parts.Length >= 2 ? parts[1].Trim() : "";
                    return (closureNumber, dailySalesTotal);
                }
                else if (responseText.Length >= 16)
                {
                    return (responseText.Substring(0, 4).Trim(), responseText.Substring(4, 12).Trim());
                }
                else
                {
                    return (responseText.Trim(), "");
                }
            }
            catch
            {
                return ("", "");
            }
        }

        private static string GetResponseText(EcrResult result)
        {
            // Data is used whenever it has bytes. When neither source has content the result is
            // "", which each parser here handles by falling into its shortest branch.
            if (result?.Data is { Length: > 0 })
            {
                return EcrTranslator.ConvertByteArrayToCp1251String(result.Data);
            }
            // Some response packets surface their payload through Response, not Data.
            if (result?.Response is { Count: > 0 })
            {
                var bytes = result.Response.Select(x => (byte)x).ToArray();
                return EcrTranslator.ConvertByteArrayToCp1251String(bytes);
            }
            return "";
        }

        /// <summary>
        /// Internal result of a recovery close. On success it carries the device's receipt counts
        /// and the locally summed amount; on failure only FailureReason is set, and
        /// BuildPartialResult appends it to the error message.
        /// </summary>
        private class ClosePartialReceiptOutcome
        {
            public bool Success;
            public string ReceiptNumber;
            public string TotalDocuments;
            public decimal Amount;
            public string FailureReason;
        }
    }
}
