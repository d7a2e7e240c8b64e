/*
 * Carries a new party contact's id, name, role, phone and email.
 */
using Dalvodor.Windows.ClientGate.Domain.Masters;

namespace Dalvodor.Windows.ClientGate.Domain.Masters
{
    public sealed record NewPartyContact(
        Guid ContactId,
        string Name,
        string Role,
        string Phone,
        string Email);
}
