/*
 * Exposes the fiscal printer as an HTTP API. Each action logs the request, checks its input, calls
 * FiscalService and turns the result into a response: a FiscalResult with Success true becomes 200
 * and false becomes 400. Actions wrapped in try/catch turn an unexpected exception into a 500
 * whose FiscalResult carries INTERNAL_ERROR. Every action that prints a document or moves till
 * cash makes its service call inside lock on _fiscalService.DocumentLock, so those calls exclude
 * each other and any other code locking the same object. Input validation rejects bad requests
 * with VALIDATION_ERROR before the lock is taken.
 */
using Microsoft.AspNetCore.Mvc;

namespace FiscalPrinterService.Controllers
{
    /// <summary>
    /// [ApiController] makes model-binding failures, such as an unreadable JSON body, return 400
    /// automatically before the action runs; the route resolves to api/Fiscal because [controller]
    /// drops the Controller suffix.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class FiscalController : ControllerBase
    {
        /// <summary>
        /// Holds the DocumentLock object that the document-producing actions lock on, so
        /// serialization covers only callers that lock that same object.
        /// </summary>
        private readonly FiscalService _fiscalService;
        private readonly ILogger<FiscalController> _logger;

        public FiscalController(FiscalService fiscalService, ILogger<FiscalController> logger)
        {
            _fiscalService = fiscalService;
            _logger = logger;
        }

        /// <summary>
        /// Check service health
        /// </summary>
        [HttpGet("health")]
        public IActionResult Health()
        {
            // Answers 200 without touching _fiscalService, so it reports only that the web host is
            // up, not that a printer is connected or ready.
            _logger.LogDebug("Health check requested");
            return Ok(new { Status = "OK", Message = "Fiscal Printer Service is running" });
        }

        /// <summary>
        /// Connect to fiscal printer
        /// </summary>
        [HttpGet("connect")]
        public IActionResult Connect()
        {
            _logger.LogInformation("Connect requested");
            // Connect, Disconnect, GetStatus and GetCurrentReceipt call the service without taking
            // DocumentLock in this controller.
            var result = _fiscalService.Connect();
            return result.Success ? Ok(result) : BadRequest(result);
        }

        /// <summary>
        /// Disconnect from fiscal printer
        /// </summary>
        [HttpGet("disconnect")]
        public IActionResult Disconnect()
        {
            _logger.LogInformation("Disconnect requested");
            var result = _fiscalService.Disconnect();
            // Returns 200 whatever result.Success says, so a failed disconnect shows up only in
            // the body.
            return Ok(result);
        }

        /// <summary>
        /// Get device status and readiness
        /// </summary>
        [HttpGet("status")]
        public IActionResult GetStatus()
        {
            _logger.LogDebug("Status requested");
            var status = _fiscalService.GetDeviceStatus();
            return Ok(status);
        }

        /// <summary>
        /// Get the current (not yet closed) fiscal receipt's items, amount and tender.
        /// </summary>
        [HttpGet("current-receipt")]
        public IActionResult GetCurrentReceipt()
        {
            _logger.LogInformation("Current receipt info requested");
            var info = _fiscalService.GetCurrentReceiptInfo();
            return Ok(info);
        }

        /// <summary>
        /// Recovery for a receipt left stuck mid-print on the device. Pass the
        /// payment type of the stuck receipt and, optionally, the amount the
        /// caller already knows.
        /// </summary>
        [HttpPost("resolve-stuck-receipt")]
        public IActionResult ResolveStuckReceipt(
            [FromQuery] string? paymentType = null,
            [FromQuery] decimal? knownAmount = null)
        {
            // A null paymentType is replaced only in the log text; the null itself is passed to
            // the service unchanged.
            _logger.LogInformation(
                "Resolve stuck receipt requested (paymentType={0}, knownAmount={1})",
                paymentType ?? "(use tracked/default)", knownAmount);

            // Serialized with other fiscal documents on the same device.
            FiscalResult result;
            // This action has no try/catch, so a service exception goes to the ASP.NET Core
            // pipeline instead of becoming an INTERNAL_ERROR body; leaving the block by exception
            // still releases DocumentLock because lock expands to try/finally.
            lock (_fiscalService.DocumentLock)
            {
                result = _fiscalService.ResolveStuckReceipt(paymentType, knownAmount);
            }
            return result.Success ? Ok(result) : BadRequest(result);
        }

        /// <summary>
        /// Print a fiscal receipt
        /// </summary>
        [HttpPost("print")]
        public IActionResult PrintReceipt([FromBody] PrintReceiptRequest request)
        {
            try
            {
                // The null-conditional guards the log call because JSON can set Items to null even
                // though the model defaults it to an empty list.
                _logger.LogInformation("Print receipt requested with {0} items", request.Items?.Count ?? 0);

                // An empty item list is checked first, so a body with no items and Amount 0 gets
                // the item message, not the amount one.
                if (request.Items == null || request.Items.Count == 0)
                {
                    return BadRequest(new FiscalResult
                    {
                        Success = false,
                        Message = "Receipt must have at least one item",
                        ErrorCode = "VALIDATION_ERROR"
                    });
                }

                // Only the declared total is checked: 0.01 passes, 0 and negatives are rejected,
                // and item prices and quantities are not summed against Amount here.
                if (request.Amount <= 0)
                {
                    return BadRequest(new FiscalResult
                    {
                        Success = false,
                        Message = "Receipt amount must be greater than zero",
                        ErrorCode = "VALIDATION_ERROR"
                    });
                }

                // One fiscal document per request, so concurrent callers
                // must not interleave an open..close on the same device.
                FiscalResult result;
                // Validation runs before the lock, so a rejected request never waits behind a
                // print in progress; only the service call is held under DocumentLock.
                lock (_fiscalService.DocumentLock)
                {
                    result = _fiscalService.PrintReceipt(request);
                }
                // On failure the service's FiscalResult is returned as is, including its
                // PrintedItems and NotPrintedItems lists.
                if (result.Success)
                {
                    _logger.LogInformation("Receipt printed successfully: {0}", result.ReceiptNumber);
                    return Ok(result);
                }

                _logger.LogWarning("Failed to print receipt: {0}", result.Message);
                return BadRequest(result);
            }
            catch (Exception ex)
            {
                // Catches exceptions from validation, logging or the service call; the message is
                // copied into the response while the full exception goes only to the log.
                _logger.LogError(ex, "Unexpected error during print receipt");
                return StatusCode(500, new FiscalResult
                {
                    Success = false,
                    Message = $"Unexpected error: {ex.Message}",
                    ErrorCode = "INTERNAL_ERROR"
                });
            }
        }

        /// <summary>
        /// Print a storno (reverse) fiscal receipt
        /// </summary>
        [HttpPost("storno")]
        public IActionResult PrintStorno([FromBody] StornoRequest request)
        {
            try
            {
                _logger.LogInformation("Storno requested for receipt: {0}", request.ReceiptNumber);

                // IsNullOrWhiteSpace also rejects a receipt number made only of spaces.
                if (string.IsNullOrWhiteSpace(request.ReceiptNumber))
                {
                    return BadRequest(new FiscalResult
                    {
                        Success = false,
                        Message = "Receipt number is required",
                        ErrorCode = "VALIDATION_ERROR"
                    });
                }

                // Items are required because, as the returned message states, the device reverses
                // a sale by re-registering its goods rather than by receipt number.
                if (request.Items == null || request.Items.Count == 0)
                {
                    return BadRequest(new FiscalResult
                    {
                        Success = false,
                        Message = "Storno requires the original receipt's items (the device reverses a sale by re-registering it in a void receipt, not by receipt number)",
                        ErrorCode = "VALIDATION_ERROR"
                    });
                }

                // One fiscal document per request, so concurrent callers
                // must not interleave an open..close on the same device.
                FiscalResult result;
                lock (_fiscalService.DocumentLock)
                {
                    result = _fiscalService.PrintStorno(request);
                }
                if (result.Success)
                {
                    // The success log uses the receipt number from the request, not a value from
                    // the result.
                    _logger.LogInformation("Storno printed successfully for receipt: {0}", request.ReceiptNumber);
                    return Ok(result);
                }

                _logger.LogWarning("Failed to print storno: {0}", result.Message);
                return BadRequest(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error during storno");
                return StatusCode(500, new FiscalResult
                {
                    Success = false,
                    Message = $"Unexpected error: {ex.Message}",
                    ErrorCode = "INTERNAL_ERROR"
                });
            }
        }

        /// <summary>
        /// Print daily report (Z-report)
        /// </summary>
        [HttpPost("daily-report")]
        public IActionResult PrintDailyReport()
        {
            try
            {
                // There is no request body, so the action is just the locked service call plus
                // mapping of the result; the control report below follows the same shape.
                _logger.LogInformation("Daily report (Z-report) requested");

                // Serialized with other fiscal documents on the same device.
                FiscalResult result;
                lock (_fiscalService.DocumentLock)
                {
                    result = _fiscalService.PrintDailyReport();
                }
                if (result.Success)
                {
                    _logger.LogInformation("Daily report printed successfully");
                    return Ok(result);
                }

                _logger.LogWarning("Failed to print daily report: {0}", result.Message);
                return BadRequest(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error during daily report");
                return StatusCode(500, new FiscalResult
                {
                    Success = false,
                    Message = $"Unexpected error: {ex.Message}",
                    ErrorCode = "INTERNAL_ERROR"
                });
            }
        }

        /// <summary>
        /// Print control report (X-report)
        /// </summary>
        [HttpPost("control-report")]
        public IActionResult PrintControlReport()
        {
            try
            {
                _logger.LogInformation("Control report (X-report) requested");

                // Serialized with other fiscal documents on the same device.
                FiscalResult result;
                lock (_fiscalService.DocumentLock)
                {
                    result = _fiscalService.PrintControlReport();
                }
                if (result.Success)
                {
                    _logger.LogInformation("Control report printed successfully");
                    return Ok(result);
                }

                _logger.LogWarning("Failed to print control report: {0}", result.Message);
                return BadRequest(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error during control report");
                return StatusCode(500, new FiscalResult
                {
                    Success = false,
                    Message = $"Unexpected error: {ex.Message}",
                    ErrorCode = "INTERNAL_ERROR"
                });
            }
        }

        /// <summary>
        /// Print a periodic report for a date range (e.g. one week).
        /// </summary>
        [HttpPost("periodic-report")]
        public IActionResult PrintPeriodicReport([FromBody] PeriodicReportRequest request)
        {
            try
            {
                // The dates are logged before validation, so a missing or reversed period still
                // appears in the log.
                _logger.LogInformation(
                    "Periodic report requested ({0}, {1:yyyy-MM-dd} - {2:yyyy-MM-dd})",
                    request.Detailed ? "detailed" : "short", request.From, request.To);

                // An omitted From or To deserializes to default(DateTime), DateTime.MinValue, and
                // is rejected. Only the Date parts are compared, so From 18:00 and To 09:00 on the
                // same day passes, and From equal to To gives a one-day period.
                if (request.From == default || request.To == default || request.From.Date > request.To.Date)
                {
                    return BadRequest(new FiscalResult
                    {
                        Success = false,
                        Message = "Invalid period - start date must be on or before end date",
                        ErrorCode = "VALIDATION_ERROR"
                    });
                }

                // Serialized with other fiscal documents on the same device.
                FiscalResult result;
                lock (_fiscalService.DocumentLock)
                {
                    // .Date strips the time of day, so the service receives midnight values
                    // whatever times the caller sent.
                    result = _fiscalService.PrintPeriodicReport(request.From.Date, request.To.Date, request.Detailed);
                }
                if (result.Success)
                {
                    _logger.LogInformation("Periodic report printed successfully");
                    return Ok(result);
                }

                _logger.LogWarning("Failed to print periodic report: {0}", result.Message);
                return BadRequest(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error during periodic report");
                return StatusCode(500, new FiscalResult
                {
                    Success = false,
                    Message = $"Unexpected error: {ex.Message}",
                    ErrorCode = "INTERNAL_ERROR"
                });
            }
        }

        /// <summary>
        /// Register a cash movement (cash in / cash out of the till) without
        /// a sale. Serialized with other fiscal documents on the same device.
        /// </summary>
        [HttpPost("cash-movement")]
        public IActionResult RegisterCashMovement([FromBody] CashMovementRequest request)
        {
            try
            {
                _logger.LogInformation(
                    "Cash movement requested ({0} {1})",
                    request.CashOut ? "out" : "in", request.Amount);

                // Direction comes only from CashOut, so Amount must be positive for both cash in
                // and cash out; 0 and negatives are rejected.
                if (request.Amount <= 0)
                {
                    return BadRequest(new FiscalResult
                    {
                        Success = false,
                        Message = "Amount must be greater than zero",
                        ErrorCode = "VALIDATION_ERROR"
                    });
                }

                // A CashMovementResult, so a response can carry CashSum, ServIn and ServOut
                // besides the FiscalResult fields.
                CashMovementResult result;
                lock (_fiscalService.DocumentLock)
                {
                    result = _fiscalService.RegisterCashMovement(request.Amount, request.CashOut);
                }
                if (result.Success)
                {
                    _logger.LogInformation("Cash movement registered");
                    return Ok(result);
                }

                _logger.LogWarning("Failed to register cash movement: {0}", result.Message);
                return BadRequest(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error during cash movement");
                // The 500 body here is a plain FiscalResult, without the CashSum, ServIn and
                // ServOut fields of a normal cash-movement response.
                return StatusCode(500, new FiscalResult
                {
                    Success = false,
                    Message = $"Unexpected error: {ex.Message}",
                    ErrorCode = "INTERNAL_ERROR"
                });
            }
        }
    }
}
