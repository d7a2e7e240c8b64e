using System.Net;
using System.Net.Http;
using Dalvodor.Windows.ClientGate.Domain.Manufacturing;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Manufacturing;

/// <summary>Each job of the BOM setup screen as it reaches the cell through <see cref="HttpBomReader"/>.</summary>
public sealed class HttpBomReaderTests
{
    private static readonly Guid Bom = Guid.Parse("1a2b3c4d-0000-4000-8000-000000000001");
    private static readonly Guid Pack = Guid.Parse("1a2b3c4d-0000-4000-8000-000000000002");
    private static readonly Guid Site = Guid.Parse("1a2b3c4d-0000-4000-8000-000000000003");
    private static readonly Guid Cell = Guid.Parse("1a2b3c4d-0000-4000-8000-000000000004");

    /// <summary>
    /// approvedVersion is written as a JSON null when no version has been approved.
    /// </summary>
    private static string Summary(string state, int? approved = null) => $$"""
        {"bomId":"{{Bom}}","productItemId":"{{Pack}}","productCode":"BP-48V","siteId":"{{Site}}","siteCode":"PUNE-1",
         "currentVersion":1,"state":"{{state}}","updatedAt":"2026-03-02T10:00:00Z","approvedVersion":{{approved?.ToString() ?? "null"}}}
        """;

    private static string Detail(string state, int? approved = null) => $$"""
        {"summary":{{Summary(state, approved)}},"authorSubject":"tenant:oidc:p-1","submittedBySubject":null,"approvedBySubject":null,
         "components":[{"itemId":"{{Cell}}","quantityPerPack":16,"uqcCode":"NOS","role":"Cell","position":"A1","traceMode":"serial"}],
         "events":[],"previousVersion":null,"previousComponents":[]}
        """;

    /// <summary>
    /// The token provider answers at once, so every request the stub records is exactly what the
    /// reader sent.
    /// </summary>
    private static HttpBomReader Reader(CellStub cell) => new(cell.Http(), CellStub.Tenant, _ => Task.FromResult("token"));

    [Fact]
    public async Task ListsTheBillsOfMaterial()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, "[" + Summary("submitted") + "]");

        var result = await Reader(cell).ListAsync();

        // The trailing slash on the list path is part of what the cell is sent.
        Assert.Equal((HttpMethod.Get, "/api/v1/manufacturing/boms/", (string?)null), cell.Single());
        var bom = Assert.Single(result.Value!);
        Assert.Equal(("BP-48V", "PUNE-1", "submitted", Site), (bom.ProductCode, bom.SiteCode, bom.State, bom.SiteId));
    }

    [Fact]
    public async Task SavesADraftWithItsMaterialsAtTheExpectedVersion()
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, Detail("draft"));
        var draft = new BomDraft(Pack, Site, [new BomComponent(Cell, 16m, "NOS", "Cell", "A1", "serial")], null);

        // The expected version goes into the body rather than the path, so a stale save can be
        // refused as a conflict.
        var result = await Reader(cell).SaveAsync(Bom, 0, draft);

        // A null changeReason is still sent, as an explicit JSON null.
        Assert.Equal((HttpMethod.Put, $"/api/v1/manufacturing/boms/{Bom}",
            $$$"""{"expectedVersion":0,"draft":{"productItemId":"{{{Pack}}}","siteId":"{{{Site}}}","components":[{"itemId":"{{{Cell}}}","quantityPerPack":16,"uqcCode":"NOS","role":"Cell","position":"A1","traceMode":"serial"}],"changeReason":null}}"""),
            cell.Single());
        Assert.Equal("draft", result.Value!.Summary.State);
        Assert.Equal(draft.Components, result.Value.Components);
    }

    [Theory]
    [InlineData("submit", null, "submitted", null)]
    [InlineData("approve", "Checked against the cell datasheet", "approved", 1)]
    public async Task MovesARevisionOnWithItsVersionAndReason(string action, string? reason, string state, int? approved)
    {
        var cell = CellStub.Answering(HttpStatusCode.OK, Detail(state, approved));

        // For submit, the reason is passed as null on purpose; it reaches the body as a JSON null.
        var result = await Reader(cell).TransitionAsync(Bom, 1, action, reason!);

        var reasonJson = reason is null ? "null" : $"\"{reason}\"";
        // The action name is the last segment of the path, and the version travels beside the
        // reason.
        Assert.Equal((HttpMethod.Post, $"/api/v1/manufacturing/boms/{Bom}/{action}", $$"""{"expectedVersion":1,"reason":{{reasonJson}}}"""),
            cell.Single());
        Assert.Equal((state, approved), (result.Value!.Summary.State, result.Value.Summary.ApprovedVersion));
    }

    /// <summary>The cell holds a draft's rules; the screen shows each refusal in words.</summary>
    [Theory]
    [InlineData(HttpStatusCode.UnprocessableEntity, "bom_quantity_invalid", "Enter a quantity above zero, with at most six decimal places.")]
    [InlineData(HttpStatusCode.UnprocessableEntity, "bom_self_reference", "A battery can't be a material in its own BOM.")]
    [InlineData(HttpStatusCode.UnprocessableEntity, "bom_components_required", "Add at least one material before sending it for review.")]
    [InlineData(HttpStatusCode.Conflict, "bom_version_conflict", "Someone else changed this BOM meanwhile. Refresh to see their revision, then make your change again.")]
    [InlineData(HttpStatusCode.Forbidden, "bom_self_reference", "You don't have permission to do that here. Ask your administrator if you need it.")]
    public async Task ARefusedDraftIsShownInWords(HttpStatusCode status, string code, string words)
    {
        // Every request gets the same refusal whatever its path, so the reader's handling of the
        // failure is all that is tested.
        var cell = new CellStub(_ => CellStub.Problem(status, code));

        // The draft has no materials, yet it is still sent. The reader leaves the draft's rules to
        // the cell.
        var result = await Reader(cell).SaveAsync(Bom, 0, new BomDraft(Pack, Site, [], null));

        Assert.Equal(code, result.Failure!.Code);
        // For 403 the status decides the words even when the code is a known draft rule, as in the
        // bom_self_reference row.
        Assert.Equal(words, BomWords.Describe(result.Failure));
    }
}
