namespace Dalvodor.Windows.ClientGate.Register;

/// <summary>
/// The register column a drill filters on. All ignores the value and matches every row.
/// </summary>
public enum DrillDimension
{
    /// <summary>Every row — the unfiltered glance.</summary>
    All,

    /// <summary>Rows of the named raw-material lot.</summary>
    Lot,

    /// <summary>Rows received from the named supplier.</summary>
    Supplier,

    /// <summary>Rows graded as named — including <c>reject</c>.</summary>
    Grade,

    /// <summary>Rows in the named handling state.</summary>
    State,
}

/// <summary>
/// One in-memory drill filter: which register column to filter on,
/// the value it must hold, and the caption the surface shows for
/// the filtered view (defaults to a canonical phrase).
/// </summary>
public sealed record RegisterDrill(
    DrillDimension Dimension,
    string Value,
    string? Caption = null)
{
    /// <summary>
    /// Display label for the drill chip / result caption: the
    /// explicit <see cref="Caption"/> when supplied, otherwise a
    /// canonical phrase per dimension ("Lot A-2604",
    /// "Supplier TK-12", "Grade B", "Grade reject", or the state).
    /// </summary>
    public string Label => Caption ?? Dimension switch
    {
        DrillDimension.Lot => "Lot " + Value,
        DrillDimension.Supplier => "Supplier " + Value,
        DrillDimension.Grade => Value == "reject"
            ? "Grade reject"
            : "Grade " + Value,
        DrillDimension.State => Value,
        _ => Value,
    };

    /// <summary>
    /// Comparisons are ordinal and case-sensitive, so a drill on "reject" does not match a row
    /// graded "Reject".
    /// </summary>
    public bool Matches(CellUnitRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Any other dimension, All included, keeps every row.
        return Dimension switch
        {
            DrillDimension.Lot => string.Equals(
                row.MaterialLot, Value, StringComparison.Ordinal),
            DrillDimension.Supplier => string.Equals(
                row.SupplierCode, Value, StringComparison.Ordinal),
            DrillDimension.Grade => string.Equals(
                row.Grade, Value, StringComparison.Ordinal),
            DrillDimension.State => string.Equals(
                row.State, Value, StringComparison.Ordinal),
            _ => true,
        };
    }
}

/// <summary>
/// Counts and shares of the register by grade — the grade
/// distribution summary visual's rows.
/// </summary>
public sealed record GradeShare(
    string Grade,
    int Count,
    double Fraction);

/// <summary>
/// Received and rejected counts per supplier, for the quality
/// snapshot summary visual and the reject drill.
/// </summary>
public sealed record SupplierQuality(
    string Supplier,
    int Received,
    int Rejected)
{
    /// <summary>
    /// Rejected share of received cells, 0..1. Zero rows report a
    /// zero rate rather than dividing by zero.
    /// </summary>
    public double RejectRate => Received == 0
        ? 0d
        : (double)Rejected / Received;
}
