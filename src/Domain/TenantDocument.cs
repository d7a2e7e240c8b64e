namespace Dalvodor.Windows.ClientGate.Domain;

/// <summary>
/// A stored file tied to a record — an invoice scan, a delivery
/// note, a certificate. The service keeps the authoritative copy
/// and a portal customer reaches it only through a link they were
/// granted.
/// </summary>
/// <param name="Id">Stable identifier.</param>
/// <param name="Name">Display file name.</param>
/// <param name="Kind">What the file supports.</param>
/// <param name="SizeBytes">Size of the stored file.</param>
/// <param name="UploadedOn">Day it was uploaded.</param>
/// <param name="UploadedBy">User who uploaded it.</param>
/// <param name="LinkedTo">Record the file is attached to, as
/// "Kind number", for example "Invoice 30/0000065".</param>
/// <param name="Scan">Malware scan result.</param>
/// <param name="Sha256">Content hash, the document's fingerprint.</param>
/// <param name="RetainUntil">Earliest day the file may be
/// deleted under the retention schedule.</param>
/// <param name="LegalHold">Held against deletion regardless of
/// the retention date.</param>
public sealed record TenantDocument(
    string Id,
    string Name,
    DocumentKind Kind,
    long SizeBytes,
    DateOnly UploadedOn,
    string UploadedBy,
    string LinkedTo,
    ScanState Scan,
    string Sha256,
    DateOnly RetainUntil,
    bool LegalHold)
{
    /// <summary>
    /// Whether the file has passed its scan and may be handed
    /// out. A document still scanning or one that came back
    /// flagged must not be served.
    /// </summary>
    public bool IsDownloadable => Scan == ScanState.Clean;

    /// <summary>
    /// Whether the file may be deleted as of the supplied date.
    /// Deletion waits for the retention date and is refused
    /// outright while a legal hold is on.
    /// </summary>
    /// <param name="asAt">Day standing in for "today".</param>
    public bool IsDeletable(DateOnly asAt) => !LegalHold && RetainUntil < asAt;
}
