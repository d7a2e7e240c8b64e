/*
 * Lists the machine's local and connected print queues as PrintTarget records and guesses what
 * kind of printer each one is. PrintQueueCatalog.Enumerate reads the default queue's name first,
 * then Describe turns each queue into a record and uses Safe so that one failing metadata read
 * doesn't drop the queue. LikelyKind then classifies a target from the upper-cased name and driver
 * text.
 */
using System.Globalization;
using System.Printing;
using System.Text.RegularExpressions;

namespace Dalvodor.Windows.ClientGate.Printing;

public sealed record PrintTarget(string Name, string Driver, string Port, string Location, bool IsDefault, string Status)
{
    public PrintTargetKind LikelyKind
    {
        get
        {
            // Joins name and driver into one upper-cased string so the ordinal Contains checks
            // below match any letter case.
            var descriptor = string.Create(
                CultureInfo.InvariantCulture,
                $"{Name} {Driver}").ToUpperInvariant();

            // The checks run in order and the first match wins, so "ZEBRA THERMAL" resolves to
            // ThermalLabelZpl, not a receipt printer.
            if (descriptor.Contains("ZEBRA", StringComparison.Ordinal) ||
                descriptor.Contains("ZDESIGNER", StringComparison.Ordinal) ||
                descriptor.Contains("TSC ", StringComparison.Ordinal) ||
                descriptor.Contains("GODEX", StringComparison.Ordinal))
            {
                return PrintTargetKind.ThermalLabelZpl;
            }

            // POS must not touch a letter on either side, so "POS-80" or "POS58" match but
            // "POSTSCRIPT" does not.
            if (Regex.IsMatch(descriptor, "(?<![A-Z])POS(?![A-Z])", RegexOptions.CultureInvariant) ||
                descriptor.Contains("THERMAL", StringComparison.Ordinal) ||
                descriptor.Contains("RECEIPT", StringComparison.Ordinal) ||
                descriptor.Contains("TVS RP", StringComparison.Ordinal))
            {
                return PrintTargetKind.ThermalReceiptEscPos;
            }

            if (descriptor.Contains("LX-", StringComparison.Ordinal) ||
                descriptor.Contains("FX-", StringComparison.Ordinal) ||
                descriptor.Contains("DOT MATRIX", StringComparison.Ordinal) ||
                descriptor.Contains("ESC/P", StringComparison.Ordinal))
            {
                return PrintTargetKind.DotMatrixEscP;
            }

            // Anything unmatched falls back to a plain document printer.
            return PrintTargetKind.A4Document;
        }
    }
}

/// <summary>
/// Queue enumeration surfaces installed queues with their driver/port metadata.
/// Per-queue metadata reads can throw individually, so each is guarded;
/// one broken metadata read never hides the rest.
/// </summary>
internal static class PrintQueueCatalog
{
    public static IReadOnlyList<PrintTarget> Enumerate()
    {
        var targets = new List<PrintTarget>();

        using var server = new LocalPrintServer();
        var defaultQueueName = string.Empty;
        // If the default queue can't be read, defaultQueueName stays empty and enumeration still
        // goes on.
        try
        {
            using var defaultQueue = LocalPrintServer.GetDefaultPrintQueue();
            defaultQueueName = defaultQueue?.FullName ?? string.Empty;
        }
        catch (PrintQueueException)
        {
        }
        catch (PrintServerException)
        {
        }

        using var queues = server.GetPrintQueues(new[]
        {
            EnumeratedPrintQueueTypes.Local,
            EnumeratedPrintQueueTypes.Connections,
        });

        foreach (var queue in queues)
        {
            // Each queue is disposed as soon as its record is built.
            using (queue)
            {
                targets.Add(Describe(queue, defaultQueueName));
            }
        }

        // The default queue is listed first, and the rest are sorted by name ignoring case.
        return targets
            .OrderByDescending(queue => queue.IsDefault)
            .ThenBy(queue => queue.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static PrintTarget Describe(PrintQueue queue, string defaultQueueName)
    {
        var name = queue.FullName;
        var driver = Safe(() => queue.QueueDriver?.Name);
        var port = Safe(() => queue.QueuePort?.Name);
        var location = Safe(() => queue.Location);
        var status = Safe(() => queue.QueueStatus.ToString());

        return new PrintTarget(
            name,
            driver,
            port,
            location,
            string.Equals(name, defaultQueueName, StringComparison.OrdinalIgnoreCase),
            status);
    }

    private static string Safe(Func<string?> read)
    {
        try
        {
            // A null value becomes an empty string.
            return read() ?? string.Empty;
        }
        catch (PrintQueueException exception)
        {
            // A failed read puts the error message into the field text.
            return $"(unavailable: {exception.Message})";
        }
        catch (PrintSystemException exception)
        {
            return $"(unavailable: {exception.Message})";
        }
    }
}
