/*
 * Tests for MarkingService, which stores ЧЗ codes per cabinet and size barcode and hands them out
 * for labels. Each test calls Setup to get its own in-memory TestDb, with one cabinet and article
 * ART-1 in sizes S and M. The tests import code files and take codes with label numbers. They also
 * release, delete and scan codes, then read back counts and lists. Label numbering is shared by
 * all sizes of an article and starts over each day.
 */
using BoxFlow.Core.Fbs;
using BoxFlow.Core.Models;
using BoxFlow.Data;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Tests;

public class MarkingServiceTests
{
    /// <summary>
    /// S and M are the size barcodes Setup gives ART-1. G1 and G2 are 14-digit GTINs that imported
    /// codes carry, and they are independent of the barcodes.
    /// </summary>
    private const string S = "2000000000011", M = "2000000000028", G1 = "04600000000015", G2 = "04600000000022";

    /// <summary>A ЧЗ code as its files hold it: 01 GTIN 21 serial, GS, 91 key, GS, 92 signature.</summary>
    private static string Code(string gtin, string serial) => $"01{gtin}21{serial}\u001D91EE10\u001D92c2lnbmF0dXJlc2lnbmF0dXJlc2lnbmF0dXJlc2lnbg==";

    /// <summary>
    /// Lines are joined with CRLF, one code per serial, so the import must cope with Windows line
    /// ends.
    /// </summary>
    private static string File(string gtin, params string[] serials) => string.Join("\r\n", serials.Select(s => Code(gtin, s)));

    /// <summary>
    /// The caller owns the returned TestDb and disposes it.
    /// </summary>
    private static (TestDb, MarkingService, int) Setup()
    {
        var t = new TestDb();
        var cab = t.AddCabinet();
        t.AddProduct(cab, 1, "ART-1", (S, "S"), (M, "M"));
        return (t, new MarkingService(t.Factory), cab);
    }

    [Fact]
    public async Task CodesFile_ImportedCountedListedAndFreeCodesDeleted()
    {
        var (t, marking, cab) = Setup();
        using var _ = t;
        t.Add(new MarkingCode { CabinetId = t.AddCabinet("Другой"), Barcode = S, Code = Code(G1, "held"), Gtin = G1, Serial = "held" },
            new MarkingCode { CabinetId = cab, Barcode = M, Code = Code(G2, "m1"), Gtin = G2, Serial = "m1" });

        // Traced: s1, s2 and s3 are added (3). The second s1 counts as a file duplicate (1).
        // "held" already sits in another cabinet, which the expected counts treat as already
        // loaded (1). "не код" is invalid (1), and the empty line is counted nowhere.
        var text = string.Join("\n", Code(G1, "s1"), Code(G1, "s2"), Code(G1, "s1"), Code(G1, "held"), Code(G2, "s3"), "не код", "");
        var r = await marking.ImportAsync(cab, S, text, "коды.csv");
        Assert.Equal((3, 1, 1, 1), (r.Added, r.AlreadyLoaded, r.Invalid, r.DuplicatesInFile));
        Assert.Equal([G1, G2], r.Gtins);
        Assert.Equal([M], r.OtherBarcodes);
        // A second import of the same text adds nothing, so a re-sent file is harmless.
        Assert.Equal(0, (await marking.ImportAsync(cab, S, text, "коды.csv")).Added);

        var counts = await marking.GetCountsAsync(cab);
        // Nothing is taken yet, so both numbers of S's count equal its 3 codes, and M keeps its
        // single code.
        Assert.Equal([(S, new MarkingCount(3, 3)), (M, new MarkingCount(1, 1))], counts.OrderBy(c => c.Key).Select(c => (c.Key, c.Value)));
        // Only free codes of S are grouped: G1 has s1 and s2, G2 has s3.
        Assert.Equal([(G1, 2), (G2, 1)], (await marking.GetFreeByGtinAsync(cab, [S]))[S].OrderBy(g => g.Key).Select(g => (g.Key, g.Value)));

        // Taking one code marks s1 printed with label number 1, so DeleteFreeAsync below removes
        // only the other two.
        await marking.TakeAsync(cab, S, 1, null, null);
        Assert.Equal(2, await marking.DeleteFreeAsync(cab, S));
        var left = Assert.Single(await marking.ListAsync(cab, S));
        // The kept row still holds its source file name and label number after the free codes are
        // deleted.
        Assert.Equal(("s1", G1, "коды.csv", true, 1), (left.Serial, left.Gtin, left.SourceFile, left.Printed, left.LabelNo));
    }

    [Fact]
    public async Task ImportAsync_RefusesAFileWithoutCodes()
    {
        var (t, marking, cab) = Setup();
        using var _ = t;
        // Neither line is a full code: one is a bare barcode and one lacks the serial group, so
        // both count as bad lines and the import throws instead of adding nothing.
        var ex = await Assert.ThrowsAsync<MarkingException>(() => marking.ImportAsync(cab, S, "4600000000015\n01046000000000152", "x.csv"));
        Assert.StartsWith("В файле нет кодов ЧЗ (строк не по формату: 2)", ex.Message);
    }

    [Fact]
    public async Task Codes_TakenWithLabelNumbersReleasedAndNumberingRestarted()
    {
        var (t, marking, cab) = Setup();
        using var _ = t;
        await marking.ImportAsync(cab, S, File(G1, "a", "b", "c"), "s.csv");
        await marking.ImportAsync(cab, M, File(G2, "d"), "m.csv");

        // Codes go out in import order, and each gets the next label number and the order id at
        // the same position in the list.
        var taken = await marking.TakeAsync(cab, S, 2, [101, 102], null);
        Assert.Equal([("a", 1, 101L), ("b", 2, 102L)], taken.Select(c => (c.Serial, c.LabelNo ?? 0, c.FbsOrderId ?? 0)));
        // Both sizes belong to one article: its numbering goes on.
        Assert.Equal(3, Assert.Single(await marking.TakeAsync(cab, M, 1, null, G2)).LabelNo);
        // The last number read through S is 3 because M's take continued ART-1's numbering.
        Assert.Equal(3, await marking.GetLastLabelNoAsync(cab, S));
        // Order 103 has no code, so it is absent from the map rather than mapped to null.
        Assert.Equal([101L, 102L], (await marking.GetForOrdersAsync([101, 102, 103])).Keys.Order());

        // Released codes become free again and lose their order link, as the next two checks show.
        await marking.ReleaseAsync(taken.Select(c => c.Id));
        Assert.Equal(new MarkingCount(3, 3), (await marking.GetCountsAsync(cab))[S]);
        Assert.Empty(await marking.GetForOrdersAsync([101, 102]));

        // Resetting through M clears the number for S too, since the counter belongs to the
        // article.
        await marking.ResetLabelNoAsync(cab, M);
        Assert.Equal(0, await marking.GetLastLabelNoAsync(cab, S));
        Assert.Equal(1, Assert.Single(await marking.TakeAsync(cab, S, 1, null, null)).LabelNo);
    }

    [Fact]
    public async Task LabelNumbers_StartFromOneEachDay()
    {
        var (t, marking, cab) = Setup();
        using var _ = t;
        await marking.ImportAsync(cab, S, File(G1, "a", "b", "c"), "s.csv");
        await marking.TakeAsync(cab, S, 2, null, null);
        // Moving every print time to just before today makes the earlier numbers count as another
        // day's.
        await using (var db = t.Open())
            await db.MarkingCodes.Where(m => m.PrintedAt != null)
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.PrintedAt, DateTime.Today.AddMinutes(-1)));
        Assert.Equal(0, await marking.GetLastLabelNoAsync(cab, S));
        Assert.Equal(1, Assert.Single(await marking.TakeAsync(cab, S, 1, null, null)).LabelNo);
    }

    /// <summary>
    /// Only two G1 codes exist: asking for 3 fails, and asking for 1 with G2 finds none free under
    /// that GTIN.
    /// </summary>
    [Theory]
    [InlineData(3, null, "Не хватает кодов ЧЗ для 2000000000011: нужно 3, свободно 2.")]
    [InlineData(1, G2, "Не хватает кодов ЧЗ для 2000000000011: нужно 1, свободно 0.")]
    public async Task TakeAsync_RefusesWhenTooFewFreeCodes(int count, string? gtin, string message)
    {
        var (t, marking, cab) = Setup();
        using var _ = t;
        await marking.ImportAsync(cab, S, File(G1, "a", "b"), "s.csv");
        Assert.Equal(message, (await Assert.ThrowsAsync<MarkingException>(() => marking.TakeAsync(cab, S, count, null, gtin))).Message);
        // A refused take leaves both codes free.
        Assert.Equal(2, (await marking.GetCountsAsync(cab))[S].Free);
    }

    [Fact]
    public async Task ScannedCode_FoundByItsGtinAndSerialAndTiedToAnOrder()
    {
        var (t, marking, cab) = Setup();
        using var _ = t;
        // The serials s1 and s19 share a prefix, which the scan checks below depend on.
        await marking.ImportAsync(cab, S, File(G1, "s1", "s19"), "s.csv");

        // A scanner that loses the GS separators still gives the code's GTIN and serial.
        var found = await marking.FindAsync(cab, Kiz.Normalize($"01{G1}21s191EE1092abc")!);
        Assert.Equal(("s1", S), (found!.Serial, found.Barcode));
        // The full code with its separators finds s19 exactly.
        Assert.Equal("s19", (await marking.FindAsync(cab, Kiz.Normalize(Code(G1, "s19"))!))!.Serial);
        // Serial s2 was never imported, so nothing is found.
        Assert.Null(await marking.FindAsync(cab, Kiz.Normalize($"01{G1}21s2\u001D91EE10")!));
        // A code is found only within its own cabinet.
        Assert.Null(await marking.FindAsync(t.AddCabinet("Другой"), Kiz.Normalize(Code(G1, "s1"))!));

        // Tying the code to order 555 makes it the code GetForOrdersAsync returns for that order.
        await marking.SetOrderAsync(found.Id, 555);
        Assert.Equal(found.Id, (await marking.GetForOrdersAsync([555]))[555].Id);
    }
}
