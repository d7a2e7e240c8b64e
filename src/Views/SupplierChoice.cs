using System.Globalization;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>A supplier, for the combobox.</summary>
/// <remarks>
/// The label is formed in the current culture; the supplier's own name is
/// the catalogue's data and is not a template the operator wrote.
/// </remarks>
public sealed record SupplierChoice(Guid Id, string Code, string Name, string? State = null)
{
    /// <summary>The supplier's name and its code.</summary>
    public string Label => string.Create(CultureInfo.CurrentCulture, $"{Name}  ·  {Code}");

    /// <inheritdoc />
    public override string ToString() => Label;
}
