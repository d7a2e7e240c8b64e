// Stand-in for the cell's master data: sites and warehouses, brands, items with their revisions and
// aliases, parties with their addresses, registrations, contacts and supplier terms, and the file
// imports. The categories and the GST units are the seeded reference lists an empty company has.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Stubs;

public sealed record Site(Guid SiteId, Guid LegalEntityId, string SiteCode, string Name, string Line1, string Line2, string City, string StateCode,
    string Pincode)
{
    public string State => "active";
}

public sealed record Warehouse(Guid WarehouseId, Guid SiteId, string WarehouseCode, string Name)
{
    public string SiteCode => Masters.SiteOf(this).SiteCode;
    public string State => "active";
}

public sealed record Brand(Guid BrandId, string BrandCode, string Name, string State = "active", DateOnly? InactiveFrom = null);

public sealed record Revision(Guid RevisionId, int RevisionNo, string? Name, Guid? BrandId, string? UqcCode, string? HsnSacCode,
    DateOnly ValidFrom, string Reason, [property: JsonIgnore] JsonElement? Battery)
{
    public string? BrandName => Masters.BrandName(BrandId);
    public DateOnly? ValidTo { get; set; }
    public string CreatedBySubject { get; init; } = Cell.Actor;
    public DateTimeOffset CreatedAt { get; init; } = Cell.Now;
}

public sealed record ItemAlias(Guid AliasId, string Alias, string AliasKind, Guid? BrandId)
{
    public string AliasNormalised => Masters.Normalise(Alias);
    public string? BrandName => Masters.BrandName(BrandId);
    public string State => "active";
}

public sealed record Item(string ItemCode, string CategoryKey)
{
    public Guid ItemId { get; } = Guid.NewGuid();
    public string TrackingMode { get; set; } = "none";
    public string State { get; set; } = "active";
    public DateOnly? InactiveFrom { get; set; }
    public Revision CurrentRevision => Revisions.LastOrDefault(revision => revision.ValidFrom <= Cell.Today) ?? Revisions[0];
    public object[] Units => [new { uqcCode = UqcCode, factorToBase = 1 }];
    public List<ItemAlias> Aliases { get; } = [];
    public object Attributes => new { battery = CurrentRevision.Battery };
    public string Name => CurrentRevision.Name ?? ItemCode;
    public string? BrandName => CurrentRevision.BrandName;
    public string UqcCode => CurrentRevision.UqcCode ?? "NOS";
    public string? HsnSacCode => CurrentRevision.HsnSacCode;
    public int RevisionNo => CurrentRevision.RevisionNo;
    [JsonIgnore] public List<Revision> Revisions { get; } = [];
}

public sealed record PartyRevision(Guid RevisionId, int RevisionNo, string? LegalName, string? TradeName, DateOnly ValidFrom)
{
    public string CreatedBySubject { get; init; } = Cell.Actor;
    public DateTimeOffset CreatedAt { get; init; } = Cell.Now;
}

public sealed record Registration(Guid RegistrationId, string Gstin, string RegistrationType, string LegalName, string? TradeName, DateOnly ValidFrom)
{
    public string StateCode => Gstin.Length >= 2 ? Gstin[..2] : "";
    public string Status => "active";
}

public sealed record Address(Guid AddressId, string? Kind, string Line1, string? Line2, string City, string? StateCode,
    string? Pincode, string? Country, bool IsDefault)
{
    public string State => "active";
}

public sealed record Contact(Guid ContactId, string Name, string? Role, string? Phone, string? Email)
{
    public string State => "active";
}

public sealed record SupplierTerms(Guid TermsId, DateOnly ValidFrom, int CreditDays);

public sealed record Party(Guid PartyId, string PartyCode, bool IsCustomer, bool IsSupplier, string Pan, PartyRevision CurrentRevision)
{
    public string State => "active";
    public List<Registration> Registrations { get; } = [];
    public List<Address> Addresses { get; } = [];
    public List<Contact> Contacts { get; } = [];
    public SupplierTerms? CurrentSupplierTerms { get; set; }
    public string? LegalName => CurrentRevision.LegalName;
    public string? TradeName => CurrentRevision.TradeName;
    public int RegistrationCount => Registrations.Count;
    [JsonIgnore] public string Name => CurrentRevision.LegalName ?? PartyCode;
    [JsonIgnore] public string? Gstin => Registrations.FirstOrDefault()?.Gstin;
    /// <summary>The state the party is registered in, else that of its default address.</summary>
    [JsonIgnore] public string? StateCode => Registrations.FirstOrDefault()?.StateCode
        ?? (Addresses.FirstOrDefault(address => address.IsDefault) ?? Addresses.FirstOrDefault())?.StateCode;
}

public static class Masters
{
    public static readonly List<Site> Sites = [];
    public static readonly List<Warehouse> Warehouses = [];
    public static readonly List<Brand> Brands = [];
    public static readonly List<Item> Items = [];
    public static readonly List<Party> Parties = [];
    static readonly Dictionary<Guid, (string Kind, List<Dictionary<string, string>> Rows)> Previews = [];

    static readonly (string Key, string Name, string Kind)[] Categories =
    [
        ("battery", "Battery packs", "battery"), ("cell", "Cells", "none"), ("pcba", "Boards", "none"), ("adapter", "Adapters", "adapter"),
        ("cable", "Cables", "cable"), ("consumable", "Consumables", "none"), ("other", "Other", "none"),
    ];

    static readonly (string Code, string Description)[] Units =
    [
        ("NOS", "Numbers"), ("PCS", "Pieces"), ("SET", "Sets"), ("BOX", "Box"), ("PAC", "Packs"), ("KGS", "Kilograms"),
        ("GMS", "Grammes"), ("MTR", "Metres"), ("LTR", "Litres"), ("ROL", "Rolls"), ("OTH", "Others"),
    ];

    public static Site SiteOf(Warehouse warehouse) => Sites.First(site => site.SiteId == warehouse.SiteId);
    public static Guid EntityOf(Warehouse warehouse) => SiteOf(warehouse).LegalEntityId;
    public static Item? ItemOf(Guid id) => Items.FirstOrDefault(item => item.ItemId == id);
    public static Party? PartyOf(Guid id) => Parties.FirstOrDefault(party => party.PartyId == id);
    public static Warehouse? WarehouseOf(Guid id) => Warehouses.FirstOrDefault(warehouse => warehouse.WarehouseId == id);
    public static string? BrandName(Guid? id) => Brands.FirstOrDefault(brand => brand.BrandId == id)?.Name;
    public static string Normalise(string text) => new(text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    static string? ItemRefusal(NewItem body) =>
        Items.Any(item => string.Equals(item.ItemCode, body.ItemCode, StringComparison.OrdinalIgnoreCase)) ? "masters_code_taken"
        : string.IsNullOrWhiteSpace(body.ItemCode) || string.IsNullOrWhiteSpace(body.Name) ? "masters_item_invalid"
        : Categories.All(category => category.Key != body.CategoryKey) ? "masters_category_unknown"
        : body.TrackingMode is not ("none" or "lot" or "serial") ? "masters_tracking_invalid"
        : Units.All(unit => unit.Code != body.UqcCode) ? "masters_unit_unknown" : null;

    static Item CreateItem(NewItem body)
    {
        var item = new Item(body.ItemCode.Trim(), body.CategoryKey) { TrackingMode = body.TrackingMode };
        item.Revisions.Add(new Revision(Guid.NewGuid(), 1, body.Name.Trim(), body.BrandId, body.UqcCode, body.HsnSacCode, body.ValidFrom ?? Cell.Today,
            "created", body.Battery?.Attributes));
        item.Aliases.AddRange((body.Aliases ?? []).Select(alias => new ItemAlias(Guid.NewGuid(), alias.AliasText, alias.AliasKind, alias.BrandId)));
        Items.Add(item);
        return item;
    }

    static string? PartyRefusal(NewParty body) =>
        Parties.Any(party => string.Equals(party.PartyCode, body.PartyCode, StringComparison.OrdinalIgnoreCase)) ? "masters_code_taken"
        : string.IsNullOrWhiteSpace(body.PartyCode) || string.IsNullOrWhiteSpace(body.LegalName) ? "masters_party_invalid" : null;

    static Party CreateParty(NewParty body)
    {
        var party = new Party(body.PartyId, body.PartyCode.Trim(), body.IsCustomer, body.IsSupplier, body.Pan ?? "",
            new PartyRevision(Guid.NewGuid(), 1, body.LegalName.Trim(), body.TradeName, body.ValidFrom ?? Cell.Today));
        Parties.Add(party);
        return party;
    }

    static Item Found(Guid id) => Cell.Need(ItemOf(id), "masters_item_unknown");
    static Party Known(Guid id) => Cell.Need(PartyOf(id), "masters_party_unknown");
    static void Refuse(string? refusal) => Cell.Check(refusal is null, refusal!, refusal == "masters_code_taken" ? 409 : 422);

    public static void Map(WebApplication app)
    {
        var masters = app.MapGroup("/api/v1/masters");
        masters.MapGet("/categories", () => Categories.Select(category =>
            new { categoryKey = category.Key, name = category.Name, attributeKind = category.Kind, isSeeded = true }));
        masters.MapGet("/uqc", () => Units.Select(unit => new { uqcCode = unit.Code, description = unit.Description }));
        masters.MapGet("/brands", () => Brands);
        masters.MapPost("/brands", (Brand body) =>
        {
            Refuse(Brands.Any(brand => string.Equals(brand.BrandCode, body.BrandCode, StringComparison.OrdinalIgnoreCase)) ? "masters_code_taken" : null);
            Brands.Add(body with { State = "active", InactiveFrom = null });
            return new { brandId = body.BrandId };
        });

        masters.MapGet("/sites", () => Sites);
        masters.MapPost("/sites", (Site body) =>
        {
            Cell.Check(Ledger.Entities.Any(entity => entity.LegalEntityId == body.LegalEntityId), "masters_entity_unknown", 404);
            Refuse(Sites.Any(site => site.SiteId == body.SiteId || site.SiteCode == body.SiteCode) ? "masters_code_taken" : null);
            Sites.Add(body);
            return new { siteId = body.SiteId };
        });
        masters.MapPost("/sites/{id:guid}/address", (Guid id, SiteAddressChange body) =>
        {
            var site = Cell.Need(Sites.FirstOrDefault(site => site.SiteId == id), "masters_site_unknown");
            Cell.Check(new SiteAddress(site.Line1, site.Line2, site.City, site.Pincode) == body.Expected, "masters_address_changed", 409);
            Sites[Sites.IndexOf(site)] = site with { Line1 = body.Address.Line1, Line2 = body.Address.Line2, City = body.Address.City, Pincode = body.Address.Pincode };
            return new { siteId = id };
        });
        masters.MapGet("/warehouses", (Guid? siteId) => Warehouses.Where(warehouse => siteId is null || warehouse.SiteId == siteId));
        masters.MapPost("/warehouses", (Warehouse body) =>
        {
            Cell.Check(Sites.Any(site => site.SiteId == body.SiteId), "masters_site_unknown", 404);
            Refuse(Warehouses.Any(warehouse => warehouse.WarehouseId == body.WarehouseId
                || warehouse.SiteId == body.SiteId && warehouse.WarehouseCode == body.WarehouseCode) ? "masters_code_taken" : null);
            Warehouses.Add(body);
            return new { warehouseId = body.WarehouseId };
        });

        masters.MapGet("/items", (int? limit, string? search, string? category, string? state, string? after) =>
        {
            var (items, next) = Cell.Page(Items.Where(item => (category is null || item.CategoryKey == category) && (state is null || item.State == state)
                    && (search is null || $"{item.ItemCode} {item.Name}".Contains(search, StringComparison.OrdinalIgnoreCase)
                        || item.Aliases.Any(alias => alias.AliasNormalised.Contains(Normalise(search), StringComparison.Ordinal)))),
                limit ?? 50, after, item => item.ItemId);
            return new { items, nextCursor = next };
        });
        masters.MapGet("/items/lookup", (string alias) => Items.SelectMany(item => item.Aliases
                .Where(known => known.AliasNormalised.Contains(Normalise(alias), StringComparison.Ordinal))
                .Select(known => new
                {
                    itemId = item.ItemId, itemCode = item.ItemCode, name = item.Name, alias = known.Alias, aliasKind = known.AliasKind,
                    brandId = known.BrandId, brandName = known.BrandName, itemState = item.State,
                })));
        masters.MapGet("/items/{id:guid}", (Guid id) => Found(id));
        masters.MapGet("/items/{id:guid}/revisions", (Guid id) => Found(id).Revisions);
        masters.MapPost("/items", (NewItem body) =>
        {
            Refuse(ItemRefusal(body));
            return new { itemId = CreateItem(body).ItemId };
        });
        masters.MapPost("/items/{id:guid}/revisions", (Guid id, NewRevision body) =>
        {
            var item = Found(id);
            var from = body.ValidFrom ?? Cell.Today;
            foreach (var open in item.Revisions.Where(revision => revision.ValidTo is null && revision.ValidFrom < from)) open.ValidTo = from;
            var revision = new Revision(Guid.NewGuid(), item.Revisions.Count + 1, body.Name, body.BrandId, body.UqcCode, body.HsnSacCode, from,
                body.Reason ?? "revised", body.Battery?.Attributes);
            item.Revisions.Add(revision);
            return new { revisionId = revision.RevisionId };
        });
        masters.MapPost("/items/{id:guid}/aliases", (Guid id, NewAlias body) =>
        {
            var alias = new ItemAlias(Guid.NewGuid(), body.AliasText.Trim(), body.AliasKind, body.BrandId);
            Found(id).Aliases.Add(alias);
            return new { aliasId = alias.AliasId };
        });
        masters.MapPost("/items/{id:guid}/deactivate", (Guid id, Deactivation body) =>
        {
            var item = Found(id);
            (item.State, item.InactiveFrom) = ("inactive", body.InactiveFrom);
            return new { state = item.State };
        });
        masters.MapPost("/items/{id:guid}/serial-tracking", (Guid id) =>
        {
            var item = Found(id);
            Cell.Check(item.CategoryKey == "battery", "masters_tracking_invalid");
            Cell.Check(item.TrackingMode == "serial" || Inventory.Movements.All(movement => movement.ItemId != id), "masters_tracking_in_use", 409);
            item.TrackingMode = "serial";
            return new { itemId = id };
        });

        masters.MapGet("/parties", (int? limit, string? search, string? role, string? state, string? after) =>
        {
            var (parties, next) = Cell.Page(Parties.Where(party => (state is null || party.State == state)
                    && (role is null || role == "customer" && party.IsCustomer || role == "supplier" && party.IsSupplier)
                    && (search is null || $"{party.PartyCode} {party.Name} {party.TradeName} {party.Gstin}".Contains(search, StringComparison.OrdinalIgnoreCase))),
                limit ?? 50, after, party => party.PartyId);
            return new { parties, nextCursor = next };
        });
        masters.MapGet("/parties/{id:guid}", (Guid id) => Known(id));
        masters.MapPost("/parties", (NewParty body) =>
        {
            Refuse(PartyRefusal(body));
            return new { partyId = CreateParty(body).PartyId };
        });
        masters.MapPost("/parties/{id:guid}/addresses", (Guid id, Address body) =>
        {
            Known(id).Addresses.Add(body);
            return new { addressId = body.AddressId };
        });
        masters.MapPost("/parties/{id:guid}/registrations", (Guid id, Registration body) =>
        {
            Cell.Check(body.Gstin.Length == 15, "masters_gstin_invalid");
            Known(id).Registrations.Add(body);
            return new { registrationId = body.RegistrationId };
        });
        masters.MapPost("/parties/{id:guid}/contacts", (Guid id, Contact body) =>
        {
            var party = Known(id);
            Cell.Check(party.Contacts.All(contact => contact.ContactId != body.ContactId), "masters_contact_exists", 409);
            party.Contacts.Add(body);
            return new { contactId = body.ContactId };
        });
        masters.MapPost("/parties/{id:guid}/supplier-terms", (Guid id, SupplierTerms body) =>
        {
            Known(id).CurrentSupplierTerms = body;
            return new { termsId = body.TermsId };
        });

        masters.MapPost("/imports", (NewImport body) =>
        {
            if (body.Mode == "preview")
            {
                var rows = body.Rows ?? [];
                var outcomes = rows.Select((row, index) => Check(body.Kind, row, rows.Take(index))).ToList();
                var batchId = Guid.NewGuid();
                Previews[batchId] = (body.Kind, rows.Where((_, index) => outcomes[index] is null).ToList());
                return Batch(batchId, body.Kind, "preview", outcomes);
            }
            Cell.Check(body.PreviewId is { } id && Previews.TryGetValue(id, out var found) && found.Kind == body.Kind, "import_preview_unknown", 404);
            Previews.Remove(body.PreviewId!.Value, out var preview);
            var applied = preview.Rows.Select((row, index) => Check(preview.Kind, row, preview.Rows.Take(index))).ToList();
            foreach (var row in preview.Rows.Where((_, index) => applied[index] is null)) Apply(preview.Kind, row);
            return Batch(body.PreviewId.Value, preview.Kind, "apply", applied);
        });
    }

    static object Batch(Guid batchId, string kind, string mode, List<string?> outcomes) => new
    {
        batchId, kind, mode, rowCount = outcomes.Count, acceptedCount = outcomes.Count(outcome => outcome is null),
        rejectedCount = outcomes.Count(outcome => outcome is not null), replayed = false,
        rows = outcomes.Select((outcome, index) => new
        {
            rowNo = index + 1, outcome = outcome is null ? "accepted" : "rejected", message = outcome is null ? "" : Words(outcome),
        }),
    };

    /// <summary>A cell of the row, trimmed; a missing or null cell (a brand sent as none) is blank.</summary>
    static string Value(Dictionary<string, string> row, string key) => row.GetValueOrDefault(key)?.Trim() ?? "";

    /// <summary>A row's problem in plain words, as the import screen shows it.</summary>
    static string Words(string code) => code switch
    {
        "masters_code_taken" => "That code is already in use, in the company or in an earlier row of this file.",
        "masters_item_invalid" => "The item needs a code and a name.",
        "masters_category_unknown" => "The category is not one of the company's categories.",
        "masters_unit_unknown" => "The unit is not one of the GST units, such as NOS, PCS or KGS.",
        "masters_party_invalid" => "The row needs a code, a legal name and a role of customer, supplier or both.",
        "inventory_item_unknown" => "No item has that item code. Import the items first.",
        "inventory_warehouse_unknown" => "No store has that code. If two sites share it, write SITE/STORE.",
        "inventory_quantity_invalid" => "The quantity must be a number greater than zero.",
        _ => "This kind of import is not known.",
    };

    /// <summary>Why an import row cannot be applied (earlier rows of the same file count as taken), or null.</summary>
    static string? Check(string kind, Dictionary<string, string> row, IEnumerable<Dictionary<string, string>> earlier) => kind switch
    {
        "items" => earlier.Any(other => Value(other, "itemCode") == Value(row, "itemCode")) ? "masters_code_taken" : ItemRefusal(ItemFrom(row)),
        "parties" => earlier.Any(other => Value(other, "partyCode") == Value(row, "partyCode")) ? "masters_code_taken"
            : Value(row, "role") is not ("customer" or "supplier" or "both") ? "masters_party_invalid" : PartyRefusal(PartyFrom(row)),
        "opening" => Items.All(item => item.ItemCode != Value(row, "itemCode")) ? "inventory_item_unknown"
            : StoreOf(Value(row, "storeCode")) is null ? "inventory_warehouse_unknown"
            : !decimal.TryParse(Value(row, "quantity"), CultureInfo.InvariantCulture, out var quantity) || quantity <= 0 ? "inventory_quantity_invalid" : null,
        _ => "import_kind_unknown",
    };

    static void Apply(string kind, Dictionary<string, string> row)
    {
        if (kind == "items")
        {
            var item = CreateItem(ItemFrom(row));
            if (Value(row, "alias") is { Length: > 0 } alias) item.Aliases.Add(new ItemAlias(Guid.NewGuid(), alias, "oem-model", null));
        }
        else if (kind == "parties")
        {
            var party = CreateParty(PartyFrom(row));
            if (Value(row, "gstin") is { Length: 15 } gstin)
                party.Registrations.Add(new Registration(Guid.NewGuid(), gstin.ToUpperInvariant(), "regular", party.Name, party.CurrentRevision.TradeName, Cell.Today));
        }
        else
        {
            var item = Items.First(known => known.ItemCode == Value(row, "itemCode"));
            Inventory.Post(new Inventory.NewMovement(Guid.NewGuid(), "opening", StoreOf(Value(row, "storeCode"))!.WarehouseId, item.ItemId,
                decimal.Parse(Value(row, "quantity"), CultureInfo.InvariantCulture), null,
                decimal.TryParse(Value(row, "unitCost"), CultureInfo.InvariantCulture, out var rupees) ? rupees * 100 : null, Value(row, "lotCode") is { Length: > 0 } lot ? lot : null,
                SourceKind: "import"));
        }
    }

    static NewItem ItemFrom(Dictionary<string, string> row) => new(Value(row, "itemCode"), Value(row, "categoryKey"), "none", Value(row, "name"),
        Value(row, "uqcCode") is { Length: > 0 } unit ? unit : "NOS", Value(row, "hsnSacCode") is { Length: > 0 } hsn ? hsn : null,
        Brands.FirstOrDefault(brand => Value(row, "brandCode") is { Length: > 0 } code && (brand.BrandCode == code || brand.Name == code))?.BrandId,
        Cell.Today, null, null);

    static NewParty PartyFrom(Dictionary<string, string> row) => new(Guid.NewGuid(), Value(row, "partyCode"), Value(row, "legalName"),
        Value(row, "tradeName"), Value(row, "role") is "customer" or "both", Value(row, "role") is "supplier" or "both", "", Cell.Today);

    /// <summary>A store by its code, or by SITE/STORE where two sites share the code.</summary>
    static Warehouse? StoreOf(string code) => Warehouses.Where(warehouse => warehouse.WarehouseCode == code || $"{warehouse.SiteCode}/{warehouse.WarehouseCode}" == code)
        .ToList() is [var only] ? only : null;

    public sealed record NewAliasText(string AliasText, string AliasKind, Guid? BrandId);
    public sealed record NewBattery(JsonElement? Attributes);
    public sealed record NewItem(string ItemCode, string CategoryKey, string TrackingMode, string Name, string UqcCode, string? HsnSacCode,
        Guid? BrandId, DateOnly? ValidFrom, List<NewAliasText>? Aliases, NewBattery? Battery);
    public sealed record NewRevision(string Name, string UqcCode, string? HsnSacCode, Guid? BrandId, DateOnly? ValidFrom, string? Reason, NewBattery? Battery);
    public sealed record NewParty(Guid PartyId, string PartyCode, string LegalName, string? TradeName, bool IsCustomer, bool IsSupplier, string? Pan, DateOnly? ValidFrom);
    public sealed record NewAlias(string AliasText, string AliasKind, Guid? BrandId);
    public sealed record Deactivation(DateOnly InactiveFrom);
    public sealed record SiteAddress(string Line1, string Line2, string City, string Pincode);
    public sealed record SiteAddressChange(SiteAddress Expected, SiteAddress Address);
    public sealed record NewImport(string Kind, string Mode, List<Dictionary<string, string>>? Rows, Guid? PreviewId);
}
