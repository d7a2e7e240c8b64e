using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Import;

/// <summary>What a spreadsheet import brings in.</summary>
public enum ImportKind
{
    Items,
    Parties,
    OpeningStock,
}

/// <summary>The state of one imported row.</summary>
public enum RowTone
{
    /// <summary>
    /// A Fix row needs correcting before it can be brought in.
    /// </summary>
    Ready,
    Fix,
    Skipped,
    Done,
}
