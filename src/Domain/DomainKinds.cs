namespace Dalvodor.Windows.ClientGate.Domain;

/// <summary>The kinds of document that can be attached to a record.</summary>
public enum DocumentKind
{
    /// <summary>
    /// One file is attached under exactly one of these kinds.
    /// </summary>
    CertificateOfAnalysis,
    SafetyDataSheet,
    TestReport,
    Photograph,
    StatutoryDocument,
    DeliveryEvidence,
}

/// <summary>
/// A draft document can become posted or cancelled; these are the only three states.
/// </summary>
public enum DocumentStatus
{
    Draft,
    Posted,
    Cancelled,
}

/// <summary>Where an invoice stands with e-invoice registration.</summary>
public enum IrnState
{
    /// <summary>
    /// NotApplicable covers invoices that never need registration, which is not the same as a
    /// registration that is still pending.
    /// </summary>
    NotApplicable,
    Pending,
    Registered,
    Failed,
}

public enum ItemCategory
{
    Cell,
    Bms,
    Component,
    FinishedPack,
    Consumable,
}

public enum MovementKind
{
    Receipt,
    Issue,
    Completion,
    Transfer,
    Adjustment,
    Scrap,
    Dispatch,
}

public enum PartyKind
{
    Customer,
    Supplier,
}

/// <summary>The outcome of scanning an uploaded file.</summary>
public enum ScanState
{
    /// <summary>
    /// A file stays Pending until its scan finishes and returns either Clean or Quarantined.
    /// </summary>
    Pending,
    Clean,
    Quarantined,
}

public enum WorkOrderStatus
{
    Planned,
    InProgress,
    Held,
    Completed,
}
