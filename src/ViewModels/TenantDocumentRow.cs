using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Views;

namespace Dalvodor.Windows.ClientGate.ViewModels;

/// <summary>
/// One document as the files list shows it.
///
/// Kept separate from <see cref="TenantDocument"/> so the domain type stays
/// free of presentation colours, and so the operator-facing wording - an
/// extension, a size, whether it may go - lives next to the XAML that uses it.
/// </summary>
public sealed class TenantDocumentRow
{
    public TenantDocumentRow(TenantDocument document, DateOnly asAt)
    {
        Document = document;
        // Expiry is judged against this fixed date, so a row does not change while it is shown.
        asAt_ = asAt;
    }

    private DateOnly asAt_;
    public TenantDocument Document { get; }

    /// <summary>
    /// Any kind not listed here, including one added later, reads as delivery evidence.
    /// </summary>
    public string KindLabel => Document.Kind switch
    {
        DocumentKind.CertificateOfAnalysis => "Certificate of analysis",
        DocumentKind.SafetyDataSheet => "Safety data sheet",
        DocumentKind.TestReport => "Test report",
        DocumentKind.Photograph => "Photograph",
        DocumentKind.StatutoryDocument => "Statutory document",
        _ => "Delivery evidence",
    };

    /// <summary>
    /// Every state other than Pending and Clean reads as quarantined.
    /// </summary>
    public string ScanLabel => Document.Scan switch
    {
        ScanState.Pending => "scanning",
        ScanState.Clean => "clean",
        _ => "quarantined",
    };

    public string SizeLabel
    {
        get
        {
            var bytes = Document.SizeBytes;
            // For example, 1023 gives "1023 B", 2048 gives "2 KiB" and 1,572,864 gives "1.5 MiB".
            return bytes switch
            {
                < 1024 => $"{bytes} B",
                < 1024 * 1024 => $"{bytes / 1024.0:N0} KiB",
                _ => $"{bytes / (1024.0 * 1024.0):N1} MiB",
            };
        }
    }

    public string SizeAndDate => $"{SizeLabel}  ·  {Document.UploadedOn:dd MMM}";

    public string UploadedLabel => Document.UploadedOn.ToString("dd MMM yy", CultureInfo.CurrentCulture);

    /// <summary>
    /// A name without an extension gives an empty string.
    /// </summary>
    public string Extension => Path.GetExtension(Document.Name).TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// Expired documents are a minority worth singling out: the credit
    /// controller's interest in them is exactly their age.
    /// </summary>
    public bool IsExpired => Document.IsDeletable(asAt_);

    public Visibility HoldVisibility => Document.LegalHold ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ExpiredVisibility => IsExpired ? Visibility.Visible : Visibility.Collapsed;
    public string Glyph => FilesView.GlyphFor(Document.Kind);
    public Brush GlyphBrush => FilesView.BrushFor(Document.Kind);
    public Brush TintBrush => FilesView.BrushFor(Document.Kind, soft: true);
}
