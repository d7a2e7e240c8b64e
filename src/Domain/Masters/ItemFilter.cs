/*
 * Immutable record of optional item filter values; Limit defaults to 50, others null.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Masters;

public sealed record ItemFilter(
    string? Search = null,
    string? CategoryKey = null,
    string? State = null,
    int Limit = 50,
    string? Cursor = null);
