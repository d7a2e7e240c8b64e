/*
 * Declares the people and roles calls this client makes, each asynchronous, cancellable through an
 * optional token and answered as a CellResult. Every write carries a Guid chosen by the caller: an
 * eventId for role and person changes and for the first administrator, and a requestId for
 * administrator changes.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvodor.Windows.ClientGate.Domain.People;

/// <summary>The tenant's users and roles, including the appointment of the
/// first administrator and proposed administrator changes.</summary>
public interface IPeopleReader
{
    Task<CellResult<IReadOnlyList<Person>>> ListAsync(CancellationToken cancellationToken = default);

    Task<CellResult<RoleCatalog>> ListRolesAsync(CancellationToken cancellationToken = default);

    Task<CellResult<RoleDefinition>> CreateRoleAsync(
        System.Guid eventId, string key, string name, string description,
        IReadOnlyList<string> permissions, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updating and archiving name the role by key and carry the revision the caller last read.
    /// </summary>
    Task<CellResult<RoleDefinition>> UpdateRoleAsync(
        System.Guid eventId, string key, string name, string description,
        IReadOnlyList<string> permissions, long expectedRevision,
        CancellationToken cancellationToken = default);

    Task<CellResult<RoleDefinition>> ArchiveRoleAsync(
        System.Guid eventId, string key, long expectedRevision,
        CancellationToken cancellationToken = default);

    Task<CellResult<PeopleChange>> AddAsync(
        System.Guid eventId, string name, string phone, IReadOnlyList<string> roles,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Role changes and removal take the whole Person, not just an id.
    /// </summary>
    Task<CellResult<PeopleChange>> ChangeRolesAsync(
        System.Guid eventId, Person person, IReadOnlyList<string> roles,
        CancellationToken cancellationToken = default);

    Task<CellResult<PeopleChange>> RemoveAsync(
        System.Guid eventId, Person person, string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The first administrator is appointed by name and phone, with no role list, unlike AddAsync.
    /// </summary>
    Task<CellResult<PeopleChange>> AppointFirstAdministratorAsync(
        System.Guid eventId, string name, string phone,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// An administrator change is proposed under a requestId and then confirmed or withdrawn by
    /// that same id alone, so the caller must keep the id from the proposal.
    /// </summary>
    Task<CellResult<PeopleChange>> ProposeAdministratorChangeAsync(
        System.Guid requestId, Person person, string action, string reason,
        CancellationToken cancellationToken = default);

    Task<CellResult<PeopleChange>> ConfirmAdministratorChangeAsync(
        System.Guid requestId, CancellationToken cancellationToken = default);

    Task<CellResult<PeopleChange>> WithdrawAdministratorChangeAsync(
        System.Guid requestId, CancellationToken cancellationToken = default);
}
