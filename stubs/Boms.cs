// Stand-in for the cell's bills of materials: each save makes a new revision of a battery pack's
// material list at a site, and a revision moves through review (submit, approve, send back,
// suspend) with every step kept as an event.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Stubs;

public sealed class Bom
{
    public Guid BomId { get; init; }
    public Guid ProductItemId { get; init; }
    public string ProductCode => Masters.ItemOf(ProductItemId)!.ItemCode;
    public Guid SiteId { get; init; }
    public string SiteCode => Masters.Sites.First(site => site.SiteId == SiteId).SiteCode;
    public int CurrentVersion { get; set; }
    public string State { get; set; } = "draft";
    public DateTimeOffset UpdatedAt { get; set; } = Cell.Now;
    public int? ApprovedVersion { get; set; }
    [JsonIgnore] public string AuthorSubject { get; set; } = Cell.Actor;
    [JsonIgnore] public string? SubmittedBySubject { get; set; }
    [JsonIgnore] public string? ApprovedBySubject { get; set; }
    [JsonIgnore] public List<JsonElement> Components { get; set; } = [];
    [JsonIgnore] public List<object> Events { get; } = [];
    [JsonIgnore] public List<JsonElement>? ApprovedComponents { get; set; }

    [JsonIgnore] public object Detail => new
    {
        summary = this, authorSubject = AuthorSubject, submittedBySubject = SubmittedBySubject, approvedBySubject = ApprovedBySubject,
        components = Components, events = Events, previousVersion = ApprovedVersion, previousComponents = ApprovedComponents ?? [],
    };

    public void Happened(string kind, string? reason)
    {
        UpdatedAt = Cell.Now;
        Events.Add(new { eventId = Guid.NewGuid(), version = CurrentVersion, kind, actorSubject = Cell.Actor, reason, occurredAt = UpdatedAt });
    }
}

public static class Boms
{
    static readonly List<Bom> All = [];

    public static void Map(WebApplication app)
    {
        var boms = app.MapGroup("/api/v1/manufacturing/boms");
        boms.MapGet("", () => All);
        boms.MapGet("/{id:guid}", (Guid id) => Find(id).Detail);
        boms.MapPut("/{id:guid}", (Guid id, Save body) =>
        {
            var bom = All.FirstOrDefault(bom => bom.BomId == id);
            var draft = body.Draft;
            Cell.Check(Masters.ItemOf(draft.ProductItemId) is not null && Masters.Sites.Any(site => site.SiteId == draft.SiteId), "bom_product_or_site_invalid");
            Cell.Check(draft.Components is { Count: > 0 }, "bom_components_required");
            Cell.Check(draft.Components!.All(component => component.TryGetProperty("itemId", out var item) && item.TryGetGuid(out var itemId)
                && Masters.ItemOf(itemId) is not null), "bom_component_item_required");
            Cell.Check(body.ExpectedVersion == (bom?.CurrentVersion ?? 0), "bom_version_conflict", 409);
            Cell.Check(bom is null || bom.ProductItemId == draft.ProductItemId && bom.SiteId == draft.SiteId, "bom_identity_immutable", 409);
            Cell.Check(bom?.State != "submitted", "bom_revision_not_editable", 409);
            Cell.Check(bom?.State is not ("approved" or "suspended") || !string.IsNullOrWhiteSpace(draft.ChangeReason), "bom_change_reason_invalid");
            if (bom is null) All.Add(bom = new Bom { BomId = id, ProductItemId = draft.ProductItemId, SiteId = draft.SiteId });
            bom.CurrentVersion++;
            (bom.State, bom.Components, bom.AuthorSubject, bom.SubmittedBySubject) = ("draft", draft.Components!, Cell.Actor, null);
            bom.Happened("saved", draft.ChangeReason);
            return bom.Detail;
        });
        boms.MapPost("/{id:guid}/{action}", (Guid id, string action, Transition body) =>
        {
            var bom = Find(id);
            Cell.Check(body.ExpectedVersion == bom.CurrentVersion, "bom_version_conflict", 409);
            Cell.Check(action is not ("request-changes" or "suspend") || !string.IsNullOrWhiteSpace(body.Reason), "bom_reason_required");
            string? refusal = (action, bom.State) switch
            {
                ("submit", "draft" or "changes_requested") => Move(bom, "submitted", () => bom.SubmittedBySubject = Cell.Actor),
                ("submit", _) => "bom_not_submittable",
                ("approve", "submitted") => Move(bom, "approved", () =>
                    (bom.ApprovedVersion, bom.ApprovedBySubject, bom.ApprovedComponents) = (bom.CurrentVersion, Cell.Actor, bom.Components)),
                ("request-changes", "submitted") => Move(bom, "changes_requested", () => { }),
                ("approve" or "request-changes", _) => "bom_revision_not_submitted",
                ("suspend", "approved") => Move(bom, "suspended", () => { }),
                ("suspend", _) => "bom_not_suspendable",
                _ => "bom_request_invalid",
            };
            Cell.Check(refusal is null, refusal!, 409);
            bom.Happened(bom.State, body.Reason);
            return bom.Detail;
        });
    }

    static Bom Find(Guid id) => Cell.Need(All.FirstOrDefault(bom => bom.BomId == id), "bom_unknown");

    static string? Move(Bom bom, string state, Action also)
    {
        bom.State = state;
        also();
        return null;
    }

    sealed record Draft(Guid ProductItemId, Guid SiteId, List<JsonElement>? Components, string? ChangeReason);
    sealed record Save(int ExpectedVersion, Draft Draft);
    sealed record Transition(int ExpectedVersion, string? Reason);
}
