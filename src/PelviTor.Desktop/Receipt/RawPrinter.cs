using System.ComponentModel;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace PelviTor.Desktop.Receipt;

/// <summary>Windows' printer queues: the list, and a RAW job that reaches the printer byte for byte.</summary>
public static class RawPrinter
{
    public static List<string> Installed() => PrinterSettings.InstalledPrinters.Cast<string>().ToList();

    /// <summary>Sends the bytes unchanged as one RAW job; throws when the queue does not take it.</summary>
    public static void Send(string printer, byte[] data, string documentName)
    {
        // OpenPrinter is called before the outer try, so a failed open throws without calling
        // ClosePrinter on a handle that was never opened.
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // The RAW data type has the spooler pass the bytes to the printer without driver
            // rendering. OutputFile stays null, so the job goes to the printer's own port.
            var doc = new DocInfo { Name = documentName, DataType = "RAW" };
            if (StartDocPrinter(handle, 1, doc) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // A write that reports fewer bytes than given counts as a failure too. The finally
                // below still ends the document, so a failed write never leaves an open job on the
                // queue.
                if (!StartPagePrinter(handle) || !WritePrinter(handle, data, data.Length, out var written) || written != data.Length)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                EndPagePrinter(handle);
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }

    /// <summary>
    /// The field order and Unicode layout follow DOC_INFO_1 (document name, output file, data
    /// type), which StartDocPrinterW reads at level 1. Reordering the fields breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string? Name;
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocPrinterW")]
    private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo doc);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);
}
