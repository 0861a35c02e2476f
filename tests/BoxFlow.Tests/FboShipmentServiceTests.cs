/*
 * Tests FboShipmentService over a TestDb holding one cabinet with two products: ART-1 in sizes S
 * and M, and CAP with no size. Setup returns the database, the service and the cabinet id, and
 * each test disposes the database through its using. BoxFile builds a temporary box-code workbook
 * and reads it back with WbBoxFile, so shipments are created from the rows a real file would give.
 * The tests follow a shipment from creation through packing by scan or by hand, then box-code
 * import, then label and fill-row building, then export and the later comparison.
 */
using BoxFlow.Core.Fbo;
using BoxFlow.Core.Models;
using BoxFlow.Data;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Tests;

public class FboShipmentServiceTests
{
    private const string S = "2000000000011", M = "2000000000028", Cap = "2000000000035";

    private static (TestDb, FboShipmentService, int) Setup()
    {
        var t = new TestDb();
        var cab = t.AddCabinet();
        t.AddProduct(cab, 1, "ART-1", (M, "M"), (S, "S"));
        t.AddProduct(cab, 2, "CAP", (Cap, ""));
        return (t, new FboShipmentService(t.Factory), cab);
    }

    /// <summary>A WB box-code file (box code and its print code "P…"), read back with WbBoxFile.</summary>
    private static List<WbBoxRow> BoxFile(params string[] boxes)
    {
        // Each box's print code is "P" plus the box code, so WB1 gets PWB1. The workbook is
        // deleted in the finally block, whether or not Read throws.
        var path = TestSupport.Sheet(Path.Combine(Path.GetTempPath(), $"boxes-{Guid.NewGuid():N}.xlsx"),
            [[WbBoxFile.ColBox, WbBoxFile.ColPrintCode], .. boxes.Select(b => new object?[] { b, "P" + b })]);
        try { return WbBoxFile.Read(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task EmptyShipment_BoxesAddedDuplicatedRenumberedAndDeleted()
    {
        var (t, fbo, cab) = Setup();
        using var _ = t;
        // The name is expected trimmed, and a new empty shipment starts with one box at position
        // 1.
        var s = await fbo.CreateEmptyAsync(cab, " Поставка ");
        Assert.Equal((ShipmentStatus.Draft, "Поставка", 1), (s.Status, s.Name, s.Boxes.Single().Position));
        var first = s.Boxes[0].Id;
        // Adding S twice sums to 3 in a single item. The zero-quantity M adds nothing, so the box
        // ends up holding only S × 3.
        await fbo.AddItemsAsync(first, [(S, 2), (S, 1), (M, 0)]);
        var second = await fbo.AddBoxAsync(s.Id);
        Assert.Equal(2, second.Position);

        // The call is expected to return 3. After the empty second box is deleted and the rest
        // renumbered, three boxes at 1, 2 and 3 each hold S × 3, so both copies repeat the first
        // box.
        Assert.Equal(3, await fbo.DuplicateBoxAsync(first, 2));
        await fbo.DeleteBoxAsync(second.Id, renumber: true);
        var got = (await fbo.GetAsync(s.Id))!;
        Assert.Equal([1, 2, 3], got.Boxes.Select(b => b.Position));
        Assert.All(got.Boxes, b => Assert.Equal((S, 3), (b.Items.Single().Barcode, b.Items.Single().Quantity)));

        // Without renumbering, the gap left at position 1 stays until RenumberAsync closes it.
        await fbo.DeleteBoxAsync(got.Boxes[0].Id, renumber: false);
        Assert.Equal([2, 3], (await fbo.GetAsync(s.Id))!.Boxes.Select(b => b.Position));
        await fbo.RenumberAsync(s.Id);
        Assert.Equal([1, 2], (await fbo.GetAsync(s.Id))!.Boxes.Select(b => b.Position));

        // Deleting the shipment must also remove its boxes and their items.
        await fbo.DeleteAsync(s.Id);
        await using var db = t.Open();
        Assert.Empty(await db.Boxes.ToListAsync());
        Assert.Empty(await db.BoxItems.ToListAsync());
    }

    /// <summary>
    /// An empty box cannot be copied, and copy counts of 0 and 501 are refused.
    /// </summary>
    [Theory]
    [InlineData(1, false, "Короб пустой")]
    [InlineData(0, true, "Количество копий")]
    [InlineData(501, true, "Количество копий")]
    public async Task DuplicateBoxAsync_RefusesEmptyBoxesAndWrongCounts(int copies, bool filled, string message)
    {
        var (t, fbo, cab) = Setup();
        using var _ = t;
        var box = (await fbo.CreateEmptyAsync(cab, "П")).Boxes[0].Id;
        if (filled) await fbo.AddItemsAsync(box, [(S, 1)]);
        var ex = await Assert.ThrowsAsync<ShipmentException>(() => fbo.DuplicateBoxAsync(box, copies));
        Assert.StartsWith(message, ex.Message);
    }

    [Fact]
    public async Task Packing_ByScanArticleQuantitiesAndUndo()
    {
        var (t, fbo, cab) = Setup();
        using var _ = t;
        var s = await fbo.CreateAsync(cab, "Из файла", BoxFile("WB1", "WB2"));
        Assert.Equal(["PWB1", "PWB2"], s.Boxes.Select(b => b.PrintCode));
        var (b1, b2) = (s.Boxes[0].Id, s.Boxes[1].Id);

        // Scanning a print code in another case selects that box, even though b1 was the current
        // one.
        var box = await fbo.ScanAsync(s.Id, b1, "pwb2");
        Assert.Equal((ScanKind.BoxSelected, b2), (box.Kind, box.BoxId));
        // A product barcode adds one unit to the current box. The message names the article and
        // size: "+1 ART-1, S".
        var item = await fbo.ScanAsync(s.Id, b1, S);
        Assert.Equal((ScanKind.ItemAdded, b1, S, "+1 ART-1, S"), (item.Kind, item.BoxId, item.Barcode, item.Message));
        await fbo.ScanAsync(s.Id, b1, S);
        // Two scans followed by one undo leave S × 1 in b1.
        await fbo.UndoAddAsync(b1, S);

        // The lower-case search text still finds ART-1, and its sizes are listed S before M.
        var choice = Assert.Single(await fbo.FindProductsAsync(cab, "art"));
        Assert.Equal(["S", "M"], choice.Sizes.Select(x => x.TechSize));
        Assert.Equal("ART-1", Assert.Single(await fbo.FindProductsAsync(cab, M)).VendorCode);
        // b2 gets S × 2 and M × 2. M is then set to 5, and setting S to 0 is expected to take it
        // out of the box.
        await fbo.AddItemsAsync(b2, choice.Sizes.Select(x => (x.Barcode, 2)));
        await fbo.SetQuantityAsync(b2, M, 5);
        await fbo.SetQuantityAsync(b2, S, 0);

        var summary = Assert.Single(await fbo.ListAsync(cab));
        // Two boxes, both filled, holding 1 + 5 = 6 items.
        Assert.Equal((2, 2, 6), (summary.Boxes, summary.FilledBoxes, summary.Items));
        // The composition sums each barcode over the whole shipment: S 1 from b1 and M 5 from b2.
        Assert.Equal([(S, 1), (M, 5)], (await fbo.GetCompositionAsync(s.Id)).Select(p => (p.Key, p.Value)));
    }

    [Theory]
    [InlineData(" ", "Пустой скан.")]
    [InlineData("WB9", "Это короб из другой поставки: «Другая».")]
    [InlineData("999", "Штрихкод 999 не найден")]
    [InlineData(S, "Сначала выберите короб")]
    public async Task ScanAsync_ReportsWhatCannotBePacked(string code, string message)
    {
        var (t, fbo, cab) = Setup();
        using var _ = t;
        var s = await fbo.CreateAsync(cab, "П", BoxFile("WB1"));
        await fbo.CreateAsync(cab, "Другая", BoxFile("WB9"));
        // With no current box, each of these inputs must give an Error result rather than throw: a
        // blank scan, a box code from another shipment, an unknown barcode, and a product barcode.
        var result = await fbo.ScanAsync(s.Id, null, code);
        Assert.Equal(ScanKind.Error, result.Kind);
        Assert.StartsWith(message, result.Message);
    }

    [Fact]
    public async Task BoxCodes_ImportedIntoWaitingBoxesAddedAndReset()
    {
        var (t, fbo, cab) = Setup();
        using var _ = t;
        var s = await fbo.CreateEmptyAsync(cab, "П");
        var b2 = await fbo.AddBoxAsync(s.Id);
        await fbo.AddBoxAsync(s.Id);   // empty: never waits for a code
        await fbo.AddItemsAsync(s.Boxes[0].Id, [(S, 1)]);
        await fbo.AddItemsAsync(b2.Id, [(M, 1)]);

        // The first two boxes hold items and the third stays empty.
        Assert.Equal(new BoxCodesImportResult(2, 0, 1, 0), await fbo.ImportBoxCodesAsync(s.Id, BoxFile("WB1", "WB2", "WB3")));
        // The same file again: its known codes are skipped, the unused one becomes a new box.
        Assert.Equal(new BoxCodesImportResult(0, 1, 0, 0), await fbo.ImportBoxCodesAsync(s.Id, BoxFile("WB1", "WB2", "WB3")));
        // The empty third box keeps no code, while WB3, which no box waiting for a code took, ends
        // up on a fourth box.
        Assert.Equal(["WB1", "WB2", null, "WB3"], (await fbo.GetAsync(s.Id))!.Boxes.Select(b => b.WbBoxBarcode));

        // Reset clears both the box codes and the print codes.
        await fbo.ResetBoxCodesAsync(s.Id);
        Assert.All((await fbo.GetAsync(s.Id))!.Boxes, b => Assert.Null(b.WbBoxBarcode ?? b.PrintCode));

        await fbo.CreateAsync(cab, "Другая", BoxFile("WB7"));
        var ex = await Assert.ThrowsAsync<ShipmentException>(() => fbo.ImportBoxCodesAsync(s.Id, BoxFile("WB7")));
        // A box code already used by another shipment refuses the whole import, and the message
        // names that shipment.
        Assert.StartsWith("Короба из этого файла уже есть в поставке «Другая» (WB7)", ex.Message);
    }

    [Fact]
    public async Task Export_LabelsFillRowsCompositionAndStatus()
    {
        var (t, fbo, cab) = Setup();
        using var _ = t;
        var s = await fbo.CreateAsync(cab, "П", BoxFile("WB0001", "WB0002", "WB0003"));
        var (b1, b2) = (s.Boxes[0].Id, s.Boxes[1].Id);
        await fbo.AddItemsAsync(b1, [(S, 2), (M, 1)]);
        await fbo.AddItemsAsync(b2, [(S, 1), (Cap, 1)]);

        var labels = await fbo.BuildBoxLabelsAsync(s.Id);
        // b1 holds one article in two sizes, so its title is the article. b2 mixes two products
        // and is titled КОРОБ-1. The big digits are the last four characters of the box code, so
        // WB0001 gives 0001. The counter divides by 3, the empty third box included. The empty box
        // gets no label.
        Assert.Equal([("ART-1", false, "PWB0001", "0001", "1/3"), ("КОРОБ-1", true, "PWB0002", "0002", "2/3")],
            labels.Select(l => (l.Title, l.IsMix, l.QrPayload, l.BigDigits, l.Counter)));
        await fbo.SetForceMixAsync(b1, true);
        // Forcing b1 to mix makes both boxes mix, numbered КОРОБ-1 and КОРОБ-2 in box order.
        Assert.Equal(["КОРОБ-1", "КОРОБ-2"], (await fbo.BuildBoxLabelsAsync(s.Id)).Select(l => l.Title));

        var path = Path.Combine(Path.GetTempPath(), $"fill-{Guid.NewGuid():N}.xlsx");
        try
        {
            var rows = await fbo.BuildFillRowsAsync(s.Id);
            // Each filled box contributes two barcodes, giving 4 rows. The empty third box
            // contributes none, so reading the file back gives two boxes.
            Assert.Equal(4, rows.Count);
            WbBoxFile.Write(path, rows);
            Assert.Equal(["WB0001", "WB0002"], WbBoxFile.Read(path).Select(r => r.BoxBarcode));
        }
        finally { File.Delete(path); }

        // Before any snapshot is saved, the shipment counts as not exported.
        Assert.False((await fbo.CompareWithExportedAsync(s.Id)).Exported);
        await fbo.SaveCompositionSnapshotAsync(s.Id, await fbo.GetCompositionAsync(s.Id));
        Assert.False((await fbo.CompareWithExportedAsync(s.Id)).HasChanges);
        await fbo.MarkExportedAsync(s.Id);
        var got = (await fbo.GetAsync(s.Id))!;
        Assert.Equal(ShipmentStatus.Exported, got.Status);
        Assert.NotNull(got.CompositionExportedAt);

        // Total items go from 2 + 1 + 1 + 1 = 5 to 7, and the only change listed is Cap going from
        // 1 to 3.
        await fbo.SetQuantityAsync(b2, Cap, 3);
        var diff = await fbo.CompareWithExportedAsync(s.Id);
        Assert.True(diff.HasChanges);
        Assert.Equal((5, 7), (diff.ExportedTotal, diff.CurrentTotal));
        Assert.Equal([$"{Cap}: было 1, стало 3"], diff.Changes);
    }

    [Fact]
    public async Task LabelsAndFillRows_WaitForBoxCodes()
    {
        var (t, fbo, cab) = Setup();
        using var _ = t;
        var s = await fbo.CreateEmptyAsync(cab, "П");
        // With every box empty, label building fails outright.
        Assert.Equal("Все короба пустые.", (await Assert.ThrowsAsync<ShipmentException>(() => fbo.BuildBoxLabelsAsync(s.Id))).Message);
        await fbo.AddItemsAsync(s.Boxes[0].Id, [(S, 1)]);
        // Once box 1 holds items but has no box code, both labels and fill rows are refused,
        // naming position 1.
        Assert.StartsWith("У коробов 1 ещё нет ШК", (await Assert.ThrowsAsync<ShipmentException>(() => fbo.BuildBoxLabelsAsync(s.Id))).Message);
        Assert.StartsWith("У коробов 1 ещё нет ШК", (await Assert.ThrowsAsync<ShipmentException>(() => fbo.BuildFillRowsAsync(s.Id))).Message);
    }

    [Fact]
    public async Task FindProducts_ListsSizesNumbersThenLettersThenOtherText()
    {
        var (t, fbo, cab) = Setup();
        using var _ = t;
        t.AddProduct(cab, 3, "TEE", ("2000000000042", "M"), ("2000000000059", "ONE SIZE"), ("2000000000066", "S"), ("2000000000073", "44"));

        // Numeric sizes come first, then letter sizes with S before M, then other text such as ONE
        // SIZE.
        Assert.Equal(["44", "S", "M", "ONE SIZE"], Assert.Single(await fbo.FindProductsAsync(cab, "TEE")).Sizes.Select(x => x.TechSize));
    }
}
