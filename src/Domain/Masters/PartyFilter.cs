/*
 * Immutable record of optional party filter values; Limit defaults to 50, others null.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Masters;

public sealed record PartyFilter(
    string? Search = null,
    string? Role = null,
    string? State = null,
    int Limit = 50,
    string? Cursor = null);
