using System;
using System.Runtime.InteropServices;

namespace PosPrinterService.Services;

public partial class WindowsRawSender
{
    /// <summary>
    /// Deletes every job of ours still in the printer's queue. Tickets go out one at a time under
    /// PrintLock, so a ticket still queued when a new one starts is left over from an earlier fault.
    /// Other programs' jobs are left alone.
    /// </summary>
    private static void DeleteStaleTickets(IntPtr hPrinter)
    {
        // Called with no buffer only to learn the size needed; a zero size means an empty queue.
        EnumJobs(hPrinter, 0, uint.MaxValue, 1, IntPtr.Zero, 0, out uint bufferSize, out _);
        if (bufferSize == 0) return;

        IntPtr buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            // The queue can change between the two calls; a failed read leaves it as it is.
            if (!EnumJobs(hPrinter, 0, uint.MaxValue, 1, buffer, bufferSize, out _, out uint count)) return;

            int size = Marshal.SizeOf<JOB_INFO_1>();
            for (int i = 0; i < count; i++)
            {
                var job = Marshal.PtrToStructure<JOB_INFO_1>(buffer + i * size);
                // pDocument points into this buffer, as the W function's UTF-16 string.
                if (Marshal.PtrToStringUni(job.pDocument) == DocName)
                    SetJob(hPrinter, job.JobId, 0, IntPtr.Zero, JOB_CONTROL_DELETE);
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
