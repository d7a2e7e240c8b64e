/*
 * Immutable supplier record; record equality compares all four values, including the State string.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

public sealed record SampleSupplier(Guid Id, string Code, string Name, string State);
