/*
 * A WPF control that drives first-company setup: it creates the legal company, adds assembly
 * sites, edits site addresses and adds warehouses. Bind is the entry point and receives the
 * writer, which is null while signed out. From the principal it works out which forms may be used,
 * then starts reloads of the site and warehouse lists. Each save handler sets busy, awaits the
 * writer and then clears busy. It touches results only if the same writer is still bound. After a
 * successful save it draws a fresh pending id, clears the inputs, reloads and raises an event.
 * UpdateControls turns the shared flags into enabled states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Setup;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// First-company setup: the legal company, its assembly sites, site addresses
/// and warehouses, each available only to a signed-in user with write access.
/// </summary>
public partial class CompanySetupView : UserControl
{
	private CompanySetupWriter? writer;
	/// <summary>
	/// Retries after a failed save send the same id. A new id is drawn only after the save
	/// succeeds.
	/// </summary>
	private Guid pendingId = Guid.NewGuid();
	private Guid pendingSiteId = Guid.NewGuid();
	private Guid pendingWarehouseId = Guid.NewGuid();
	/// <summary>
	/// busy stops a second write or reload from starting while one is awaited. The can flags are
	/// set only in Bind.
	/// </summary>
	private bool busy, canCreate, canCreateSite, canCreateWarehouse;

	public CompanySetupView()
	{
		InitializeComponent();
		// States are sorted by display name using the current culture's string ordering.
		SiteState.ItemsSource = IndianSiteStates.All.OrderBy(state => state.Name, StringComparer.CurrentCulture).ToList();
	}
	public event EventHandler? CompanyCreated, SiteCreated, WarehouseCreated, SiteAddressChanged;

	public event EventHandler? SignInRequested;

	/// <summary>
	/// Enables or disables the sign-in button on the setup card.
	/// </summary>
	public void SetSignInEnabled(bool enabled) => SetupSignInButton.IsEnabled = enabled;

	private void OnSignIn(object sender, RoutedEventArgs e) => SignInRequested?.Invoke(this, EventArgs.Empty);

	public void Bind(
		CompanySetupWriter? source,
		Principal principal,
		IReadOnlyList<LegalEntity> entities)
	{
		writer = source;
		SignInCard.Visibility = source is null ? Visibility.Visible : Visibility.Collapsed;
		// Company creation checks a different permission from site and warehouse creation. A site
		// also needs at least one company to attach to.
		canCreate = source is not null && principal.Can("ledger.masters.write");
		canCreateSite = source is not null && principal.Can("masters.write") && entities.Count > 0;
		canCreateWarehouse = source is not null && principal.Can("masters.write");
		// The previous selection's id is read before ItemsSource is replaced. If that id is still
		// present it is kept. Otherwise a single company is auto-selected, and with two or more
		// companies and no match nothing is selected.
		var selected = (SiteCompany.SelectedItem as LegalEntity)?.LegalEntityId;
		SiteCompany.ItemsSource = entities;
		SiteCompany.SelectedItem = entities.FirstOrDefault(entity =>
				entity.LegalEntityId == selected) ??
			(entities.Count == 1 ? entities[0] : null);
		// UpdateControls runs here before the reloads finish. The address and warehouse forms stay
		// disabled until their site lists fill.
		UpdateControls();
		Companies.Text = entities.Count == 0
			? source is null
				? "Your companies will appear here after sign-in."
				: "Add the first company for this workspace."
			: string.Join(Environment.NewLine,
				entities.Select(entity => entity.EntityName));
		// While signed out, the site lists are emptied and the method returns before any reload
		// starts.
		if (source is null)
		{
			Notice.Text = "Sign in to begin your company setup.";
			Sites.Text = "Sign in to view assembly sites.";
			SiteNotice.Text = "";
			AddressSite.ItemsSource = null;
			WarehouseSite.ItemsSource = null;
			Warehouses.Text = "Sign in to view warehouses.";
			WarehouseNotice.Text = "";
			return;
		}
		// Only the sign-in prompt is cleared, so a notice left by an earlier save stays visible.
		if (Notice.Text == "Sign in to begin your company setup.")
			Notice.Text = "";
		if (!canCreate)
			Notice.Text =
				"Your account can view this setup. Ask your administrator for access to add a company.";
		SiteNotice.Text = entities.Count == 0
			? "Add your company first, then add its assembly site."
			: "";
		// Both reloads run without being awaited. Each one discards its result if Bind has since
		// installed a different writer.
		_ = ReloadSitesAsync(source);
		_ = ReloadWarehousesAsync(source);
	}

	private async void OnCreate(object sender, RoutedEventArgs e)
	{
		if (busy || !canCreate) return;
		var source = writer;
		if (source is null || string.IsNullOrWhiteSpace(LegalName.Text))
		{
			Notice.Text = "Enter the company's registered legal name.";
			return;
		}
		busy = true;
		UpdateControls();
		// busy is cleared and controls are re-enabled before the writer check below, so the form
		// recovers even when the result is dropped.
		var result = await source.CreateAsync(pendingId, LegalName.Text.Trim());
		busy = false;
		UpdateControls();
		// If Bind swapped the writer during the await, this result belongs to the old session and
		// is ignored.
		if (source != writer) return;
		if (!result.Ok)
		{
			Notice.Text = result.Failure?.Detail ??
				"The company could not be saved. Refresh and try again.";
			return;
		}
		pendingId = Guid.NewGuid();
		LegalName.Text = "";
		Notice.Text =
			"Company saved. Add its assembly site below, then open Master data to add products.";
		CompanyCreated?.Invoke(this, EventArgs.Empty);
	}

	private async Task ReloadSitesAsync(CompanySetupWriter source)
	{
		var result = await source.ListSitesAsync();
		// A reload that finishes after the writer changed must not overwrite the new session's
		// lists.
		if (source != writer) return;
		// A site with SiteCode "A1", Name "Plant", Line1 "Road" and City "Town" shows "A1 ·
		// Plant", then on the next line "Road, Town". Blank parts are skipped, and a null Line1
		// shows the not-added suffix instead.
		Sites.Text = result.Ok
			? result.Value.Count == 0
				? "No assembly sites have been added yet."
				: string.Join(Environment.NewLine,
					result.Value.Select(site => site.SiteCode + " · " + site.Name +
						(site.Line1 is null ? " — address not added" :
							Environment.NewLine + string.Join(", ",
								new[] { site.Line1, site.Line2, site.City, site.Pincode }
									.Where(value => !string.IsNullOrWhiteSpace(value))))))
			: result.Failure?.Detail ?? "Assembly sites could not be loaded.";
		var selectedAddress = (AddressSite.SelectedItem as Site)?.SiteId;
		// Only active sites can be picked. If Value is null the dropdown is left with no items.
		AddressSite.ItemsSource = result.Value?.Where(site => site.State == "active").ToArray();
		// The earlier choice is restored by SiteId. Failing that, the only remaining item is
		// auto-selected.
		AddressSite.SelectedItem =
			result.Value?.FirstOrDefault(site => site.SiteId == selectedAddress) ??
			(AddressSite.Items.Count == 1 ? AddressSite.Items[0] : null);
		var selected = (WarehouseSite.SelectedItem as Site)?.SiteId;
		WarehouseSite.ItemsSource = result.Value?.Where(
			site => site.State == "active").ToArray();
		WarehouseSite.SelectedItem = result.Value?.FirstOrDefault(site => site.SiteId == selected) ??
			(WarehouseSite.Items.Count == 1 ? WarehouseSite.Items[0] : null);
		// Item counts just changed, and they gate the address and warehouse forms.
		UpdateControls();
	}

	private async Task ReloadWarehousesAsync(CompanySetupWriter source)
	{
		var result = await source.ListWarehousesAsync();
		if (source != writer) return;
		Warehouses.Text = result.Ok
			? result.Value.Count == 0
				? "No warehouses yet. Choose a site below to add a stock location."
				: string.Join(Environment.NewLine, result.Value.Select(warehouse =>
					warehouse.WarehouseCode + " · " + warehouse.Name))
			: result.Failure?.Detail ?? "Warehouses could not be loaded.";
	}
	/// <summary>
	/// Copies the selected site's saved address into the edit fields. A null selection blanks them
	/// all.
	/// </summary>
	private void OnAddressSiteChanged(object sender, SelectionChangedEventArgs e)
	{
		// The selection event can fire before the named fields are assigned.
		if (AddressLine1 is null) return;
		var site = AddressSite.SelectedItem as Site;
		AddressLine1.Text = site?.Line1 ?? "";
		AddressLine2.Text = site?.Line2 ?? "";
		AddressCity.Text = site?.City ?? "";
		AddressPincode.Text = site?.Pincode ?? "";
	}

	private async void OnSaveAddress(object sender, RoutedEventArgs e)
	{
		if (busy || !canCreateSite || writer is not { } source ||
			AddressSite.SelectedItem is not Site site) return;
		// Blank means no PIN code. Otherwise it must be six ASCII digits not starting with 0:
		// "110001" passes, while "012345" and "11000" are rejected.
		var pincode = Optional(AddressPincode.Text);
		if (pincode is not null &&
			(pincode.Length != 6 || pincode[0] == '0' || !pincode.All(char.IsAsciiDigit)))
		{
			SiteNotice.Text = "Enter a six-digit PIN code starting with 1–9.";
			return;
		}
		busy = true;
		UpdateControls();
		// The site's address as of the last reload is sent as the expected old value alongside the
		// new one. A "masters_address_changed" failure is reported with a prompt to reload first.
		var result = await source.UpdateSiteAddressAsync(site.SiteId,
			new(site.Line1, site.Line2, site.City, site.Pincode),
			new(Optional(AddressLine1.Text), Optional(AddressLine2.Text),
				Optional(AddressCity.Text), pincode));
		busy = false;
		UpdateControls();
		if (source != writer) return;
		if (!result.Ok)
		{
			SiteNotice.Text =
				result.Failure?.Code == "masters_address_changed"
					? "The address changed while you were editing. Use Reload saved addresses before saving again."
					: result.Failure?.Detail ?? "The address could not be saved. Try again.";
			return;
		}
		SiteNotice.Text = "Site address saved.";
		// The reload refreshes the snapshot used as the expected old address by the next save. The
		// event is raised only if the writer is still the same.
		await ReloadSitesAsync(source);
		if (source == writer) SiteAddressChanged?.Invoke(this, EventArgs.Empty);
	}

	private async void OnReloadAddresses(object sender, RoutedEventArgs e)
	{
		// Reloading sites refreshes both the address and warehouse site lists together with the
		// read-only listing.
		if (!busy && writer is { } source) await ReloadSitesAsync(source);
	}

	private async void OnRefreshLocations(object sender, RoutedEventArgs e)
	{
		if (busy || writer is not { } source) return;
		// Both lists are fetched at once. busy is not set, so the save buttons stay usable
		// meanwhile.
		await Task.WhenAll(ReloadSitesAsync(source), ReloadWarehousesAsync(source));
	}

	private async void OnCreateWarehouse(object sender, RoutedEventArgs e)
	{
		if (busy || !canCreateWarehouse || writer is not { } source) return;
		if (WarehouseSite.SelectedItem is not Site site ||
			string.IsNullOrWhiteSpace(WarehouseName.Text) ||
			string.IsNullOrWhiteSpace(WarehouseCode.Text))
		{
			WarehouseNotice.Text = "Choose a site and enter a warehouse name and code.";
			return;
		}
		busy = true;
		UpdateControls();
		// Code and name are trimmed here. The same pending id is reused on retry until this call
		// succeeds.
		var result = await source.CreateWarehouseAsync(new(pendingWarehouseId, site.SiteId,
			WarehouseCode.Text.Trim(), WarehouseName.Text.Trim()));
		busy = false;
		UpdateControls();
		if (source != writer) return;
		if (!result.Ok)
		{
			WarehouseNotice.Text = result.Failure?.Detail ?? "The warehouse could not be saved. Try again.";
			return;
		}
		pendingWarehouseId = Guid.NewGuid();
		// The chained assignment clears both inputs.
		WarehouseName.Text = WarehouseCode.Text = "";
		WarehouseNotice.Text = "Warehouse saved. It is available for receiving and moving stock.";
		await ReloadWarehousesAsync(source);
		if (source == writer) WarehouseCreated?.Invoke(this, EventArgs.Empty);
	}

	private async void OnCreateSite(object sender, RoutedEventArgs e)
	{
		if (busy || !canCreateSite || writer is not { } source) return;
		if (SiteCompany.SelectedItem is not LegalEntity entity ||
			SiteState.SelectedItem is not SiteState state ||
			string.IsNullOrWhiteSpace(SiteName.Text) || string.IsNullOrWhiteSpace(SiteCode.Text))
		{
			SiteNotice.Text = "Choose the company and state, and enter a site name and short code.";
			return;
		}
		var pincode = Optional(SitePincode.Text);
		if (pincode is not null &&
			(pincode.Length != 6 || pincode[0] == '0' || !pincode.All(char.IsAsciiDigit)))
		{
			SiteNotice.Text = "Enter a six-digit PIN code, or leave it blank for now.";
			return;
		}
		busy = true;
		UpdateControls();
		// SiteAddress fills the first address line and the second line is always sent as null.
		// State is sent by its code.
		var result = await source.CreateSiteAsync(new NewSetupSite(pendingSiteId,
			entity.LegalEntityId, SiteCode.Text.Trim(), SiteName.Text.Trim(), state.Code,
			Optional(SiteAddress.Text), null, Optional(SiteCity.Text), pincode));
		busy = false;
		UpdateControls();
		if (source != writer) return;
		if (!result.Ok)
		{
			SiteNotice.Text = result.Failure?.Detail ?? "The assembly site could not be saved. Try again.";
			return;
		}
		pendingSiteId = Guid.NewGuid();
		SiteName.Text = SiteCode.Text = SiteAddress.Text = SiteCity.Text = SitePincode.Text = "";
		SiteNotice.Text = "Assembly site saved. It is now available when you create a BOM.";
		await ReloadSitesAsync(source);
		if (source == writer) SiteCreated?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Turns whitespace-only input into null and trims everything else.
	/// </summary>
	private static string? Optional(string text) =>
		string.IsNullOrWhiteSpace(text) ? null : text.Trim();

	/// <summary>
	/// Called before and after every awaited save so the forms lock while busy.
	/// </summary>
	private void UpdateControls()
	{
		RefreshButton.IsEnabled = writer is not null && !busy;
		CreateButton.IsEnabled = canCreate && !busy;
		LegalName.IsEnabled = canCreate && !busy;
		SiteForm.IsEnabled = canCreateSite && !busy;
		AddressForm.IsEnabled = canCreateSite && AddressSite.Items.Count > 0 && !busy;
		WarehouseForm.IsEnabled = canCreateWarehouse && WarehouseSite.Items.Count > 0 && !busy;
	}
}
