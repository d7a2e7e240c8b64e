using System.Windows.Media;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// A business document as it goes to paper: the letterhead, the parties, the facts under the
/// title, the item table, the totals with the amount in words, the notes and terms, and one set of
/// pages per copy (<see cref="DocumentLayout"/> lays it out on A4).
/// </summary>
public sealed record PrintedDocument(
    string Title,
    string Number,
    Letterhead Company,
    IReadOnlyList<PrintedParty> Parties,
    IReadOnlyList<(string Label, string Value)> Facts,
    IReadOnlyList<PrintedColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<PrintedTotal> Totals,
    string? Words,
    IReadOnlyList<string> Notes,
    string? Terms,
    bool ShowPayment,
    IReadOnlyList<string> Copies)
{
    /// <summary>The copies a GST tax invoice is issued in.</summary>
    public static IReadOnlyList<string> InvoiceCopies { get; } =
        ["Original for recipient", "Duplicate for transporter", "Triplicate for supplier"];
}

/// <summary>One column of the item table; a NaN width takes the rest of the line.</summary>
public sealed record PrintedColumn(string Header, double Width, bool Right);

/// <summary>A party block: its heading ("Billed to"), the name and the address lines.</summary>
public sealed record PrintedParty(string Heading, string Name, IReadOnlyList<string> Lines);

/// <summary>One line of the totals; a strong one is the figure that stands out.</summary>
public sealed record PrintedTotal(string Label, string Value, bool Strong);

/// <summary>What every document prints at its head and foot about the company issuing it.</summary>
public sealed record Letterhead(
    string? Name,
    IReadOnlyList<string> Address,
    string? Gstin,
    string? Phone,
    string? Email,
    ImageSource? Logo,
    IReadOnlyList<string> Payment,
    string? InvoiceTerms,
    string? PurchaseTerms);
