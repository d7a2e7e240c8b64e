using System.Net;
using System.Net.Http;
using Dalvodor.Windows.ClientGate.Domain.People;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.People;

/// <summary>Each job of the People screen as it reaches the cell through <see cref="HttpPeopleReader"/>.</summary>
public sealed class HttpPeopleReaderTests
{
    private static readonly Guid Key = Guid.Parse("0b7e5c1a-3d2f-4e6a-9b8c-7d6e5f4a3b2c");

    private static readonly Person Ravi = new("tenant:oidc:p-42", "Ravi Kumar", "+919876543210", true,
        ["sales-officer"], null, null, null, null, null);

    private static CellStub Changed(string subject = "tenant:oidc:p-42") =>
        CellStub.Answering(HttpStatusCode.OK, $$"""{"subject":"{{subject}}","replay":false,"requestId":null}""");

    /// <summary>
    /// Reads only the last request's header, so the value reflects the most recent call alone.
    /// </summary>
    private static string? IdempotencyKey(CellStub cell) =>
        cell.Requests[^1].Request.Headers.TryGetValues("Idempotency-Key", out var values) ? values.Single() : null;

    [Fact]
    public async Task ListsThePeopleWithTheirRolesAndPendingRequest()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, """
            [{"subject":"tenant:oidc:p-7","displayName":null,"phoneE164":"+919812345678","isMember":true,
              "roles":["tenant-admin"],"addedAt":"2026-01-05T10:00:00Z",
              "pendingRequest":{"requestId":"0b7e5c1a-3d2f-4e6a-9b8c-7d6e5f4a3b2c","action":"remove",
                                "proposedBy":"tenant:oidc:p-1","expiresAt":"2026-01-08T10:00:00Z"}}]
            """);

        var result = await new HttpPeopleReader(cell.Client()).ListAsync();

        Assert.Equal((HttpMethod.Get, "/api/v1/people", (string?)null), cell.Single());
        var person = Assert.Single(result.Value!);
        // Holding tenant-admin makes the person an administrator.
        Assert.True(person.IsAdministrator);
        // The person id is the part of the subject after its last colon, here "p-7".
        Assert.Equal("p-7", person.PersonId);
        // With no display name, the person is named by their id.
        Assert.Equal("Member …p-7", person.Name);
        // Only the country code and the last four digits of "+919812345678" stay visible.
        Assert.Equal("+91 ••••• 5678", person.MaskedPhone);
        Assert.Equal(Key, person.PendingRequest!.RequestId);
    }

    [Fact]
    public async Task AddsAPersonWithTheirRolesUnderTheEditorsKey()
    {
        var cell = Changed("tenant:oidc:p-99");

        var result = await new HttpPeopleReader(cell.Client()).AddAsync(Key, "Asha Rao", "98765 43210", ["stores-operator"]);

        // The phone is sent exactly as typed, spaces included.
        Assert.Equal((HttpMethod.Post, "/api/v1/people", """{"name":"Asha Rao","phone":"98765 43210","roles":["stores-operator"]}"""),
            cell.Single());
        // The editor's key goes out as the Idempotency-Key in "D" form, so a repeated add can be
        // recognised.
        Assert.Equal(Key.ToString("D"), IdempotencyKey(cell));
        Assert.Equal("tenant:oidc:p-99", result.Value!.Subject);
    }

    [Fact]
    public async Task ChangesRolesOnThePersonIdAfterTheSubjectsLastColon()
    {
        var cell = Changed();

        await new HttpPeopleReader(cell.Client()).ChangeRolesAsync(Key, Ravi, ["sales-officer", "custom-dispatch"]);

        // The path uses "p-42" rather than the full subject. The new list replaces the person's
        // roles and may include custom ones.
        Assert.Equal((HttpMethod.Put, "/api/v1/people/p-42/roles", """{"roles":["sales-officer","custom-dispatch"]}"""), cell.Single());
        Assert.Equal(Key.ToString("D"), IdempotencyKey(cell));
    }

    [Fact]
    public async Task RemovesAPersonWithTheReason()
    {
        var cell = Changed();

        await new HttpPeopleReader(cell.Client()).RemoveAsync(Key, Ravi, "Left the company");

        Assert.Equal((HttpMethod.Post, "/api/v1/people/p-42/remove", """{"reason":"Left the company"}"""), cell.Single());
    }

    [Fact]
    public async Task AppointsTheFirstAdministratorWithNoOtherRoles()
    {
        var cell = Changed();

        await new HttpPeopleReader(cell.Client()).AppointFirstAdministratorAsync(Key, "Meera Iyer", "98000 11122");

        // A first administrator is sent with an empty roles list.
        Assert.Equal((HttpMethod.Post, "/api/v1/people/first-administrator",
            """{"name":"Meera Iyer","phone":"98000 11122","roles":[]}"""), cell.Single());
    }

    [Fact]
    public async Task ProposesUnderTheRequestIdThenConfirmsItByPathAlone()
    {
        var cell = Changed();
        var people = new HttpPeopleReader(cell.Client());

        // The proposal carries the key as its idempotency key.
        await people.ProposeAdministratorChangeAsync(Key, Ravi, "appoint", "Runs the office");
        Assert.Equal(Key.ToString("D"), IdempotencyKey(cell));
        // The confirm names the request only in its path, with an empty JSON body and no
        // Idempotency-Key header.
        await people.ConfirmAdministratorChangeAsync(Key);

        Assert.Equal((HttpMethod.Post, "/api/v1/people/p-42/administrator-requests", """{"action":"appoint","reason":"Runs the office"}"""),
            (cell.Requests[0].Method, cell.Requests[0].Path, cell.Requests[0].Body));
        Assert.Equal((HttpMethod.Post, $"/api/v1/people/administrator-requests/{Key:D}/confirm", "{}"),
            (cell.Requests[1].Method, cell.Requests[1].Path, cell.Requests[1].Body));
        Assert.Null(IdempotencyKey(cell));
    }

    [Fact]
    public async Task CreatesARoleThenArchivesItAtItsRevision()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, """
            {"key":"custom-dispatch","name":"Dispatch","description":"","isBuiltIn":false,"isAssignable":true,
             "isActive":true,"revision":3,"permissions":["sales.read"]}
            """);
        var people = new HttpPeopleReader(cell.Client());

        var created = await people.CreateRoleAsync(Key, "custom-dispatch", "Dispatch", "", ["sales.read"]);
        // The archive must carry the revision the cell returned (3) so that a changed role can be
        // refused.
        await people.ArchiveRoleAsync(Key, "custom-dispatch", created.Value!.Revision);

        Assert.Equal((HttpMethod.Post, "/api/v1/people/roles",
            """{"key":"custom-dispatch","name":"Dispatch","description":"","permissions":["sales.read"]}"""),
            (cell.Requests[0].Method, cell.Requests[0].Path, cell.Requests[0].Body));
        Assert.Equal((HttpMethod.Post, "/api/v1/people/roles/custom-dispatch/archive", """{"expectedRevision":3}"""),
            (cell.Requests[1].Method, cell.Requests[1].Path, cell.Requests[1].Body));
    }
}
