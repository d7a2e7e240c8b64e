using System.IO;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Files;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Where a letterhead comes from: the legal-entity name and the office address,
/// printed above every sales document (Objective 24/25).
///
/// The legal name prefers the ledger's legal entity, else the name the caller carries;
/// the address is the document's site, else the entity's first active site; the GSTIN
/// is the one the caller passes. A gateway with no readers bound prints what it has
/// and leaves the rest out.
/// </summary>
public static class Letterheads
{
    private static ISalesReader? sales;
    private static IMastersReader? masters;
    private static ILedgerReader? ledger;
    private static IFilesReader? files;

    /// <summary>
    /// Points the helper at the live services the gateway is wired to, so every
    /// document prints its own letterhead (Objective 13.4). Nulls leave a reader
    /// unbound, as it is in a headless test.
    /// </summary>
    public static void Bind(
        ISalesReader? salesReader,
        IMastersReader? mastersReader,
        ILedgerReader? ledgerReader,
        IFilesReader? filesReader)
    {
        sales = salesReader;
        masters = mastersReader;
        ledger = ledgerReader;
        files = filesReader;
        // Decoded logos belong to the files reader bound before, so a new binding drops them;
        // otherwise a logo memoised as missing, or decoded from other storage, would outlive the
        // reader it came from.
        Logos.Clear();
    }

    /// <summary>True when printing against a live record.</summary>
    public static bool Live => sales is not null;

    /// <summary>The letterhead settings the record broadcasts, or null when unbound.</summary>
    public static async Task<PrintSettings?> ReadSettingsAsync(Guid legalEntityId)
    {
        if (sales is null) return null;
        var result = await sales.GetPrintSettingsAsync(legalEntityId);
        // A failed read is treated like an unbound reader, so the letterhead prints without
        // settings instead of failing.
        return result.Ok ? result.Value : null;
    }

    /// <summary>
    /// Saves one entity's letterhead to the record, so every station broadcasts it.
    /// Sales administrators only — the record refuses anyone else.
    /// </summary>
    public static Task<CellResult<PrintSettings>>? SaveSettingsAsync(PrintSettings settings)
        => sales?.SetPrintSettingsAsync(settings);

    /// <summary>
    /// The letterhead read live from the masters and ledger services (Objective
    /// 13.4): the entity's legal name and the site's address, the GSTIN passed in,
    /// the entity's printing settings, and — when one was saved — its logo from
    /// Files; else no logo at all.
    /// </summary>
    public static async Task<Letterhead> ReadAsync(
        Guid legalEntityId, Guid? siteId = null, string? gstin = null, string? companyName = null)
    {
        var name = companyName;
        // The name stays `companyName` when the ledger is unbound, the call fails, or the entity
        // is not in the list.
        if (ledger is not null
            && await ledger.ListLegalEntitiesAsync() is { Ok: true, Value: { } entities }
            && entities.FirstOrDefault(entity => entity.LegalEntityId == legalEntityId) is { } entity)
            name = entity.EntityName;

        var address = new List<string>();
        if (masters is not null
            && await masters.ListSitesAsync() is { Ok: true, Value: { } sites }
            && (sites.FirstOrDefault(site => site.SiteId == siteId)
                ?? sites.FirstOrDefault(site => site.LegalEntityId == legalEntityId && site.State == "active")) is { } site)
            address.AddRange(SiteLines(site));

        var settings = await ReadSettingsAsync(legalEntityId);
        // With no saved logo file id, Files is never asked.
        var logo = settings?.LogoFileId is { } fileId ? await LogoAsync(fileId) : null;

        return new Letterhead(
            name,
            address,
            gstin,
            settings?.Phone,
            settings?.Email,
            logo,
            PaymentLines(settings),
            settings?.InvoiceTerms,
            settings?.PurchaseTerms);
    }

    /// <summary>
    /// The format Masters' own address lines use — city + pincode joined by " – ",
    /// then the "Name (Code)" state (Sales UX Spec §12.2) — so a fellow site and a
    /// one-off address print exactly as their master screens show them.
    /// </summary>
    public static IReadOnlyList<string> SiteLines(Site site)
    {
        ArgumentNullException.ThrowIfNull(site);
        var lines = new List<string>();
        // Blank or whitespace address lines are dropped rather than printed as empty rows.
        lines.AddRange(new[] { site.Line1, site.Line2 }.Where(line => !string.IsNullOrWhiteSpace(line)));
        // Missing parts leave the separator out. For example, City "Pune" with Pincode "411001"
        // gives "Pune – 411001", and City alone gives "Pune".
        var cityLine = string.Join(" – ", new[] { site.City, site.Pincode }.Where(part => !string.IsNullOrWhiteSpace(part)));
        // The city line is skipped only when both city and pincode are blank.
        if (cityLine.Length > 0) lines.Add(cityLine);
        // The state line is always printed, even when every other line is blank.
        lines.Add($"{SalesWords.StateName(site.StateCode)} ({site.StateCode})");
        return lines;
    }

    /// <summary>
    /// A one-off PartyAddress's lines, in Masters' own layout (Sales UX Spec §12.2),
    /// so it prints exactly as Masters' Parties grid shows it.
    /// </summary>
    public static IReadOnlyList<string> AddressLines(PartyAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        return
        [
            address.Line1,
            .. string.IsNullOrWhiteSpace(address.Line2) ? [] : new[] { address.Line2! },
            $"{address.City} – {address.Pincode}",
            $"{SalesWords.StateName(address.StateCode)} ({address.StateCode})",
        ];
    }

    /// <summary>The Masters party, read live; null when the record does not answer (Objective 13.4).</summary>
    public static async Task<Domain.Masters.Party?> PartyAsync(Guid partyId) =>
        masters is not null
        && await masters.GetPartyAsync(partyId) is { Ok: true, Value: { } party }
            ? party : null;

    /// <summary>One Masters store, read live to find its site; null when unknown (Objective 13.4).</summary>
    public static async Task<Site?> StoreSiteAsync(Guid siteId) =>
        masters is not null
        && await masters.ListSitesAsync() is { Ok: true, Value: { } sites }
            ? sites.FirstOrDefault(site => site.SiteId == siteId) : null;

    /// <summary>A Masters warehouse's own site — its store's site, where stock and
    /// pricing settle (Objective 13.4); null when unknown.</summary>
    public static async Task<Guid?> SiteOfStoreAsync(Guid warehouseId) =>
        masters is not null
        && await masters.ListWarehousesAsync(null) is { Ok: true, Value: { } stores }
            ? stores.FirstOrDefault(store => store.WarehouseId == warehouseId)?.SiteId : null;

    /// <summary>A Masters warehouse by its code, with its own site (Objective 13.4);
    /// null when no warehouse carries the code.</summary>
    public static async Task<(Domain.Masters.Warehouse Store, Site? Site)?> StoreAsync(string warehouseCode)
    {
        if (masters is null) return null;
        if (await masters.ListWarehousesAsync(null) is not { Ok: true, Value: { } stores }
            || stores.FirstOrDefault(store => store.WarehouseCode == warehouseCode) is not { } found)
            return null;
        var site = await masters.ListSitesAsync() is { Ok: true, Value: { } sites }
            ? sites.FirstOrDefault(site => site.SiteId == found.SiteId) : null;
        return (found, site);
    }

    /// <summary>
    /// The number the ledger settled a posted document under, with its date and
    /// series prefix, read live from the ledger service (Objective 13.4); null
    /// when the ledger does not answer or the working copy is not (yet) posted.
    /// </summary>
    public static async Task<(long Number, DateOnly Date, string? SeriesPrefix, long? CrossReferenceMinor)?> PostedNoteAsync(
        Guid legalEntityId, Guid draftId, string voucherType, DateOnly from)
    {
        if (ledger is null) return null;
        string? cursor = null;
        // Scans at most 10 pages of 200 vouchers, 2000 in all. A draft posted beyond that window
        // reads as not posted, the same null as a silent ledger.
        for (var page = 0; page < 10; page++)
        {
            var result = await ledger.ListVouchersAsync(
                legalEntityId,
                new VoucherFilter(VoucherType: voucherType, From: from, Limit: 200, Cursor: cursor));
            if (!result.Ok || result.Value is not { } list) return null;
            // A voucher for the draft that has no fiscal number yet does not match, so the scan
            // moves on to later pages rather than returning it.
            if (list.Items.FirstOrDefault(voucher => voucher.DraftId == draftId) is { FiscalNumber: { } number } posted)
            {
                // The series lookup is a second ledger call. If it fails, the number and date
                // still come back, with a null prefix.
                var series = posted.SeriesId is { } seriesId
                    ? (await SeriesAsync(legalEntityId)).FirstOrDefault(series => series.SeriesId == seriesId)
                    : null;
                return (number, posted.BusinessDate, series?.SeriesPrefix, posted.SettleableAmountMinor);
            }
            // The last page ends the scan, so a draft with no matching voucher returns null
            // without using up all ten pages.
            if (list.NextCursor is null) return null;
            cursor = list.NextCursor;
        }
        return null;
    }

    /// <summary>The entity's document series, live (Objective 13.4); empty when offline.</summary>
    public static async Task<IReadOnlyList<LedgerSeries>> SeriesAsync(Guid legalEntityId) =>
        ledger is not null
        && await ledger.ListSeriesAsync(legalEntityId) is { Ok: true, Value: { } series }
            ? series
            : Array.Empty<LedgerSeries>();

    /// <summary>
    /// The entity's GSTIN registered in one state (Objective 13.4/24): the GSTIN of
    /// the first series whose GSTIN carries the state code, invoice series first,
    /// newest fiscal year first; null when the entity has no GSTIN for that state.
    /// </summary>
    public static async Task<string?> GstinInStateAsync(Guid legalEntityId, string stateCode) =>
        (await SeriesAsync(legalEntityId))
        .Where(series => series.Gstin is { Length: 15 } gstin && gstin.StartsWith(stateCode, StringComparison.Ordinal))
        .OrderBy(series => series.DocumentClass != "invoice")
        .ThenByDescending(series => series.FiscalYearStartYear)
        .Select(series => series.Gstin)
        .FirstOrDefault();

    /// <summary>
    /// The "Bill To"/"Ship To" block of one sales document (Master Data Ch 29.5):
    /// Masters' current-revision legal name, the party's default active address
    /// in the format above — else any active address, else the legal name alone —
    /// and its active GSTIN registration. Null when the record does not answer:
    /// the document then prints the heading over the carried party only.
    /// </summary>
    public static async Task<PrintedParty?> PartyBlockAsync(string heading, Guid partyId, string? fallbackName)
    {
        if (await PartyAsync(partyId) is not { } party) return null;
        var address = party.Addresses.FirstOrDefault(address => address.IsDefault && address.State == "active")
            ?? party.Addresses.FirstOrDefault(address => address.State == "active");
        // With no active address, the block can still carry the GSTIN line below, or only the
        // name.
        var lines = address is null ? [] : AddressLines(address).ToList();
        if (party.Registrations.FirstOrDefault(registration => registration.Status == "active") is { } registration)
            lines.Add($"GSTIN {registration.Gstin}");
        // The legal name comes from the current revision; `fallbackName` is used only when there
        // is no current revision.
        return new PrintedParty(heading, party.CurrentRevision?.LegalName ?? fallbackName, lines);
    }

    /// <summary>
    /// The entity's printed payment block — bank, account, IFSC, UPI — one line per
    /// saved value. Empty when nothing is saved (Objective 13.4).
    /// </summary>
    public static IReadOnlyList<string> PaymentLines(PrintSettings? settings)
    {
        if (settings is null) return [];
        var lines = new List<string>();
        if (settings.BankName is { } bank)
            lines.Add(settings.BankBranch is { } branch ? $"{bank}, {branch}" : bank);
        if (settings.BankAccountName is { } holder) lines.Add($"Account name {holder}");
        if (settings.BankAccountNumber is { } account)
            lines.Add(settings.BankIfsc is { } ifsc ? $"Account {account}   IFSC {ifsc}" : $"Account {account}");
        else if (settings.BankIfsc is { } ifsc) lines.Add($"IFSC {ifsc}");
        if (settings.UpiId is { } upi) lines.Add($"UPI {upi}");
        return lines;
    }

    /// <summary>
    /// The picture files the gateway offers the letterhead to choose from —
    /// image-typed, sorted by name — read live from the Files service (Objective
    /// 13.4). Empty when there is nothing to offer.
    /// </summary>
    public static async Task<IReadOnlyList<StoredFile>> PicturesAsync()
    {
        FileListing? listing = null;
        if (files is not null
            && await files.ListAsync(false) is { Ok: true, Value: { } read })
            listing = read;
        if (listing is null) return Array.Empty<StoredFile>();

        var pictures = new List<StoredFile>();
        pictures.AddRange(listing.Files
            .Where(file => file.ContentType is "image/png" or "image/jpeg" or "image/bmp" or "image/gif")
            .OrderBy(file => file.Name, StringComparer.CurrentCultureIgnoreCase));
        return pictures;
    }

    /// <summary>One memoised decode of a logo per file for the gateway's lifetime
    /// (Objective 13.4); cleared when the readers are bound again. A null entry means
    /// "looked it up and it is not there", distinct from "not asked".</summary>
    private static readonly Dictionary<Guid, System.Windows.Media.Imaging.BitmapSource?> Logos = [];

    /// <summary>A stored logo decoded for printing (Objective 13.4); null when the
    /// file cannot be read or decoded.</summary>
    private static async Task<System.Windows.Media.Imaging.BitmapSource?> LogoAsync(Guid fileId)
    {
        if (Logos.TryGetValue(fileId, out var cached)) return cached;

        FileListing? listing = null;
        if (files is not null
            && await files.ListAsync(false) is { Ok: true, Value: { } read })
            listing = read;
        if (listing?.Files.FirstOrDefault(file => file.FileId == fileId) is null)
        {
            // The miss is memoised as null, so later prints of the same letterhead skip the Files
            // listing until the readers are bound again.
            Logos[fileId] = null;
            return null;
        }

        using var stream = new MemoryStream();
        // `files` cannot be null here, because a listing is only obtained from a bound files
        // reader.
        if (await files!.ReadAsync(fileId, stream) is not { Ok: true })
        {
            Logos[fileId] = null;
            return null;
        }

        try
        {
            // ReadAsync left the position at the end of the written bytes, and the decoder reads
            // from the current position.
            stream.Position = 0;
            // Fully decoded before the stream leaves scope, so the frozen logo holds
            // no reference to it.
            var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            var logo = decoder.Frames[0];
            // Freezing lets the cached bitmap be used from threads other than the one that decoded
            // it, because a printed logo may be drawn elsewhere.
            if (logo.CanFreeze) logo.Freeze();
            Logos[fileId] = logo;
            return logo;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or FormatException)
        {
            // A picture that cannot be decoded is memoised as missing, so a broken file is not
            // fetched and decoded again on every print.
            Logos[fileId] = null;
            return null;
        }
    }
}
