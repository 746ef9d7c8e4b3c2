/*
 * Delivers raw ESC/POS bytes through the Windows spooler using winspool calls, and reports a
 * printer's state from its PRINTER_INFO_2 flags without printing. A send opens the printer and
 * runs DeleteStaleTickets, then refuses to print if the state is not ready. Otherwise it writes
 * one RAW job and polls that job every 200 ms until it leaves the queue, faults, or 15 seconds
 * pass. Any failure deletes the job and surfaces as a PrinterUnavailableException carrying a code
 * such as PAPER_OUT or PRINTER_OFFLINE. Sends from all instances are serialized by one static
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PosPrinterService.Services;

public partial class WindowsRawSender : IRawSender
{
    /// <summary>
    /// Document name the spooler shows for every job this class places.
    /// </summary>
    private const string DocName = "POS Ticket";

    // PRINTER_INFO.Attributes flag for a printer that's been pulled offline by Windows
    private const uint PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x00000400;

    // PRINTER_INFO.Status bits (winspool.h)
    private const uint PRINTER_STATUS_PAUSED = 0x00000001;
    /// <summary>
    /// Status bits below are mapped to codes by ReadPrinterState, which tests them in a fixed order
    /// so only the first matching group is reported.
    /// </summary>
    private const uint PRINTER_STATUS_ERROR = 0x00000002;
    private const uint PRINTER_STATUS_PAPER_JAM = 0x00000008;
    private const uint PRINTER_STATUS_PAPER_OUT = 0x00000010;
    private const uint PRINTER_STATUS_PAPER_PROBLEM = 0x00000040;
    private const uint PRINTER_STATUS_OFFLINE = 0x00000080;
    private const uint PRINTER_STATUS_OUTPUT_BIN_FULL = 0x00000800;
    private const uint PRINTER_STATUS_NOT_AVAILABLE = 0x00001000;
    private const uint PRINTER_STATUS_USER_INTERVENTION = 0x00100000;
    private const uint PRINTER_STATUS_DOOR_OPEN = 0x00400000;
    private const uint PRINTER_STATUS_SERVER_UNKNOWN = 0x00800000;

    // JOB_INFO_1.Status bits (winspool.h)
    private const uint JOB_STATUS_ERROR = 0x00000002;
    private const uint JOB_STATUS_OFFLINE = 0x00000020;
    private const uint JOB_STATUS_PAPEROUT = 0x00000040;
    private const uint JOB_STATUS_PRINTED = 0x00000080;
    private const uint JOB_STATUS_DELETED = 0x00000100;
    private const uint JOB_STATUS_BLOCKED_DEVQ = 0x00000200;
    private const uint JOB_STATUS_USER_INTERVENTION = 0x00000400;
    private const uint JOB_STATUS_COMPLETE = 0x00001000;
    /// <summary>
    /// Any of these bits makes WaitForJob abandon and delete the job; PRINTED, DELETED and COMPLETE
    /// are treated as success instead.
    /// </summary>
    private const uint JOB_STATUS_FAILED_MASK = JOB_STATUS_ERROR | JOB_STATUS_OFFLINE |
                                                JOB_STATUS_PAPEROUT | JOB_STATUS_BLOCKED_DEVQ |
                                                JOB_STATUS_USER_INTERVENTION;
    /// <summary>
    /// Passed to SetJob with level 0 and a null buffer, so only the delete command is applied and
    /// no job info is changed.
    /// </summary>
    private const uint JOB_CONTROL_DELETE = 5;

    /// <summary>
    /// Every handle from OpenPrinter is released with ClosePrinter in a finally block by its
    /// caller, SendBytesToPrinter or GetState.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// GetPrinter and GetJob are each called twice: once with a null buffer and size 0 to learn the
    /// needed size, then with a buffer of that size.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true)]
    private static extern bool GetPrinter(IntPtr hPrinter, uint level, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);

    [DllImport("winspool.drv", EntryPoint = "GetJobW", SetLastError = true)]
    private static extern bool GetJob(IntPtr hPrinter, uint jobId, uint level, IntPtr pJob, uint cbBuf, out uint pcbNeeded);

    [DllImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true)]
    private static extern bool EnumJobs(IntPtr hPrinter, uint firstJob, uint noJobs, uint level, IntPtr pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

    [DllImport("winspool.drv", EntryPoint = "SetJobW", SetLastError = true)]
    private static extern bool SetJob(IntPtr hPrinter, uint jobId, uint level, IntPtr pJob, uint command);

    /// <summary>
    /// Passed as LPStruct, so the marshaller hands the native call a pointer to these three ANSI
    /// string fields in this order; pOutputFile stays null, so output is not redirected to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private class DOCINFOA
    {
        [MarshalAs(UnmanagedType.LPStr)] public string pDocName = "";
        [MarshalAs(UnmanagedType.LPStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPStr)] public string pDataType = "";
    }

    // The SYSTEMTIME fields sit inline in C, not behind a pointer — flattened here
    private struct JOB_INFO_1
    {
        /// <summary>
        /// Order and width of these fields must match the native layout so PtrToStructure puts
        /// Status at the right offset; only Status is read, by GetJobStatus.
        /// </summary>
        public uint JobId;
        public IntPtr pPrinterName;
        public IntPtr pMachineName;
        public IntPtr pUserName;
        public IntPtr pDocument;
        public IntPtr pDatatype;
        public IntPtr pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;
    }

    private struct PRINTER_INFO_2
    {
        /// <summary>
        /// Native layout of the level-2 printer info; ReadPrinterState reads only Attributes and
        /// Status, but every field before them must stay in place for those offsets to be right.
        /// </summary>
        public IntPtr pServerName;
        public IntPtr pPrinterName;
        public IntPtr pShareName;
        public IntPtr pPortName;
        public IntPtr pDriverName;
        public IntPtr pComment;
        public IntPtr pLocation;
        public IntPtr pDevMode;
        public IntPtr pSepFile;
        public IntPtr pPrintProcessor;
        public IntPtr pDatatype;
        public IntPtr pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    /// <summary>Installed printer names, for GET /printers to check <c>WindowsPrinterName</c> against.</summary>
    public static string[] ListInstalledPrinters()
    {
        // Copies the installed-printer collection into an array; with no printers installed the
        // array is empty.
        var names = new List<string>();
        foreach (string name in PrinterSettings.InstalledPrinters)
            names.Add(name);
        return names.ToArray();
    }

    /// <summary>How long to wait on a placed job before declaring the printer dead.</summary>
    private static readonly TimeSpan JobTimeout = TimeSpan.FromSeconds(15);

    // Many requests can arrive at once. One ticket on paper at a time keeps receipts from interleaving.
    private static readonly object PrintLock = new();

    /// <summary>
    /// All the work, including up to 15 seconds of job polling, runs synchronously on the calling
    /// thread before a completed task is returned, so errors are thrown from the call itself.
    /// </summary>
    public Task SendAsync(byte[] data, PrinterConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.WindowsPrinterName))
            throw new PrinterUnavailableException("NOT_CONFIGURED", "WindowsPrinterName is not set in the printer config.");

        // The lock is static, so it serializes sends across all instances and all Windows
        // printers, not per printer.
        lock (PrintLock)
            SendBytesToPrinter(config.WindowsPrinterName, data);

        return Task.CompletedTask;
    }

    public PrinterState GetState(PrinterConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.WindowsPrinterName))
            return new PrinterState(false, "NOT_CONFIGURED", "WindowsPrinterName is not set in the printer config.");

        // Any OpenPrinter failure is reported as PRINTER_NOT_FOUND, whatever the underlying Win32
        // error; GetState takes no lock, so it can run while a ticket is printing.
        if (!OpenPrinter(config.WindowsPrinterName, out IntPtr hPrinter, IntPtr.Zero))
            return NotFound(config.WindowsPrinterName);

        try { return ReadPrinterState(hPrinter, config.WindowsPrinterName); }
        finally { ClosePrinter(hPrinter); }
    }

    private static PrinterState NotFound(string printerName) =>
        new(false, "PRINTER_NOT_FOUND", $"Windows printer \"{printerName}\" is not installed. Check the name matches exactly what's in Devices and Printers.");

    private static void SendBytesToPrinter(string printerName, byte[] bytes)
    {
        // Wraps the same not-found state GetState returns, so a send and a status query report the
        // same code for a missing printer.
        if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
            throw new PrinterUnavailableException(NotFound(printerName));

        try
        {
            // Before the state check: a job left over from an earlier fault would otherwise
            // fail every new receipt.
            DeleteStaleTickets(hPrinter);

            // Checked after clearing old jobs and before writing, so a known fault is reported
            // without placing a job in the queue.
            var state = ReadPrinterState(hPrinter, printerName);
            if (!state.Ok) throw new PrinterUnavailableException(state);

            // The job id from WriteJob is what WaitForJob polls and, on failure, deletes.
            uint jobId = WriteJob(hPrinter, bytes);
            WaitForJob(hPrinter, printerName, jobId);
        }
        finally { ClosePrinter(hPrinter); }
    }

    private static uint WriteJob(IntPtr hPrinter, byte[] bytes)
    {
        var docInfo = new DOCINFOA { pDocName = DocName, pDataType = "RAW" };

        // StartDocPrinter returns the new job's id, or 0 when it fails.
        int jobId = StartDocPrinter(hPrinter, 1, docInfo);
        if (jobId == 0) throw new InvalidOperationException("StartDocPrinter failed.");

        try
        {
            if (!StartPagePrinter(hPrinter)) throw new InvalidOperationException("StartPagePrinter failed.");

            // WritePrinter takes an unmanaged pointer, so the bytes are copied into a block that
            // the finally below frees whether or not the write succeeds.
            IntPtr unmanagedBytes = Marshal.AllocCoTaskMem(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, unmanagedBytes, bytes.Length);
                // The written-count output is discarded; only the boolean result decides success.
                if (!WritePrinter(hPrinter, unmanagedBytes, bytes.Length, out _))
                    throw new InvalidOperationException("WritePrinter failed.");
            }
            finally { Marshal.FreeCoTaskMem(unmanagedBytes); }

            // EndPagePrinter's result is not checked.
            EndPagePrinter(hPrinter);
        }
        catch
        {
            // A failed write would otherwise leave a half-sent job parked in the spooler
            SetJob(hPrinter, (uint)jobId, 0, IntPtr.Zero, JOB_CONTROL_DELETE);
            // Rethrows the original exception; the finally block still runs EndDocPrinter after
            // the delete request.
            throw;
        }
        finally
        {
            // Marks the job ready to print; the return only means the spooler took it.
            EndDocPrinter(hPrinter);
        }

        return (uint)jobId;
    }

    /// <summary>
    /// Watches a placed job until it leaves the queue, fails, or the timeout passes.
    /// Returning means the job left the queue without a fault. Throwing means it isn't on paper.
    /// </summary>
    private static void WaitForJob(IntPtr hPrinter, string printerName, uint jobId)
    {
        // Deadline is in UTC so local clock changes do not shift it; at 200 ms per poll, 15
        // seconds allows roughly 75 checks, fewer if each status read takes time.
        DateTime deadline = DateTime.UtcNow + JobTimeout;

        while (true)
        {
            // Null means the job is no longer found, which the next check treats as success.
            uint? flags = GetJobStatus(hPrinter, jobId);

            // The job left the queue without complaining: printed, completed or deleted
            if (flags is null || (flags.Value & (JOB_STATUS_PRINTED | JOB_STATUS_DELETED | JOB_STATUS_COMPLETE)) != 0) return;

            var printerState = ReadPrinterState(hPrinter, printerName);
            // A fault bit on the job counts even when the printer itself reports ready.
            bool jobFlagged = (flags.Value & JOB_STATUS_FAILED_MASK) != 0;

            // The printer can say "fine" while the job is still queued, so give up only when
            // it actually reports a fault or the timeout passes.
            if (!printerState.Ok || jobFlagged || DateTime.UtcNow > deadline)
            {
                // Deleted before throwing so a job the caller was told failed cannot come out on
                // paper later.
                SetJob(hPrinter, jobId, 0, IntPtr.Zero, JOB_CONTROL_DELETE);
                // The printer's own fault takes precedence, then a paper-out job bit, then a
                // generic not-responding code; flags is non-null here because null already
                // returned above. E.g. printer ready, job bit PAPEROUT gives PAPER_OUT; printer
                // ready, no bits, deadline passed gives PRINTER_NOT_RESPONDING with the
                // switched-off message.
                throw (!printerState.Ok, flags!.Value) switch
                {
                    (true, _) => new PrinterUnavailableException(printerState),
                    (_, var f) when (f & JOB_STATUS_PAPEROUT) != 0 =>
                        new PrinterUnavailableException("PAPER_OUT", "Printer is out of paper"),
                    _ => new PrinterUnavailableException("PRINTER_NOT_RESPONDING",
                        jobFlagged ? "Printer reported an error while printing"
                                   : "Printer did not take the ticket (switched off or disconnected?)"),
                };
            }

            // Sleeping blocks this thread while PrintLock is held, so other tickets wait until
            // this one finishes or fails.
            Thread.Sleep(200);
        }
    }

    private static PrinterState ReadPrinterState(IntPtr hPrinter, string printerName)
    {
        // This size query's boolean result is ignored; only the reported size matters, and 0 means
        // the state could not be read.
        GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out uint bufferSize);
        if (bufferSize == 0)
            return new PrinterState(false, "PRINTER_ERROR", $"Could not read the state of \"{printerName}\"");

        IntPtr buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            if (!GetPrinter(hPrinter, 2, buffer, bufferSize, out _))
                return new PrinterState(false, "PRINTER_ERROR", $"Could not read the state of \"{printerName}\"");

            var info = Marshal.PtrToStructure<PRINTER_INFO_2>(buffer);
            uint status = info.Status;

            // Offline is tested first and the first match returns, so a status of 0x90 (OFFLINE
            // plus PAPER_OUT) is reported as PRINTER_OFFLINE, not PAPER_OUT.
            if ((info.Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0 ||
                (status & (PRINTER_STATUS_OFFLINE | PRINTER_STATUS_NOT_AVAILABLE | PRINTER_STATUS_SERVER_UNKNOWN)) != 0)
                return new PrinterState(false, "PRINTER_OFFLINE", $"Printer \"{printerName}\" is offline (switched off or USB cable disconnected)");

            if ((status & (PRINTER_STATUS_PAPER_OUT | PRINTER_STATUS_PAPER_PROBLEM)) != 0)
                return new PrinterState(false, "PAPER_OUT", $"Printer \"{printerName}\" is out of paper");

            if ((status & PRINTER_STATUS_DOOR_OPEN) != 0)
                return new PrinterState(false, "COVER_OPEN", $"Printer \"{printerName}\" cover is open");

            if ((status & PRINTER_STATUS_PAUSED) != 0)
                return new PrinterState(false, "PRINTER_PAUSED", $"Printer \"{printerName}\" is paused in Windows");

            // Errors with no dedicated code fall through to PRINTER_ERROR with the raw status
            // shown in hex.
            if ((status & (PRINTER_STATUS_ERROR | PRINTER_STATUS_PAPER_JAM |
                           PRINTER_STATUS_USER_INTERVENTION | PRINTER_STATUS_OUTPUT_BIN_FULL)) != 0)
                return new PrinterState(false, "PRINTER_ERROR", $"Printer \"{printerName}\" reports an error (status 0x{status:X})");

            // Ready only when no attribute or status bit tested above is set.
            return PrinterState.Ready;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static uint? GetJobStatus(IntPtr hPrinter, uint jobId)
    {
        GetJob(hPrinter, jobId, 1, IntPtr.Zero, 0, out uint bufferSize);
        // A zero size is taken to mean the job is gone, as is a failed second call below;
        // WaitForJob treats both as success.
        if (bufferSize == 0) return null; // job has left the queue entirely

        IntPtr buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            if (!GetJob(hPrinter, jobId, 1, buffer, bufferSize, out _)) return null;
            return Marshal.PtrToStructure<JOB_INFO_1>(buffer).Status;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
