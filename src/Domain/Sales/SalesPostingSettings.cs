namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// Account and numbering configuration for sales postings: the sales, output
/// CGST/SGST/IGST and receivables ledger accounts, an optional receipt account,
/// optional credit days, the invoice/receipt/credit-note series prefixes, rupee
/// rounding and the e-invoicing mode token.
/// </summary>
public sealed record SalesPostingSettings(
    Guid LegalEntityId,
    Guid SalesAccountId,
    Guid OutputCgstAccountId,
    Guid OutputSgstAccountId,
    Guid OutputIgstAccountId,
    Guid ReceivablesAccountId,
    Guid? ReceiptAccountId,
    int? CreditDays,
    string InvoiceSeriesPrefix,
    string ReceiptSeriesPrefix,
    string CreditNoteSeriesPrefix,
    bool RoundToRupee,
    string EInvoicing);
