using System.Net;
using System.Net.Http;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Masters;

/// <summary>Setting up a party through the writer the party setup window holds.</summary>
public sealed class PartySetupWriterTests
{
    private static readonly Guid PartyId = Guid.Parse("3c2b1a09-8f7e-4d6c-b5a4-93827160f5e4");
    private static readonly Guid ContactId = Guid.Parse("7d6c5b4a-3928-4170-a6b5-c4d3e2f10a9b");
    /// <summary>
    /// The contact's last field is null! on purpose, so a missing value must still serialise.
    /// </summary>
    private static readonly NewPartyContact Contact = new(ContactId, "Asha Rao", "Buyer", "+91 98450 00000", null!);

    [Fact]
    public async Task CreatesAPartyThenItsAddressAndContact()
    {
        // Every post gets the same Created answer; only the order and the bodies of the requests
        // are checked.
        var cell = new CellStub(_ => CellStub.Reply(HttpStatusCode.Created, $$"""{"partyId":"{{PartyId}}"}"""));
        var writer = new PartySetupWriter(cell.Client());
        var addressId = Guid.NewGuid();

        // The party's id is chosen here by the client and sent with it.
        var party = await writer.CreateAsync(new NewParty(PartyId, "ACME", "Acme Motors LLP", null!, true, false,
            "AAAFA1234A", new DateOnly(2025, 4, 1)));
        var address = await writer.AddAddressAsync(PartyId, new NewPartyAddress(addressId, "billing", "12 MG Road",
            null, "Bengaluru", "29", "560001", "IN", true));
        var contact = await writer.AddContactAsync(PartyId, Contact);

        Assert.Equal(PartyId, party.Value!.PartyId);
        Assert.True(address.Ok && contact.Ok);
        Assert.Equal(
        [
            "/api/v1/masters/parties",
            $"/api/v1/masters/parties/{PartyId}/addresses",
            $"/api/v1/masters/parties/{PartyId}/contacts",
        ], cell.Requests.Select(request => request.Path));
        Assert.All(cell.Requests, request => Assert.Equal(HttpMethod.Post, request.Method));
        Assert.Contains("\"partyCode\":\"ACME\",\"legalName\":\"Acme Motors LLP\"", cell.Requests[0].Body);
        Assert.Contains("\"stateCode\":\"29\",\"pincode\":\"560001\",\"country\":\"IN\",\"isDefault\":true", cell.Requests[1].Body);
        Assert.Contains($"\"contactId\":\"{ContactId}\",\"name\":\"Asha Rao\"", cell.Requests[2].Body);
    }

    /// <summary>A post whose answer was lost is a success only when the party read holds that very contact.</summary>
    [Theory]
    [InlineData(HttpStatusCode.UnprocessableEntity, "Asha Rao", true)]
    [InlineData(HttpStatusCode.UnprocessableEntity, "Asha R.", false)]
    [InlineData(HttpStatusCode.Conflict, "Asha Rao", false)]
    public async Task ALostContactPostIsRecognisedOnlyFromTheSameContact(HttpStatusCode refusal, string savedName, bool saved)
    {
        // Posts are refused, and the party read returns a contact with the same id whose name
        // varies by row.
        var cell = new CellStub(request => request.Method == HttpMethod.Post
            ? CellStub.Problem(refusal, "masters_contact_exists")
            : CellStub.Reply(HttpStatusCode.OK, $$"""
                {"partyId":"{{PartyId}}","partyCode":"ACME","isCustomer":true,"isSupplier":false,"state":"active",
                 "registrations":[],"addresses":[],
                 "contacts":[{"contactId":"{{ContactId}}","name":"{{savedName}}","role":"Buyer","phone":"+91 98450 00000","state":"active"}]}
                """));

        // The post is refused with 422 and masters_contact_exists. It counts as saved only when
        // the re-read party holds this contact under the same name. A 409 is never treated as
        // saved, even when the contact matches.
        var result = await new PartySetupWriter(cell.Client()).AddContactAsync(PartyId, Contact);

        Assert.Equal(saved, result.Ok);
        // When the contact is not recognised, the cell's own code is passed back rather than
        // replaced.
        Assert.Equal(saved ? null : "masters_contact_exists", result.Failure?.Code);
    }
}
