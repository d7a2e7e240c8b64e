/*
 * Immutable account record; record equality compares the Guid id, code and name together.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

public sealed record SampleAccount(Guid Id, string Code, string Name);
