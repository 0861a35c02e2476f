/*
 * Exercises the label template store on a fresh TestDb. The built-in standard template appears on
 * the first list. Saving checks the name and size, duplicates get numbered copy names, and each
 * marking kind has one default. Rotation, subject bindings and deletion are also covered. The last
 * test checks the product rows offered for printing: one row per size of a cabinet's products,
 * keyed by the WB barcode, plus a lookup that maps every barcode to its row.
 */
using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;
using BoxFlow.Data;

namespace BoxFlow.Tests;

public class LabelTemplateServiceTests
{
    [Fact]
    public async Task Templates_SavedDuplicatedMadeDefaultRotatedBoundAndDeleted()
    {
        using var t = new TestDb();
        var labels = new LabelTemplateService(t.Factory);
        var standard = Assert.Single(await labels.ListAsync());
        Assert.Equal(("Стандарт 58×40", true, false), (standard.Name, standard.IsDefault, standard.HasMarking));

        // The name has surrounding spaces; the list later shows it trimmed as "С ЧЗ".
        var withCode = LabelTemplateService.NewStandard(" С ЧЗ ", 58, 60);
        // Adding a Marking element puts this template in the other kind, the one with a ЧЗ code.
        withCode.ElementsJson = LabelLayout.Serialize([.. LabelLayout.Standard(58, 60), new LabelElement { Kind = LabelElementKind.Marking }]);
        var markingId = await labels.SaveAsync(withCode);
        // Two duplicates of the same source get "(копия)" and then "(копия 2)" appended to the
        // name.
        var copyId = await labels.DuplicateAsync(markingId);
        var copy2Id = await labels.DuplicateAsync(markingId);
        var list = await labels.ListAsync();
        // Ordinal ordering keeps the expected array independent of culture rules for Cyrillic.
        Assert.Equal(["С ЧЗ", "С ЧЗ (копия 2)", "С ЧЗ (копия)", "Стандарт 58×40"], list.Select(x => x.Name).Order(StringComparer.Ordinal));
        // Each kind (with and without a ЧЗ code) has its own default: the first template of the kind.
        Assert.Equal([standard.Id, markingId], list.Where(x => x.IsDefault).Select(x => x.Id).Order());

        // Making the copy default takes the flag only from markingId, which is of the same kind;
        // the standard template stays default.
        await labels.SetDefaultAsync(copyId);
        await labels.SetRotateAsync(copyId, true);
        list = await labels.ListAsync();
        Assert.Equal([standard.Id, copyId], list.Where(x => x.IsDefault).Select(x => x.Id).Order());
        Assert.True(list.Single(x => x.Id == copyId).Rotate);

        // The standard and markingId can both be bound to one subject because they are of
        // different kinds.
        await labels.SetSubjectAsync(standard.Id, "Футболки", true);
        await labels.SetSubjectAsync(markingId, "Футболки", true);
        await labels.SetSubjectAsync(copyId, " Футболки ", true);   // replaces the other template of its kind
        Assert.Equal([standard.Id, copyId], (await labels.GetSubjectsAsync()).Select(x => x.TemplateId).Order());
        // Passing false removes the standard's binding, so once copyId is deleted no binding is
        // left.
        await labels.SetSubjectAsync(standard.Id, "Футболки", false);

        // Deleting copyId also drops its subject binding, while the other copy stays.
        await labels.DeleteAsync(copyId);
        Assert.Empty(await labels.GetSubjectsAsync());
        Assert.DoesNotContain(copyId, (await labels.ListAsync()).Select(x => x.Id));
        Assert.Contains(copy2Id, (await labels.ListAsync()).Select(x => x.Id));
    }

    /// <summary>
    /// The taken-name case starts with a space, so names are trimmed before the uniqueness check.
    /// StartsWith lets the size message carry extra text.
    /// </summary>
    [Theory]
    [InlineData(" ", 58, 40, "Укажите название шаблона.")]
    [InlineData("Новый", 9.9, 40, "Размер этикетки")]
    [InlineData("Новый", 58, 300.1, "Размер этикетки")]
    [InlineData(" Стандарт 58×40", 58, 40, "Шаблон «Стандарт 58×40» уже есть.")]
    public async Task SaveAsync_RefusesEmptyNamesWrongSizesAndTakenNames(string name, double w, double h, string message)
    {
        using var t = new TestDb();
        var labels = new LabelTemplateService(t.Factory);
        // Listing first makes the standard template exist, which the taken-name case relies on.
        await labels.ListAsync();
        var ex = await Assert.ThrowsAsync<LabelTemplateException>(() => labels.SaveAsync(LabelTemplateService.NewStandard(name, w, h)));
        Assert.StartsWith(message, ex.Message);
    }

    [Fact]
    public async Task Products_PrintOneLabelPerSizeAndEveryBarcodeFindsIt()
    {
        using var t = new TestDb();
        var cab = t.AddCabinet();
        // Size S has a card GTIN beside the WB barcode; size M has only its GTIN.
        t.AddProduct(cab, 1, "ART-1", ("4600000000015", "S"), ("2000000000011", "S"), ("4600000000022", "M"));
        // A product in another cabinet must not appear among cab's rows.
        t.AddProduct(t.AddCabinet("Другой"), 1, "ЧУЖОЙ", ("2000000000099", "S"));
        var labels = new LabelTemplateService(t.Factory);

        var products = await labels.GetProductsAsync(cab);
        // Size S has two barcodes but yields one row, under the WB barcode. M has only its GTIN,
        // so that becomes its barcode.
        Assert.Equal([("2000000000011", "S"), ("4600000000022", "M")], products.Select(p => (p.Barcode, p.Size)).Order());
        Assert.All(products, p => Assert.Equal(("ART-1", "Товар ART-1", "Футболки"), (p.VendorCode, p.Title, p.Subject)));

        var byBarcode = await labels.GetProductsByBarcodeAsync(cab);
        // All three barcodes of ART-1 are keys, and the card GTIN of S resolves to the S row.
        Assert.Equal(3, byBarcode.Count);
        Assert.Equal("2000000000011", byBarcode["4600000000015"].Barcode);
    }
}
