using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Submits an opaque byte stream to a Windows print queue as a RAW job through the Win32 spooler
/// API (<c>winspool.drv</c>). This is the path raw ZPL takes to a Zebra: no print driver, bytes
/// delivered verbatim in one call.
/// </summary>
/// <remarks>
/// <para>
/// The byte stream is opaque on purpose.
/// </para>
/// <para>
/// Only the narrow spooling surface is imported. No driver library, no vendor SDK.
/// </para>
/// </remarks>
internal static class RawPrintJob
{
    /// <summary>
    /// Opens <paramref name="queueName"/>, starts one RAW document with <paramref name="documentName"/>,
    /// writes <paramref name="payload"/> in a single call and closes the document and the handle.
    /// </summary>
    /// <param name="queueName">Print queue name, for example the installed Zebra queue.</param>
    /// <param name="documentName">Job title shown in the queue's job list.</param>
    /// <param name="payload">The bytes to transmit. Sent verbatim; no encoding is applied.</param>
    /// <returns>Whether the whole payload was accepted, with the spooler's job identifier.</returns>
    public static RawPrintResult Submit(string queueName, string documentName, byte[] payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(queueName);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentName);
        ArgumentNullException.ThrowIfNull(payload);

        SafePrinterHandle printerHandle;
        if (!NativeSpooler.OpenPrinter(queueName, out printerHandle, nint.Zero))
        {
            // Failure reads the last Win32 error, so no other native call may run between the
            // failing call and it.
            return Failure("OpenPrinter");
        }

        using (printerHandle)
        {
            // Zero marks a pointer not yet allocated, so the finally block frees only what was
            // allocated, even if an allocation throws.
            nint documentNamePointer = nint.Zero;
            nint datatypePointer = nint.Zero;

            try
            {
                // DocInfo1 carries raw pointers, so both strings are copied to unmanaged UTF-16
                // memory that has to outlive the StartDocPrinter call.
                documentNamePointer = Marshal.StringToHGlobalUni(documentName);
                datatypePointer = Marshal.StringToHGlobalUni("RAW");

                var document = new NativeSpooler.DocInfo1
                {
                    DocumentName = documentNamePointer,
                    OutputFile = nint.Zero,
                    Datatype = datatypePointer,
                };

                // Level 1 matches the DocInfo1 layout. A zero return means failure; anything else
                // is the job identifier.
                uint jobId = NativeSpooler.StartDocPrinter(printerHandle, 1, in document);
                if (jobId == 0)
                {
                    return Failure("StartDocPrinter");
                }

                if (!NativeSpooler.StartPagePrinter(printerHandle))
                {
                    // Ends the document already started, so it is not left open on the queue.
                    NativeSpooler.EndDocPrinter(printerHandle);
                    return Failure("StartPagePrinter");
                }

                bool wrote = NativeSpooler.WritePrinter(
                    printerHandle,
                    payload,
                    checked((uint)payload.Length),
                    out uint bytesWritten);

                // Page and document are ended whether or not the write succeeded, so a started job
                // is closed even after a failed write. Their results are checked only after the
                // write outcome.
                bool pageEnded = NativeSpooler.EndPagePrinter(printerHandle);
                bool docEnded = NativeSpooler.EndDocPrinter(printerHandle);

                if (!wrote)
                {
                    return Failure("WritePrinter");
                }

                // A partial write still has a job, so its identifier and byte count are reported
                // instead of a generic failure.
                if (bytesWritten != checked((uint)payload.Length))
                {
                    return new RawPrintResult(
                        Succeeded: false,
                        SpoolerJobId: jobId,
                        BytesWritten: bytesWritten,
                        Detail: string.Create(
                            CultureInfo.InvariantCulture,
                            $"Short write: the spooler took {bytesWritten} of {payload.Length} bytes."));
                }

                if (!pageEnded || !docEnded)
                {
                    return Failure(pageEnded ? "EndDocPrinter" : "EndPagePrinter");
                }

                return new RawPrintResult(
                    Succeeded: true,
                    SpoolerJobId: jobId,
                    BytesWritten: bytesWritten,
                    Detail: string.Create(
                        CultureInfo.InvariantCulture,
                        $"Queue '{queueName}' accepted {bytesWritten} RAW bytes as job {jobId}."));
            }
            finally
            {
                if (documentNamePointer != nint.Zero)
                {
                    Marshal.FreeHGlobal(documentNamePointer);
                }

                if (datatypePointer != nint.Zero)
                {
                    Marshal.FreeHGlobal(datatypePointer);
                }
            }
        }
    }

    /// <summary>
    /// Always reports job 0 and no bytes, whatever stage failed. The code prints as eight hex
    /// digits, so 5 gives 0x00000005.
    /// </summary>
    private static RawPrintResult Failure(string stage)
    {
        int error = Marshal.GetLastWin32Error();
        var exception = new Win32Exception(error);

        return new RawPrintResult(
            Succeeded: false,
            SpoolerJobId: 0,
            BytesWritten: 0,
            Detail: string.Create(
                CultureInfo.InvariantCulture,
                $"{stage} failed: {exception.Message} (0x{exception.NativeErrorCode:X8})."));
    }
}
