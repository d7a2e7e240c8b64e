/*
 * Wraps the people and role endpoints in typed calls on the injected CellClient. Each call builds
 * a relative path, serialises a small anonymous body with the shared CellClient.Json options and
 * passes both on. Reads use GetAsync. Writes use SendAsync with a caller-supplied Guid as the last
 * argument, except confirming and withdrawing an administrator request, which carry the request id
 * only in the path and pass null there. Role writes come back as a RoleDefinition, person writes
 * as a PeopleChange, and each arrives inside a CellResult.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvodor.Windows.ClientGate.Domain.People;

public sealed class HttpPeopleReader(CellClient cell) : IPeopleReader
{
    public Task<CellResult<RoleCatalog>> ListRolesAsync(CancellationToken cancellationToken = default) => cell.GetAsync<RoleCatalog>("api/v1/people/roles", cancellationToken);

    /// <summary>
    /// On creation the role key travels in the body; the update and archive calls put it in the
    /// path instead.
    /// </summary>
    public Task<CellResult<RoleDefinition>> CreateRoleAsync(Guid eventId, string key, string name, string description,
        IReadOnlyList<string> permissions, CancellationToken cancellationToken = default)
        => cell.SendAsync<RoleDefinition>(HttpMethod.Post, "api/v1/people/roles",
            JsonSerializer.Serialize(new { key, name, description, permissions }, CellClient.Json), cancellationToken, eventId);

    /// <summary>
    /// The key is escaped so characters such as '/' or '?' stay inside one path segment.
    /// expectedRevision is the Revision last read from a RoleDefinition, which lets the server
    /// answer roles_revision_conflict when someone else saved in between.
    /// </summary>
    public Task<CellResult<RoleDefinition>> UpdateRoleAsync(Guid eventId, string key, string name, string description,
        IReadOnlyList<string> permissions, long expectedRevision, CancellationToken cancellationToken = default)
        => cell.SendAsync<RoleDefinition>(HttpMethod.Put, $"api/v1/people/roles/{Uri.EscapeDataString(key)}",
            JsonSerializer.Serialize(new { name, description, permissions, expectedRevision }, CellClient.Json),
            cancellationToken, eventId);

    public Task<CellResult<RoleDefinition>> ArchiveRoleAsync(Guid eventId, string key, long expectedRevision,
        CancellationToken cancellationToken = default)
        => cell.SendAsync<RoleDefinition>(HttpMethod.Post, $"api/v1/people/roles/{Uri.EscapeDataString(key)}/archive",
            JsonSerializer.Serialize(new { expectedRevision }, CellClient.Json), cancellationToken, eventId);

    public async Task<CellResult<IReadOnlyList<Person>>> ListAsync(CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(true) resumes on the captured context, so a caller on the UI thread
        // continues there after the await.
        var result = await cell.GetAsync<Person[]>("api/v1/people", cancellationToken).ConfigureAwait(true);
        // Only the value's type changes: the same Value and Failure are rewrapped so callers see
        // an IReadOnlyList<Person> instead of an array.
        return new CellResult<IReadOnlyList<Person>>(result.Value, result.Failure);
    }

    public Task<CellResult<PeopleChange>> AddAsync(Guid eventId, string name, string phone,
        IReadOnlyList<string> roles, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/v1/people", new { name, phone, roles }, eventId, cancellationToken);

    public Task<CellResult<PeopleChange>> ChangeRolesAsync(Guid eventId, Person person, IReadOnlyList<string> roles,
        CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Put, $"api/v1/people/{person.PersonId}/roles", new { roles }, eventId, cancellationToken);

    public Task<CellResult<PeopleChange>> RemoveAsync(Guid eventId, Person person, string reason,
        CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, $"api/v1/people/{person.PersonId}/remove", new { reason }, eventId, cancellationToken);

    /// <summary>
    /// Uses the same body shape as AddAsync, with roles fixed to an empty list.
    /// </summary>
    public Task<CellResult<PeopleChange>> AppointFirstAdministratorAsync(Guid eventId, string name, string phone,
        CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, "api/v1/people/first-administrator", new { name, phone, roles = Array.Empty<string>() }, eventId,
            cancellationToken);

    /// <summary>
    /// Here requestId is passed as the key argument, while confirm and withdraw place a requestId
    /// in the path and send no key.
    /// </summary>
    public Task<CellResult<PeopleChange>> ProposeAdministratorChangeAsync(Guid requestId, Person person, string action,
        string reason, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, $"api/v1/people/{person.PersonId}/administrator-requests",
            new { action, reason }, requestId, cancellationToken);

    /// <summary>
    /// The D format writes the Guid as 32 hex digits separated by hyphens. The empty anonymous
    /// object is still serialised, so the request carries {} as its body.
    /// </summary>
    public Task<CellResult<PeopleChange>> ConfirmAdministratorChangeAsync(Guid requestId, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, $"api/v1/people/administrator-requests/{requestId:D}/confirm",
            new { }, null, cancellationToken);

    public Task<CellResult<PeopleChange>> WithdrawAdministratorChangeAsync(Guid requestId, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Post, $"api/v1/people/administrator-requests/{requestId:D}/withdraw",
            new { }, null, cancellationToken);

    /// <summary>
    /// Shared by every call whose reply is a PeopleChange; the key is nullable because the confirm
    /// and withdraw calls have none to send.
    /// </summary>
    private Task<CellResult<PeopleChange>> SendAsync(HttpMethod method, string path, object body,
        Guid? key, CancellationToken cancellationToken)
        => cell.SendAsync<PeopleChange>(method, path, JsonSerializer.Serialize(body, CellClient.Json), cancellationToken, key);
}
