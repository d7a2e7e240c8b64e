/*
 * Sends each party write command as JSON through the shared CellClient. If the post fails with a
 * transport error or a 422, it makes one read of the party to decide whether to report success.
 * The four public writers differ only in their route, their command and a predicate over the read
 * Party. All of them pass through SaveAsync, which handles the post, the fallback read and the
 * choice of result. The receipt is built from ids the caller already holds, so it needs nothing
 * from a response that was lost.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// Mutations of the business party slice of the first business setup: the operator enters a
/// business party once and amends it later. When a post fails without a status or with 422
/// (for example a redelivered create whose response was lost), this writer re-reads the party
/// and, when the posted element is already present, returns the success receipt.
/// </summary>
public sealed class PartySetupWriter(CellClient client)
{
    /// <summary><c>GET /api/v1/masters/parties/{id}</c> — the retry-recognition read.</summary>
    public Task<CellResult<Party>> ReadAsync(Guid partyId, CancellationToken cancellationToken = default) =>
        client.GetAsync<Party>($"api/v1/masters/parties/{partyId:D}", cancellationToken);

    /// <summary>
    /// The match needs a non-null current revision and checks every posted field, not just the id.
    /// A party that already exists under this id but holds different data therefore keeps the
    /// original failure.
    /// </summary>
    public Task<CellResult<PartyCreated>> CreateAsync(NewParty party, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(party);
        return SaveAsync(
            "api/v1/masters/parties",
            party.PartyId,
            party,
            saved => saved.PartyId == party.PartyId
                && saved.PartyCode == party.PartyCode
                && saved.IsCustomer == party.IsCustomer
                && saved.IsSupplier == party.IsSupplier
                && saved.Pan == party.Pan
                && saved.CurrentRevision is { } revision
                && revision.LegalName == party.LegalName
                && revision.TradeName == party.TradeName
                && revision.ValidFrom == party.ValidFrom,
            new PartyCreated(party.PartyId),
            cancellationToken);
    }

    /// <summary>
    /// Recognition needs an address with this id whose fields all equal the posted ones and whose
    /// state is "active". An address with the right id but any other state is not treated as
    /// success.
    /// </summary>
    public Task<CellResult<PartyAddressCreated>> AddAddressAsync(
        Guid partyId, NewPartyAddress address, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(address);
        return SaveAsync(
            $"api/v1/masters/parties/{partyId:D}/addresses",
            partyId,
            address,
            saved => saved.Addresses.Any(value => value.AddressId == address.AddressId
                && value.Kind == address.Kind
                && value.Line1 == address.Line1
                && value.Line2 == address.Line2
                && value.City == address.City
                && value.StateCode == address.StateCode
                && value.Pincode == address.Pincode
                && value.Country == address.Country
                && value.IsDefault == address.IsDefault
                && value.State == "active"),
            new PartyAddressCreated(address.AddressId),
            cancellationToken);
    }

    /// <summary>
    /// Registrations follow the same pattern, keyed by RegistrationId. The GSTIN, type, both names
    /// and the validity start must all match, and the status must be "active".
    /// </summary>
    public Task<CellResult<PartyRegistrationCreated>> AddRegistrationAsync(
        Guid partyId, NewPartyRegistration registration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(registration);
        return SaveAsync(
            $"api/v1/masters/parties/{partyId:D}/registrations",
            partyId,
            registration,
            saved => saved.Registrations.Any(value => value.RegistrationId == registration.RegistrationId
                && value.Gstin == registration.Gstin
                && value.RegistrationType == registration.RegistrationType
                && value.LegalName == registration.LegalName
                && value.TradeName == registration.TradeName
                && value.ValidFrom == registration.ValidFrom
                && value.Status == "active"),
            new PartyRegistrationCreated(registration.RegistrationId),
            cancellationToken);
    }

    /// <summary>
    /// A contact counts as already saved only when its id, name, role, phone and email all match
    /// and its state is "active".
    /// </summary>
    public Task<CellResult<PartyContactCreated>> AddContactAsync(
        Guid partyId, NewPartyContact contact, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(contact);
        return SaveAsync(
            $"api/v1/masters/parties/{partyId:D}/contacts",
            partyId,
            contact,
            saved => saved.Contacts.Any(value => value.ContactId == contact.ContactId
                && value.Name == contact.Name
                && value.Role == contact.Role
                && value.Phone == contact.Phone
                && value.Email == contact.Email
                && value.State == "active"),
            new PartyContactCreated(contact.ContactId),
            cancellationToken);
    }

    private async Task<CellResult<TResult>> SaveAsync<TCommand, TResult>(
        string path,
        Guid partyId,
        TCommand command,
        Func<Party, bool> matches,
        TResult receipt,
        CancellationToken cancellationToken)
        where TResult : class
    {
        // The command is serialized with the shared CellClient.Json options before the POST is
        // sent.
        var result = await client
            .SendAsync<TResult>(HttpMethod.Post, path, JsonSerializer.Serialize(command, CellClient.Json), cancellationToken);
        // Success passes straight through, and so does any failure other than transport or 422. A
        // failed result with a null Failure also returns here, because a null status matches
        // neither case.
        if (result.Ok || result.Failure?.Status is not (FailureStatus.Transport or 422))
        {
            return result;
        }

        // A failed read or a party without the posted element leaves the write's fate unknown:
        // the original failure is surfaced unchanged.
        var read = await ReadAsync(partyId, cancellationToken);
        // The id comparison rejects a read that returned some other party. Only when it and the
        // predicate both hold is the caller-built receipt returned with a null failure; otherwise
        // the post's own result is returned.
        return read.Ok && read.Value.PartyId == partyId && matches(read.Value)
            ? new CellResult<TResult>(receipt, null)
            : result;
    }
}
