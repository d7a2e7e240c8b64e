/*
 * Holds a single contact id, the record's only data.
 */
using Dalvodor.Windows.ClientGate.Domain.Masters;

namespace Dalvodor.Windows.ClientGate.Domain.Masters
{
    public sealed record PartyContactCreated(Guid ContactId);
}
