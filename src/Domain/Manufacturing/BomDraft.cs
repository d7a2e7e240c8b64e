using Dalvodor.Windows.ClientGate.Domain.Manufacturing;

namespace Dalvodor.Windows.ClientGate.Domain.Manufacturing
{
    /// <summary>
    /// One material line, as the screen holds it before it is sent. Role,
    /// position and trace mode may be <c>null</c>.
    /// </summary>
    public sealed record BomComponent(
        Guid ItemId,
        decimal QuantityPerPack,
        string UqcCode,
        string? Role,
        string? Position,
        string? TraceMode);

    /// <summary>
    /// A whole draft, exactly what one save sends. The change reason may be null.
    /// </summary>
    public sealed record BomDraft(
        Guid ProductItemId,
        Guid SiteId,
        IReadOnlyList<BomComponent> Components,
        string? ChangeReason);
}
