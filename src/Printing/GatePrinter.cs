using System.Printing;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Windows.Documents;
using PrintDialog = System.Windows.Controls.PrintDialog;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Sends one gate document to a queue, in whatever form that kind of printer can take.
/// The four technologies split in two. The three raw-text kinds go to the spooler as
/// already-finished bytes and never reach the Windows driver. The A4 kind is rendered
/// through XPS and the queue's own driver. Behind the scenes, every one of them ends as a
/// print job.
/// </summary>
internal static class GatePrinter
{
    /// <summary>Builds the byte-for-byte payload a kind sends. For the rendered A4 kind
    /// there is no fixed payload, because Windows renders it at print time, so this is
    /// empty and the kind is handled separately.</summary>
    public static byte[] BuildPayload(PrintTargetKind kind) => kind switch
    {
        PrintTargetKind.DotMatrixEscP => EscPInvoice.Build(GateDocuments.SampleInvoice),
        PrintTargetKind.ThermalReceiptEscPos => EscPosDispatchNote.Build(GateDocuments.SampleInvoice, GateDocuments.SamplePackLabel),
        PrintTargetKind.ThermalLabelZpl => ZplPackLabel.Build(GateDocuments.SamplePackLabel),
        PrintTargetKind.A4Document => [],
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>The title the spooler records for a job, which is how the job is traced
    /// back to this gate afterwards.</summary>
    public static string DocumentName(PrintTargetKind kind) => kind switch
    {
        PrintTargetKind.A4Document => "Dalvodor gate — A4 tax invoice",
        PrintTargetKind.DotMatrixEscP => "Dalvodor gate — ESC/P tax invoice",
        PrintTargetKind.ThermalReceiptEscPos => "Dalvodor gate — ESC/POS dispatch note",
        PrintTargetKind.ThermalLabelZpl => "Dalvodor gate — ZPL pack label",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>Submits the gate document to the queue for the stated kind.</summary>
    public static PrintAttempt Submit(PrintTarget queue, PrintTargetKind kind)
    {
        // Only the queue is checked here. An unknown kind is rejected later by the switches, which
        // throw ArgumentOutOfRangeException.
        ArgumentNullException.ThrowIfNull(queue);

        // The A4 kind goes its own way because BuildPayload gives it no bytes to send.
        return kind switch
        {
            PrintTargetKind.A4Document => SubmitRenderedA4(queue),
            _ => SubmitRaw(queue, kind),
        };
    }

    private static PrintAttempt SubmitRaw(PrintTarget queue, PrintTargetKind kind)
    {
        // The payload is built once, so its length and SHA-256 describe exactly the bytes handed
        // to the spooler.
        var payload = BuildPayload(kind);
        var name = DocumentName(kind);

        var result = RawPrintJob.Submit(queue.Name, name, payload);

        return new PrintAttempt(
            Kind: kind,
            QueueName: queue.Name,
            Driver: queue.Driver,
            Port: queue.Port,
            Succeeded: result.Succeeded,
            SpoolerJobId: result.SpoolerJobId,
            PayloadBytes: payload.Length,
            PayloadSha256: Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant(),
            Detail: result.Detail,
            SubmittedAt: DateTimeOffset.Now);
    }

    /// <summary>
    /// Renders the A4 tax invoice into XPS and submits it through the queue's own
    /// driver, so the driver does the printer-language work and the sheet comes out on
    /// real A4 paper rather than the driver's page size.
    ///
    /// The job id comes from querying the queue after it is sent, because XPS rendering
    /// is asynchronous and the job may not exist the instant the print method returns.
    /// </summary>
    private static PrintAttempt SubmitRenderedA4(PrintTarget queue)
    {
        // FindJobId matches the spooler job by this exact title, so it must stay the same text as
        // DocumentName returns for A4.
        const string name = "Dalvodor gate — A4 tax invoice";
        // The time is taken before rendering, so the success and failure records both carry the
        // moment the attempt began.
        var submittedAt = DateTimeOffset.Now;

        try
        {
            var document = A4TaxInvoice.Build(GateDocuments.SampleInvoice);

            using var printQueue = new PrintQueue(new LocalPrintServer(), queue.Name);
            var dialog = new PrintDialog
            {
                PrintQueue = printQueue,
                PrintTicket = printQueue.UserPrintTicket ?? printQueue.DefaultPrintTicket,
            };

            // With no ticket, A4 portrait is not forced and the driver's own page settings apply.
            if (dialog.PrintTicket is not null)
            {
                dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                dialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
            }

            // This returns no job id, so the id is looked up afterwards by title.
            dialog.PrintDocument(document.DocumentPaginator, name);

            var jobId = FindJobId(printQueue, name);

            // Success here means no exception was thrown. A job id of zero still counts as
            // accepted.
            return new PrintAttempt(
                Kind: PrintTargetKind.A4Document,
                QueueName: queue.Name,
                Driver: queue.Driver,
                Port: queue.Port,
                Succeeded: true,
                SpoolerJobId: jobId,
                PayloadBytes: 0,
                PayloadSha256: string.Empty,
                Detail: jobId != 0
                    ? $"Queue '{queue.Name}' accepted the rendered A4 document as job {jobId}."
                    : $"Queue '{queue.Name}' accepted the rendered A4 document. The job had already left the queue before its identifier could be read, which is normal on a fast or file-backed queue.",
                SubmittedAt: submittedAt);
        }
        catch (PrintSystemException exception)
        {
            // Spooler and dialog failures become a recorded failed attempt. Any other exception
            // type still propagates.
            return Failed(queue, exception.Message, submittedAt);
        }
        catch (InvalidOperationException exception)
        {
            return Failed(queue, exception.Message, submittedAt);
        }
    }

    /// <summary>
    /// This always reports the A4 kind, because only the rendered path uses it.
    /// </summary>
    private static PrintAttempt Failed(PrintTarget queue, string message, DateTimeOffset submittedAt) => new(
        Kind: PrintTargetKind.A4Document,
        QueueName: queue.Name,
        Driver: queue.Driver,
        Port: queue.Port,
        Succeeded: false,
        SpoolerJobId: 0,
        PayloadBytes: 0,
        PayloadSha256: string.Empty,
        Detail: $"The rendered A4 submission failed: {message}",
        SubmittedAt: submittedAt);

    /// <summary>
    /// Finds the job id of the job that was just submitted, by its document name.
    /// Returns zero when the job is no longer in the queue, which on a fast queue happens
    /// between the submission returning and this query running.
    /// </summary>
    private static uint FindJobId(PrintQueue printQueue, string documentName)
    {
        try
        {
            // This brings the queue object up to date before its jobs are read.
            printQueue.Refresh();

            using var jobs = printQueue.GetPrintJobInfoCollection();

            foreach (var job in jobs)
            {
                // Every job info is disposed, both skipped ones and the one whose id is returned.
                using (job)
                {
                    // If several queued jobs share this title, whichever comes first in the
                    // collection is reported.
                    if (string.Equals(job.Name, documentName, StringComparison.Ordinal))
                    {
                        // The conversion is checked, so a negative identifier throws
                        // OverflowException instead of wrapping to a large id.
                        return checked((uint)job.JobIdentifier);
                    }
                }
            }
        }
        catch (PrintSystemException)
        {
            // The query is only for reporting the job id. If the queue refuses to answer,
            // the print has still gone through above, so report no id rather than failing.
        }

        // Zero means no id was found.
        return 0;
    }
}
