/*
 * Checks how GtinService builds a cabinet's per-barcode GTIN list from three sources: card
 * barcodes, stored marking codes and hand-entered values. It also checks how kinds and manual
 * entries are edited. Each test makes its own TestDb, and the service reads through that
 * database's factory, so rows added via TestDb are visible to it.
 */
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Models;
using BoxFlow.Data;

namespace BoxFlow.Tests;

public class GtinServiceTests
{
    /// <summary>
    /// The test below expects GTIN entries only under Card; Wb must get none.
    /// </summary>
    private const string Card = "4600000000015", Wb = "2000000000011";

    [Fact]
    public async Task Gtins_FromCardCodesAndHandMergedKindSetManualOneRemoved()
    {
        using var t = new TestDb();
        var cab = t.AddCabinet();
        t.AddProduct(cab, 1, "ART-1", (Card, "S"), (Wb, "M"));
        // Two codes share one GTIN. The third repeats the card barcode with a leading zero, so the
        // merged list should show that GTIN once with source Card rather than Codes.
        t.Add(new MarkingCode { CabinetId = cab, Barcode = Card, Code = "c1", Gtin = "04600000000039" },
            new MarkingCode { CabinetId = cab, Barcode = Card, Code = "c2", Gtin = "04600000000039" },
            new MarkingCode { CabinetId = cab, Barcode = Card, Code = "c3", Gtin = "04600000000015" });
        var gtins = new GtinService(t.Factory);

        // The spaces around the input are dropped, and the 13-digit value is stored as 14 digits
        // with a leading zero.
        await gtins.AddManualAsync(cab, Card, " 4607000000014 ", GtinKind.Bought);
        await gtins.SetKindAsync(cab, Card, "04600000000015", GtinKind.Our);
        var all = await gtins.GetAllAsync(cab);
        Assert.Equal([("04600000000015", GtinKind.Our, GtinSource.Card), ("04600000000039", GtinKind.Unknown, GtinSource.Codes),
                ("04607000000014", GtinKind.Bought, GtinSource.Manual)],
            all[Card].Select(g => (g.Gtin, g.Kind, g.Source)));
        Assert.False(all.ContainsKey(Wb));   // a WB barcode is no GTIN

        await gtins.RemoveManualAsync(cab, Card, "04607000000014");
        await gtins.RemoveManualAsync(cab, Card, "04600000000015");   // found by itself: not removed
        Assert.Equal([("04600000000015", GtinKind.Our), ("04600000000039", GtinKind.Unknown)],
            (await gtins.GetAllAsync(cab))[Card].Select(g => (g.Gtin, g.Kind)));
    }

    /// <summary>
    /// The cases are 12 digits, a 13-digit value differing from Card only in the last digit, and a
    /// value with a space and a letter. Each must throw and leave nothing stored.
    /// </summary>
    [Theory]
    [InlineData("460000000001")]
    [InlineData("4600000000016")]
    [InlineData("46000000000 1x")]
    public async Task AddManualAsync_RefusesAWrongGtin(string text)
    {
        using var t = new TestDb();
        var (gtins, cab) = (new GtinService(t.Factory), t.AddCabinet());
        await Assert.ThrowsAsync<MarkingException>(() => gtins.AddManualAsync(cab, Card, text, GtinKind.Our));
        Assert.Empty(await gtins.GetAllAsync(cab));
    }
}
