/*
 * Drives a two-stage setup: a create form that sends a new party once, then detail forms that add
 * addresses, GST registrations and contacts under the known party identity. Every server call goes
 * through RunAsync, which allows one call at a time, disables the forms and passes a token that is
 * cancelled when the window closes. After a save the server accepts, Accept raises Saved, then
 * ReloadAsync reads the party back and RenderParty redraws the summary, so the screen shows server
 * state rather than the typed input. Closing is refused while a save runs unless EndSession has
 * set the ended flag first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Party = Dalvodor.Windows.ClientGate.Domain.Masters.Party;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Guided desk setup for one business master party: the party itself, then its addresses,
/// tax registrations and contacts. Each save is followed by a refresh from the server.
/// </summary>
public partial class PartySetupWindow : Window
{
    /// <summary>
    /// Kept static so RenderParty can map a stored kind code back to its label; a stored code not
    /// in this list is shown as the raw code.
    /// </summary>
    private static readonly Choice[] AddressKinds =
    [
        new("billing", "Billing address"),
        new("shipping", "Shipping address"),
        new("registered", "Registered office"),
    ];

    private readonly PartySetupWriter writer;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Fixed for the window's lifetime, so retrying a failed create sends the same identity again.
    /// </summary>
    private readonly Guid newPartyId = Guid.NewGuid();
    private Guid? partyId;
    /// <summary>
    /// Each detail identity is replaced only after an accepted save, so retrying a failed save
    /// reuses its identity while the next new entry gets a fresh one.
    /// </summary>
    private Guid addressId = Guid.NewGuid();
    private Guid registrationId = Guid.NewGuid();
    private Guid contactId = Guid.NewGuid();
    /// <summary>
    /// busy stops a second writer call from starting; ended is set on Closed or by EndSession and
    /// makes late results be ignored.
    /// </summary>
    private bool busy, ended;

    public PartySetupWindow(PartySetupWriter writer, Party? party = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        InitializeComponent();
        EffectiveInput.SelectedDate = DateTime.Today;
        RegistrationDate.SelectedDate = DateTime.Today;
        AddressKind.ItemsSource = AddressKinds;
        StateInput.ItemsSource = IndianSiteStates.All;
        RegistrationType.ItemsSource = new[]
        {
            new Choice("regular", "Regular"), new Choice("composition", "Composition scheme"),
            new Choice("sez", "SEZ unit or developer"), new Choice("casual", "Casual taxable person"),
            new Choice("non-resident", "Non-resident taxable person"), new Choice("uin", "UN body or embassy (UIN)"),
            new Choice("tds", "TDS deductor"), new Choice("tcs", "TCS collector (e-commerce)"),
            new Choice("isd", "Input service distributor"),
        };
        // An existing party skips the create form, because RenderParty sets partyId and shows the
        // detail cards.
        if (party is not null)
        {
            RenderParty(party);
        }
        // EndSession sets ended before calling Close, so only its close gets through while a save
        // is running.
        Closing += (_, e) =>
        {
            if (busy && !ended)
            {
                e.Cancel = true;
                StatusText.Text = "A save is in progress. Please wait for its result before closing.";
            }
        };
        // ended is set before cancelling, so the OperationCanceledException filter in RunAsync
        // swallows the cancelled call instead of letting it escape.
        Closed += (_, _) =>
        {
            ended = true;
            lifetime.Cancel();
            lifetime.Dispose();
        };
    }

    /// <summary>Raised after each save the server accepted.</summary>
    public event EventHandler? Saved;

    /// <summary>Gets the identity of the party being set up, once it is known.</summary>
    public Guid? PartyId { get => partyId; }

    /// <summary>Ends the session and closes the window, even while a save is in progress.</summary>
    public void EndSession()
    {
        ended = true;
        Close();
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null; otherwise the text is trimmed, so "  ab " gives
    /// "ab".
    /// </summary>
    private static string? Optional(TextBox input) => string.IsNullOrWhiteSpace(input.Text) ? null : input.Text.Trim();
    private void OnDone(object sender, RoutedEventArgs e) => Close();

    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        // Once a party identity is known, a second create click does nothing.
        if (partyId is not null) { return; }
        var code = Optional(CodeInput);
        var name = Optional(NameInput);
        var effective = EffectiveInput.SelectedDate;
        // At least one of customer or supplier must be ticked.
        if (code is null || name is null || effective is not DateTime date
            || CustomerInput.IsChecked != true && SupplierInput.IsChecked != true)
        {
            StatusText.Text = "Enter a code, legal name and effective date, and choose customer, supplier or both.";
            return;
        }
        var command = new NewParty(newPartyId, code.ToUpperInvariant(), name, Optional(TradeInput),
            CustomerInput.IsChecked == true, SupplierInput.IsChecked == true,
            Optional(PanInput)?.ToUpperInvariant(), DateOnly.FromDateTime(date));
        await RunAsync(async token =>
        {
            var result = await writer.CreateAsync(command, token);
            // partyId is recorded as soon as the server succeeds, even if the window has ended, so
            // PartyId still reports the created party.
            if (result.Ok) { partyId = result.Value.PartyId; }
            if (!Accept(result, "Business saved.")) { return; }
            Heading.Text = name;
            CreateCard.Visibility = Visibility.Collapsed;
            DetailsCards.Visibility = Visibility.Visible;
            // The message Accept just wrote is passed on so the refresh text extends it instead of
            // replacing it.
            await ReloadAsync(token, StatusText.Text);
        });
    }

    private async void OnAddress(object sender, RoutedEventArgs e)
    {
        if (partyId is not Guid id) { return; }
        // The PIN must be six digits with a non-zero first digit: "560001" passes, "060001" fails
        // on its first character and "56000A" fails the digit check.
        if (AddressKind.SelectedItem is not Choice choice || Optional(Line1Input) is not string line1
            || Optional(CityInput) is not string city || StateInput.SelectedItem is not SiteState state
            || Optional(PinInput) is not { Length: 6 } pin || pin[0] is < '1' or > '9'
            || pin.Any(character => character is < '0' or > '9'))
        {
            StatusText.Text = "Choose an address type and state, and enter the street, city and a six-digit PIN code.";
            return;
        }
        var kind = choice.Code;
        var command = new NewPartyAddress(addressId, kind, line1, Optional(Line2Input), city, state.Code, pin,
            "IN", DefaultAddress.IsChecked == true);
        await RunAsync(async token =>
        {
            var result = await writer.AddAddressAsync(id, command, token);
            if (!Accept(result, "Address saved.")) { return; }
            // Fields are cleared only after success, so a rejected save leaves the input in place
            // for a retry; the kind and state selections are kept either way.
            addressId = Guid.NewGuid();
            Line1Input.Clear(); Line2Input.Clear(); CityInput.Clear(); PinInput.Clear();
            DefaultAddress.IsChecked = false;
            await ReloadAsync(token, StatusText.Text);
        });
    }

    private async void OnRegistration(object sender, RoutedEventArgs e)
    {
        if (partyId is not Guid id) { return; }
        var gstin = Optional(GstinInput);
        // The GSTIN is checked for length only, here 15 characters after trimming, and is
        // upper-cased before it is sent.
        if (gstin is not { Length: 15 } || RegistrationType.SelectedItem is not Choice choice
            || choice.Code is not string type || RegistrationDate.SelectedDate is not DateTime date)
        {
            StatusText.Text = "Enter the 15-character GSTIN, registration type and effective date.";
            return;
        }
        var command = new NewPartyRegistration(registrationId, gstin.ToUpperInvariant(), type,
            Optional(RegisteredNameInput), Optional(RegisteredTradeInput), DateOnly.FromDateTime(date));
        await RunAsync(async token =>
        {
            var result = await writer.AddRegistrationAsync(id, command, token);
            if (!Accept(result, "Registration saved.")) { return; }
            registrationId = Guid.NewGuid();
            GstinInput.Clear(); RegisteredNameInput.Clear(); RegisteredTradeInput.Clear();
            await ReloadAsync(token, StatusText.Text);
        });
    }

    private async void OnContact(object sender, RoutedEventArgs e)
    {
        if (partyId is not Guid id) { return; }
        var name = Optional(ContactName);
        if (name is null)
        {
            StatusText.Text = "Enter the contact's name and at least one phone number or email address.";
            return;
        }
        var phone = Optional(ContactPhone);
        var email = Optional(ContactEmail);
        // A contact needs a name plus a phone number, an email address or both.
        if (phone is null && email is null)
        {
            StatusText.Text = "Enter the contact's name and at least one phone number or email address.";
            return;
        }
        var command = new NewPartyContact(contactId, name, Optional(ContactRole), phone, email);
        await RunAsync(async token =>
        {
            var result = await writer.AddContactAsync(id, command, token);
            if (!Accept(result, "Contact saved.")) { return; }
            contactId = Guid.NewGuid();
            ContactName.Clear(); ContactRole.Clear(); ContactPhone.Clear(); ContactEmail.Clear();
            await ReloadAsync(token, StatusText.Text);
        });
    }

    /// <summary>
    /// Runs through RunAsync so a refresh cannot overlap a save; with no saved message it shows the
    /// plain refresh text.
    /// </summary>
    private async void OnRefresh(object sender, RoutedEventArgs e) => await RunAsync(token => ReloadAsync(token));

    /// <summary>Runs one writer call at a time while the forms are disabled.</summary>
    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // A click while another call is running, or after the window has ended, is dropped without
        // any message.
        if (busy || ended) { return; }
        busy = true; Forms.IsEnabled = false; StatusText.Text = "Saving and checking the server…";
        // Only cancellations after the window has ended are swallowed; other exceptions leave
        // RunAsync and reach the async void handler that called it.
        try { await action(lifetime.Token); }
        catch (OperationCanceledException) when (ended) { }
        finally { busy = false; if (!ended) { Forms.IsEnabled = true; } }
    }

    private bool Accept<T>(CellResult<T> result, string message) where T : class
    {
        // After the session ends, nothing is reported and false is returned so the caller skips
        // its follow-up steps.
        if (ended) { return false; }
        // A failure with no detail leaves an empty gap in the message.
        StatusText.Text = result.Ok ? message : "Not saved: " + result.Failure?.Detail + " You can try again with the same details.";
        if (result.Ok) { Saved?.Invoke(this, EventArgs.Empty); }
        return result.Ok;
    }

    private async Task ReloadAsync(CancellationToken token, string? saved = null)
    {
        if (partyId is not Guid id) { return; }
        var result = await writer.ReadAsync(id, token);
        // Checked again after the await because the window may have closed while the read was
        // running.
        if (ended) { return; }
        if (result.Ok)
        {
            RenderParty(result.Value);
            StatusText.Text = saved is null ? "Saved details refreshed from the server."
                : saved + " It is listed under Saved details at the top.";
        }
        else
        {
            StatusText.Text = "The saved details could not be refreshed: " + result.Failure?.Detail + ". Use Refresh saved details to check again.";
        }
    }

    private void RenderParty(Party party)
    {
        partyId = party.PartyId;
        Heading.Text = party.CurrentRevision?.LegalName ?? party.PartyCode;
        CreateCard.Visibility = Visibility.Collapsed;
        DetailsCards.Visibility = Visibility.Visible;
        // Detail forms stay editable only when the party state is "active"; otherwise the summary
        // is still shown but the forms are disabled.
        DetailsCards.IsEnabled = party.State == "active";
        var lines = new List<string>
        {
            party.PartyCode + " · " + (party.IsCustomer && party.IsSupplier ? "Customer and supplier" : party.IsCustomer ? "Customer" : "Supplier"),
        };
        lines.AddRange(party.Addresses.Select(value =>
            (Array.Find(AddressKinds, choice => choice.Code == value.Kind)?.Label ?? value.Kind) + ": " + value.OneLine));
        lines.AddRange(party.Registrations.Select(value => "GSTIN: " + value.Gstin + " · " + value.Status));
        lines.AddRange(party.Contacts.Select(value =>
            "Contact: " + string.Join(" · ", new[] { value.Name, value.Phone, value.Email }
                .Where(part => !string.IsNullOrWhiteSpace(part)))));
        // Entries are separated by a blank line.
        SavedDetails.Text = string.Join(Environment.NewLine + Environment.NewLine, lines);
    }
}

internal sealed record Choice(string Code, string Label)
{
    /// <summary>
    /// Returning Label makes the combo boxes bound to Choice arrays show the label rather than the
    /// record's default text.
    /// </summary>
    public override string ToString() => Label;
}
