/*
 * Covers importing filled-in files. ImportTemplates parses CSV text against a template.
 * OpeningStockImport checks each row against the known items and stores, turning good rows into
 * stock lines and bad rows into a reason. HttpMastersReader sends item rows to the cell for a
 * preview and then applies that preview by its batch id. Sample files must read back as examples,
 * and unreadable files must say why.
 */
using System.Net;
using Dalvodor.Windows.ClientGate.Domain.Import;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Import;

/// <summary>Reading a filled-in file, checking each row and what goes to the cell.</summary>
public sealed class ImportTests
{
    private static readonly Guid Tenant = CellStub.Tenant;
    private static readonly Guid Entity = Guid.Parse("5a4b3c2d-1e0f-4a9b-8c7d-6e5f4a3b2c1d");
    /// <summary>
    /// This one item and one store are all the opening-stock check can match rows against.
    /// </summary>
    private static readonly ItemSummary Cell = new(Guid.Parse("0b7e3c1a-5d2f-4e8a-9c6b-1a2b3c4d5e6f"), "CELL-21700",
        "cell", "lot", "active", null, "21700 cell", null, "NOS", "8507", 1);
    private static readonly StockTarget Main = new(Guid.Parse("9e8d7c6b-5a49-4382-9170-a1b2c3d4e5f6"), "MAIN", "AHM1", "Main store");

    [Fact]
    public void AnOpeningStockFileGivesALineForTheGoodRowAndAReasonForTheBadOne()
    {
        // The first row tests lenient reading: a lower-case item code, a quoted thousands
        // separator and a "Rs." prefix on the rate. The second row names a store that does not
        // exist and leaves its rate empty.
        var file = ImportTemplates.Read(ImportTemplates.OpeningStock,
            "Item,Godown,Qty,Rate,Batch\r\ncell-21700,MAIN,\"1,000\",Rs. 185.50,L-7\r\nCELL-21700,BACK,5,,L-7\r\n");

        var (lines, rows) = OpeningStockImport.Check(Tenant, Entity, file.Rows, [Cell], [Main]);

        Assert.Null(file.Problem);
        // Tones follow file order.
        Assert.Equal([RowTone.Ready, RowTone.Fix], rows.Select(row => row.Tone));
        Assert.Equal("1000 NOS into Main store at ₹185.50, lot L-7", rows[0].Sentence);
        Assert.Equal("There is no store called BACK in this company.", rows[1].Sentence);
        var line = Assert.Single(lines);
        // "1,000" becomes 1000, and "Rs. 185.50" becomes 18550 minor units. RowNo counts data rows
        // from 1 under the headings.
        Assert.Equal((1, Cell.ItemId, Main.WarehouseId, 1000m, 18550m, "L-7"),
            (line.RowNo, line.Item.ItemId, line.Store.WarehouseId, line.Quantity, line.UnitCostMinor, line.Lot));
        // The same file read again addresses the same movement, so a retry is not posted twice.
        Assert.Equal(line.MovementId, OpeningStockImport.Check(Tenant, Entity, file.Rows, [Cell], [Main]).Lines[0].MovementId);
    }

    [Fact]
    public async Task AnItemsFileIsSentForPreviewInTheCellsWordsAndAppliedByItsBatch()
    {
        var batch = Guid.Parse("1f2e3d4c-5b6a-4798-8a7b-6c5d4e3f2a1b");
        // Three dollars are needed because the body contains }}, which would close an
        // interpolation under $$.
        var cell = CellStub.Answering(HttpStatusCode.OK, $$$"""
            {"batchId":"{{{batch}}}","kind":"items","mode":"preview","rowCount":2,"acceptedCount":1,"rejectedCount":1,"replayed":false,
             "rows":[{"rowNo":1,"outcome":"normalised","message":null,"normalised":{"hsnSacCode":"85076000"}},
                     {"rowNo":2,"outcome":"rejected","message":"HSN must have 4, 6 or 8 digits.","normalised":null}]}
            """);
        var reader = new HttpMastersReader(cell.Http(), Tenant, _ => Task.FromResult<string?>("token"));
        // A title line sits above the headings. The category is given by its label, and one brand
        // reads "Nil" while the other is empty.
        var file = ImportTemplates.Read(ImportTemplates.Items,
            "Volta Packs item list\nSKU,Description,Category,HSN,Brand\nCELL-1,21700 cell,Lithium cells,8507,Nil\nBMS-1,16S BMS,pcba,85,\n");
        ItemCategory[] categories = [new("cell", "Lithium cells", "battery", true)];

        // Each row is turned into the cell's field names, using the known categories and an empty
        // list.
        var preview = await reader.PreviewImportAsync("items", file.Rows.Select(row => ImportTemplates.ForCell(row, categories, [])).ToList());
        await reader.ApplyImportAsync(preview.Value!.Kind, preview.Value.BatchId);

        Assert.True(preview.Value.IsPreview);
        // A "normalised" row counts as accepted, and a "rejected" row does not.
        Assert.Equal([true, false], preview.Value.Rows.Select(row => row.IsAccepted));
        // The category label maps to the key cell, and the unknown "pcba" is sent as it stands.
        // "Nil" is sent as a null brand, while an empty brand is sent as "". uqcCode defaults to
        // NOS. HSN 85 goes out unchanged and is rejected by the cell, not here.
        Assert.Equal("""
            {"kind":"items","mode":"preview","rows":[{"itemCode":"CELL-1","name":"21700 cell","categoryKey":"cell","hsnSacCode":"8507","brandCode":null,"uqcCode":"NOS"},{"itemCode":"BMS-1","name":"16S BMS","categoryKey":"pcba","hsnSacCode":"85","brandCode":"","uqcCode":"NOS"}]}
            """, cell.Requests[0].Body);
        // Apply names only the kind and the preview batch from the reply.
        Assert.Equal($$"""{"kind":"items","mode":"apply","previewId":"{{batch}}"}""", cell.Requests[1].Body);
        Assert.All(cell.Requests, request => Assert.Equal("/api/v1/masters/imports", request.Path));
    }

    /// <summary>Each sample file reads back under its own headings, its rows all marked as examples.</summary>
    [Theory]
    [InlineData(ImportKind.Items)]
    [InlineData(ImportKind.Parties)]
    [InlineData(ImportKind.OpeningStock)]
    public void ASampleFileReadsBackAsExamplesOnly(ImportKind kind)
    {
        var template = ImportTemplates.For(kind);

        var file = ImportTemplates.Read(template, ImportTemplates.SampleCsv(template));

        Assert.Null(file.Problem);
        Assert.Equal(template.Examples.Count, file.Rows.Count);
        Assert.All(file.Rows, row => Assert.True(row.IsExample));
        // Empty cells in an example read back as null.
        Assert.Equal(template.Examples[0].Select(cell => cell.Length > 0 ? cell : null),
            template.Columns.Select(column => file.Rows[0].Value(column.Key)));
    }

    /// <summary>
    /// Three cases: a missing Category column, headings with no rows, and empty text.
    /// </summary>
    [Theory]
    [InlineData("Code,Name\nA-1,Cell", "The file has no “Category” column. Start from the sample file: its first line has the right headings.")]
    [InlineData("Item code,Item name,Category key,UOM\n", "The file has its headings but no rows under them.")]
    [InlineData("", "The file is empty. Start from the sample file and add your rows under its first line.")]
    public void AFileThatCannotBeReadSaysWhy(string text, string problem)
    {
        var file = ImportTemplates.Read(ImportTemplates.Items, text);

        Assert.Equal(problem, file.Problem);
        Assert.Empty(file.Rows);
    }
}
