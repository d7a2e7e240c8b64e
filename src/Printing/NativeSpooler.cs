/*
 * Declares the winspool.drv calls for sending raw bytes to a printer. A job opens the printer,
 * starts a document and a page, writes, then ends the page and the document and closes the
 * printer, in that order.
 */
using System.Runtime.InteropServices;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>The Windows spooler calls a RAW job needs, from winspool.drv.</summary>
internal static class NativeSpooler
{
    /// <summary>DOC_INFO_1: the job's title, no output file, and the data type.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DocInfo1
    {
        /// <summary>
        /// Each field points to a null-terminated wide string; a zero OutputFile sends the job to
        /// the printer's port rather than to a file.
        /// </summary>
        public nint DocumentName;
        public nint OutputFile;
        public nint Datatype;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool OpenPrinter(string printerName, out SafePrinterHandle printer, nint defaults);

    /// <summary>
    /// Returns the new job's id, or zero on failure; level 1 means the struct passed is a
    /// DOC_INFO_1.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true)]
    internal static extern uint StartDocPrinter(SafePrinterHandle printer, uint level, in DocInfo1 document);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool StartPagePrinter(SafePrinterHandle printer);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool WritePrinter(SafePrinterHandle printer, byte[] bytes, uint count, out uint written);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool EndPagePrinter(SafePrinterHandle printer);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool EndDocPrinter(SafePrinterHandle printer);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool ClosePrinter(nint printer);
}
