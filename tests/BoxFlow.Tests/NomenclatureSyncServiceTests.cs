/*
 * Tests NomenclatureSyncService, which copies WB catalogue cards into a cabinet's products and
 * barcodes. WbStub serves as the HTTP handler behind WbContentClient, and each test instance gets
 * its own stub, database and cabinet. The tests check the first full load and later change-only
 * syncs. They also check that a full sync drops cards WB no longer has, that pages are read in
 * turn with progress, and that a full load is forced after a week.
 */
using BoxFlow.Core.Labels;
using BoxFlow.Core.Wb;
using BoxFlow.Data;
using BoxFlow.Stubs;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Tests;

public class NomenclatureSyncServiceTests : IDisposable
{
    private readonly TestDb _t = new();
    /// <summary>
    /// The stub plays the WB content API and keeps the cards the tests add, change or remove.
    /// </summary>
    private readonly WbStub _wb = new();
    private readonly NomenclatureSyncService _sync;
    private readonly int _cab;

    public NomenclatureSyncServiceTests()
    {
        // The service reads through a context factory, so each check below opens its own context
        // to see saved rows.
        _sync = new NomenclatureSyncService(_t.Factory, new WbContentClient(new HttpClient(_wb)));
        _cab = _t.AddCabinet();
    }

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Each size gets one SKU, which becomes a barcode. The Цвет characteristic is an array that
    /// the sync joins into "белый, синий". The small photo is the one expected as PhotoUrl.
    /// </summary>
    private static WbCard Card(long nmId, string vendorCode, params (string Size, string Sku)[] sizes) => new()
    {
        NmId = nmId, VendorCode = vendorCode, Brand = "Бренд", Title = "Футболка " + vendorCode, SubjectName = "Футболки",
        Sizes = sizes.Select(s => new WbSize { TechSize = s.Size, Skus = [s.Sku] }).ToList(),
        Characteristics = [new() { Name = "Цвет", Value = new[] { "белый", "синий" } }, new() { Name = "Состав", Value = "хлопок" }],
        Photos = [new() { Big = $"https://img/{nmId}/big.jpg", Small = $"https://img/{nmId}/c246x328.jpg" }],
    };

    /// <summary>
    /// Passes the stub's token, so requests are accepted by the stub.
    /// </summary>
    private Task<NomenclatureSyncResult> SyncAsync(bool full = false, IProgress<int>? progress = null) =>
        _sync.SyncAsync(_cab, _wb.Token, progress, CancellationToken.None, full);

    [Fact]
    public async Task Sync_LoadsCards_ThenTheirChanges_ThenAllDroppingCardsGoneFromWb()
    {
        _wb.AddCard(Card(1, "ART-1", ("S", "2000000000011"), ("M", "2000000000028")));
        _wb.AddCard(Card(2, "ART-2", ("", "2000000000035")));
        var reports = new Reports<int>();

        // The first sync has nothing to build on, so it is full: 2 products, 3 barcodes, none
        // removed, and one progress report of 2 cards.
        Assert.Equal(new NomenclatureSyncResult(true, 2, 3, 0), await SyncAsync(progress: reports));
        Assert.Equal([2], reports);
        await using (var db = _t.Open())
        {
            var p = await db.Products.Include(x => x.Barcodes).SingleAsync(x => x.NmId == 1);
            Assert.Equal(("ART-1", "Бренд", "Футболка ART-1", "Футболки", "белый, синий", "https://img/1/c246x328.jpg"),
                (p.VendorCode, p.Brand, p.Title, p.SubjectName, p.Color, p.PhotoUrl));
            Assert.Equal("хлопок", ProductCharacteristics.Parse(p.CharacteristicsJson)["Состав"]);
            Assert.Equal([("2000000000011", "S"), ("2000000000028", "M")], p.Barcodes.OrderBy(b => b.Barcode).Select(b => (b.Barcode, b.TechSize)));
        }

        _wb.ChangeCard(1, c => c.Sizes.RemoveAt(1));
        _wb.RemoveCard(2);
        // The change-only sync sees card 1 with its one remaining barcode, but not card 2's
        // removal, so 0 are removed.
        Assert.Equal(new NomenclatureSyncResult(false, 1, 1, 0), await SyncAsync());
        // Only the full sync notices card 2 is gone and removes it along with its barcode.
        Assert.Equal(new NomenclatureSyncResult(true, 1, 1, 1), await SyncAsync(full: true));

        await using (var db = _t.Open())
        {
            Assert.Equal([1L], await db.Products.Select(p => p.NmId).ToListAsync());
            Assert.Equal(["2000000000011"], await db.ProductBarcodes.Select(b => b.Barcode).ToListAsync());
        }
    }

    // ---- rules the job rests on

    [Fact]
    public async Task Sync_TakesCharacteristicNamesThatDifferInCaseAsOne()
    {
        var card = Card(1, "ART-1", ("S", "2000000000011"));
        // The names differ only in case, so they are one characteristic and the later value,
        // синий, wins.
        card.Characteristics = [new() { Name = "Цвет", Value = "белый" }, new() { Name = "цвет", Value = "синий" }];
        _wb.AddCard(card);

        await SyncAsync();

        Assert.Equal("синий", (await _t.Open().Products.SingleAsync()).Color);
    }

    [Fact]
    public async Task Sync_ReadsAllPages_AndChangesOnlyFromTheNewestPage()
    {
        // Produces 230 cards with 13-digit barcodes, for example card 7 gets 2000000000007.
        for (var nm = 1; nm <= 230; nm++)
            _wb.AddCard(Card(nm, $"A{nm}", ("", $"20000{nm:D8}")));
        var reports = new Reports<int>();

        Assert.Equal((230, 230), ((await SyncAsync(progress: reports)).Products, (await _t.Open().ProductBarcodes.CountAsync())));
        // Progress is cumulative per page of 100: 100, 200, then 230.
        Assert.Equal([100, 200, 230], reports);

        _wb.ChangeCard(5, c => c.Title = "Новое");
        reports.Clear();
        // After the full load only the changed card 5 is read, so one product and one report.
        Assert.Equal(1, (await SyncAsync(progress: reports)).Products);
        Assert.Equal([1], reports);
        Assert.Equal("Новое", (await _t.Open().Products.SingleAsync(p => p.NmId == 5)).Title);
    }

    [Theory]
    [InlineData(6, false)]
    [InlineData(8, true)]
    public async Task Sync_LoadsEverythingByItselfOnceAWeek(int daysSinceFull, bool full)
    {
        // The first sync sets the cabinet's full-sync time, which is then moved back by the given
        // days: 6 days gives a change-only sync, 8 days a full one.
        _wb.AddCard(Card(1, "ART-1", ("S", "2000000000011")));
        await SyncAsync();
        await using (var db = _t.Open())
            await db.Cabinets.ExecuteUpdateAsync(u => u.SetProperty(c => c.CardsFullSyncAt, DateTime.Now.AddDays(-daysSinceFull)));

        Assert.Equal(full, (await SyncAsync()).Full);
    }
}
