/*
 * Tests FbsService against WbStub, which acts as the marketplace API through WbMarketplaceClient.
 * A TestDb holds one cabinet and two products: ART-1 in sizes S and M, and ART-2 with no size.
 * Order adds an order to the stub. OnAssemblyAsync syncs orders and moves them into a supply.
 * CollectAsync looks up an order to collect by barcode. Most tests chain these steps as refresh,
 * assembly, collection and delivery. Assertions read both the local views and, through the client,
 * the stub's state, so each step is seen on both sides.
 */
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using BoxFlow.Data;
using BoxFlow.Stubs;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Tests;

public class FbsServiceTests : IDisposable
{
    private const string S = "2000000000011", M = "2000000000028", Other = "2000000000035";
    /// <summary>
    /// The full code set as the order's SGTIN. The stub must return it unchanged in the order's
    /// meta.
    /// </summary>
    private const string Kiz = "010460000000000821ABCDEFGHIJKLM\u001D91EE11\u001D92testtail";
    /// <summary>
    /// The first eight bytes that sticker and QR images are expected to start with.
    /// </summary>
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    private readonly TestDb _t = new();
    private readonly WbStub _wb = new();
    private readonly WbMarketplaceClient _client;
    private readonly FbsService _fbs;
    private readonly int _cab;

    public FbsServiceTests()
    {
        _client = new WbMarketplaceClient(new HttpClient(_wb));
        _fbs = new FbsService(_t.Factory, _client);
        _cab = _t.AddCabinet();
        _t.AddProduct(_cab, 1, "ART-1", (S, "S"), (M, "M"));
        _t.AddProduct(_cab, 2, "ART-2", (Other, ""));
    }

    public void Dispose() => _t.Dispose();

    private string T => _wb.Token;

    /// <summary>
    /// The Other barcode maps to ART-2 and any other barcode maps to ART-1. minutesAgo backdates
    /// the creation time, and cargo defaults to 1.
    /// </summary>
    private long Order(string sku, bool kiz = false, int minutesAgo = 0, int cargo = 1) =>
        _wb.AddOrder(sku == Other ? "ART-2" : "ART-1", sku == Other ? 2 : 1, sku, kiz, DateTimeOffset.Now.AddMinutes(-minutesAgo), cargoType: cargo);

    /// <summary>New orders synced and sent to assembly; returns the local supply.</summary>
    private async Task<FbsSupplyView> OnAssemblyAsync(params long[] ids)
    {
        await _fbs.RefreshAsync(_cab, T);
        await _fbs.MoveToAssemblyAsync(_cab, T, ids);
        // Expects exactly one undelivered supply, so callers pass orders that fit into one supply.
        return Assert.Single(await _fbs.GetSuppliesAsync(_cab, delivered: false));
    }

    private async Task<(FbsService.CollectLookup, FbsOrderView?)> CollectAsync(string sku) =>
        await _fbs.FindOrderToCollectAsync(_cab, sku, null);

    [Fact]
    public async Task Refresh_ImportsNewOrders_AndReportsThoseCancelledOnAssembly()
    {
        // a is created a minute before b, which fixes the order of the listings below.
        long a = Order(S, minutesAgo: 2), b = Order(M, minutesAgo: 1);

        var first = await _fbs.RefreshAsync(_cab, T);

        Assert.Equal((2, 2), (first.NewTotal, first.NewAdded));
        Assert.Equal([(a, "S", S, "Товар ART-1", "Склад на Лесной"), (b, "M", M, "Товар ART-1", "Склад на Лесной")],
            (await _fbs.GetOrdersAsync(_cab, FbsOrderStatus.New)).Select(o => (o.Id, o.TechSize, o.Barcode, o.Title, o.WarehouseName)));
        await _fbs.MoveToAssemblyAsync(_cab, T, [a]);
        _wb.Cancel(a);
        _wb.Cancel(b);

        var second = await _fbs.RefreshAsync(_cab, T);

        // Cancelled orders are not new, so nothing is counted as added. Only a, which was already
        // on assembly, is reported as cancelled in assembly, yet both become Cancelled locally.
        Assert.Equal((0, 0), (second.NewTotal, second.NewAdded));
        Assert.Equal([a], second.CancelledInAssembly.Select(o => o.Id));
        Assert.Equal([a, b], (await _fbs.GetOrdersAsync(_cab, FbsOrderStatus.Cancelled)).Select(o => o.Id));
    }

    [Fact]
    public async Task MoveToAssembly_PutsOrdersIntoANewWbSupply_WithTheirStickers()
    {
        long a = Order(S), b = Order(M);
        await _fbs.RefreshAsync(_cab, T);

        // With no target supply given, one marketplace supply is created for both orders.
        var result = await _fbs.MoveToAssemblyAsync(_cab, T, [a, b]);

        var wbId = Assert.Single(result.Supplies);
        Assert.Equal(2, result.Moved);
        Assert.Equal([a, b], (await _client.GetSupplyOrderIdsAsync(T, wbId)).Order());
        // Moving to assembly must also confirm the orders in the stub.
        Assert.All(await _client.GetStatusesAsync(T, [a, b]), s => Assert.Equal("confirm", s.SupplierStatus));
        var supply = Assert.Single(await _fbs.GetSuppliesAsync(_cab, delivered: false));
        Assert.Equal((wbId, 2, WbStub.Warehouse), (supply.WbSupplyId, supply.Orders, supply.WarehouseId));
        // Every order on assembly is expected to get a sticker number of digits, a space and four
        // digits.
        Assert.All(await _fbs.GetOrdersAsync(_cab, FbsOrderStatus.Assembly, supply.Id), o => Assert.Matches(@"^\d+ \d{4}$", o.StickerNumber));
    }

    [Fact]
    public async Task Collect_ScanSendsKizGetsStickerAndMarks_ThenUndoes()
    {
        var a = Order(S, kiz: true);
        await OnAssemblyAsync(a);

        var (found, order) = await CollectAsync(S);
        // An order created with kiz needs an SGTIN, and none is set yet.
        Assert.Equal((FbsService.CollectLookup.Found, true, (string?)null), (found, order!.NeedsSgtin, order.Sgtin));
        await _fbs.SetSgtinAsync(T, a, Kiz);
        Assert.Equal(Kiz, (await _client.GetOrdersMetaAsync(T, [a]))[0].MetaDetails!.Single().Value);
        // The order is found again by the SGTIN just set, with 0 passed as exceptOrderId.
        Assert.Equal(a, await _fbs.FindOrderBySgtinAsync(_cab, Kiz, exceptOrderId: 0));
        Assert.Equal(PngSignature, (await _fbs.GetStickerAsync(T, a))[..8]);
        await _fbs.SetCollectedAsync(a, true);

        (found, order) = await CollectAsync(S);
        // A collected order is still returned, flagged AlreadyCollected, with its SGTIN.
        Assert.Equal((FbsService.CollectLookup.AlreadyCollected, true, Kiz), (found, order!.IsCollected, order.Sgtin));

        await _fbs.SetCollectedAsync(a, false);
        // Undo runs in reverse: uncollect first, then delete the SGTIN. The stub's meta must end
        // up empty as well.
        await _fbs.DeleteSgtinAsync(T, a);
        (found, order) = await CollectAsync(S);
        Assert.Equal((FbsService.CollectLookup.Found, false, (string?)null), (found, order!.IsCollected, order.Sgtin));
        Assert.Empty((await _client.GetOrdersMetaAsync(T, [a]))[0].MetaDetails!);
    }

    [Fact]
    public async Task FindOrderBySticker_ByItsPartsOrItsBarcodeInAnyCase()
    {
        var a = Order(S);
        await OnAssemblyAsync(a);
        var view = (await _fbs.GetOrdersByIdsAsync(_cab, [a])).Single();
        await using var db = _t.Open();
        var barcode = db.FbsOrders.Single(o => o.Id == a).StickerBarcode;

        // The sticker matches both by its number written without the space and by its barcode in
        // lower case. An unrelated number finds nothing.
        Assert.Equal(a, (await _fbs.FindOrderByStickerAsync(_cab, view.StickerNumber!.Replace(" ", "")))?.Id);
        Assert.Equal(a, (await _fbs.FindOrderByStickerAsync(_cab, barcode.ToLowerInvariant()))?.Id);
        Assert.Null(await _fbs.FindOrderByStickerAsync(_cab, "12345"));
    }

    [Fact]
    public async Task PickList_GroupsNewOrdersByItem_InRouteOrder()
    {
        // Two S orders, one M order and one ART-2 order.
        Order(S); Order(S); Order(M); Order(Other);
        await _fbs.RefreshAsync(_cab, T);
        var storage = new StorageService(_t.Factory);
        await storage.AddAddressesAsync("A", 9, 10);
        // S is bound to A-10 and M to A-9, so sorting the addresses as plain text would put A-10
        // first.
        await storage.BindBarcodeAsync(_cab, (await storage.FindAddressAsync("A-10"))!.Id, S, wholeArticle: false);
        await storage.BindBarcodeAsync(_cab, (await storage.FindAddressAsync("A-9"))!.Id, M, wholeArticle: false);

        var rows = await _fbs.GetPickListAsync(_cab);

        // The expected route order puts A-9 before A-10. S's two orders merge into quantity 2.
        // ART-2, bound to no address, comes last with an empty address.
        Assert.Equal([("A-9", "ART-1", "M", 1), ("A-10", "ART-1", "S", 2), ("", "ART-2", "", 1)],
            rows.Select(r => (r.Address, r.Article, r.TechSize, r.Quantity)));
    }

    [Fact]
    public async Task DeleteEmptySupply_RemovesItHereAndInWb()
    {
        // A supply created straight through the client must be picked up by the refresh and
        // flagged CreatedInWb.
        var wbId = await _client.CreateSupplyAsync(T, "Создана в кабинете WB");
        await _fbs.RefreshAsync(_cab, T);
        var supply = Assert.Single(await _fbs.GetSuppliesAsync(_cab, delivered: false));
        Assert.Equal((wbId, true), (supply.WbSupplyId, supply.CreatedInWb));

        await _fbs.DeleteEmptySupplyAsync(T, supply.Id);

        Assert.Empty(await _fbs.GetSuppliesAsync(_cab, delivered: false));
        // After the delete, the stub answers NotFound for that supply.
        Assert.Equal(System.Net.HttpStatusCode.NotFound,
            (await Assert.ThrowsAsync<WbApiException>(() => _client.GetSupplyAsync(T, wbId))).Status);
    }

    [Fact]
    public async Task Deliver_ChecksTheSupply_ClosesItInWb_AndReturnsItsQr()
    {
        long a = Order(S, kiz: true), b = Order(M);
        var supply = await OnAssemblyAsync(a, b);
        await _fbs.SetSgtinAsync(T, a, Kiz);
        await _fbs.SetCollectedAsync(a, true);
        // Order a has its SGTIN and is collected, while b needs no SGTIN and is not collected. The
        // expected pair here is (1, 0).
        Assert.Equal((1, 0), await _fbs.CheckBeforeDeliverAsync(supply.Id));
        var point = Assert.Single(await _fbs.GetShippingPointsAsync(T, "казань", 1));

        // Delivering returns the QR image and must move both orders to Delivery, list the supply
        // as delivered and mark it done in the stub.
        var qr = await _fbs.DeliverAsync(T, supply.Id, point.Id, "courier", DateOnly.FromDateTime(DateTime.Today), Guid.NewGuid().ToString());

        Assert.Equal(PngSignature, qr![..8]);
        Assert.Equal([a, b], (await _fbs.GetOrdersAsync(_cab, FbsOrderStatus.Delivery, supply.Id)).Select(o => o.Id).Order());
        Assert.Equal(supply.Id, Assert.Single(await _fbs.GetSuppliesAsync(_cab, delivered: true)).Id);
        Assert.True((await _client.GetSupplyAsync(T, supply.WbSupplyId)).Done);
    }

    [Fact]
    public async Task Refresh_FindsOrdersOfAWbSupplyInWbHistory_DeeperOnRequest()
    {
        var known = Order(M, kiz: true);
        // An order created twenty days ago, placed into a supply made straight through the client.
        var old = _wb.AddOrder("ART-1", 1, S, createdAt: DateTimeOffset.Now.AddDays(-20));
        var wbId = await _client.CreateSupplyAsync(T, "Собрана в кабинете WB");
        await _client.AddOrdersToSupplyAsync(T, wbId, [old]);

        await _fbs.RefreshAsync(_cab, T);
        // A plain refresh leaves the old order unfound and counts it as missing.
        Assert.Equal(1, await _fbs.GetMissingOrdersCountAsync(_cab));
        var result = await _fbs.RefreshAsync(_cab, T, searchMissing: true);

        // The deeper search finds it outside the local data. Its supply appears with it on
        // assembly, while the newer order stays New.
        Assert.Equal(1, result.ConfirmedOutside);
        Assert.Equal(0, await _fbs.GetMissingOrdersCountAsync(_cab));
        var supply = Assert.Single(await _fbs.GetSuppliesAsync(_cab, delivered: false));
        var order = Assert.Single(await _fbs.GetOrdersAsync(_cab, FbsOrderStatus.Assembly, supply.Id));
        Assert.Equal((old, true, wbId, WbStub.Warehouse), (order.Id, order.NeedsSgtin, supply.WbSupplyId, supply.WarehouseId));
        Assert.Equal(known, Assert.Single(await _fbs.GetOrdersAsync(_cab, FbsOrderStatus.New)).Id);
    }

    // ---- rules the jobs rest on

    [Fact]
    public async Task Refresh_KeepsTheMissingOrderOfASupplyNotSearchedThisTime()
    {
        var first = _wb.AddOrder("ART-1", 1, S, createdAt: DateTimeOffset.Now.AddDays(-20));
        await _client.AddOrdersToSupplyAsync(T, await _client.CreateSupplyAsync(T, "A"), [first]);
        await _fbs.RefreshAsync(_cab, T);
        var second = _wb.AddOrder("ART-1", 1, M, createdAt: DateTimeOffset.Now.AddDays(-20));
        await _client.AddOrdersToSupplyAsync(T, await _client.CreateSupplyAsync(T, "B"), [second]);

        // The first order waits an hour before its next search; only the second is searched and missed.
        await _fbs.RefreshAsync(_cab, T);

        // The first order is still counted even though it was not searched this time, so the count
        // is 2 rather than 1.
        Assert.Equal(2, await _fbs.GetMissingOrdersCountAsync(_cab));
    }

    [Fact]
    public async Task CollectLookup_TellsAnOrderStillNewFromNone()
    {
        Order(S);
        await _fbs.RefreshAsync(_cab, T);

        // An order that exists but is still New gives Undelivered. A barcode with no order at all
        // gives Missing.
        Assert.Equal(FbsService.CollectLookup.Undelivered, (await CollectAsync(S)).Item1);
        Assert.Equal(FbsService.CollectLookup.Missing, (await CollectAsync(Other)).Item1);
    }

    [Fact]
    public async Task MoveToAssembly_JoinsTheOpenSupplyOfItsCargo_AnotherCargoGetsItsOwn()
    {
        // c has another cargo type, so it cannot join a's supply.
        long a = Order(S), b = Order(M), c = Order(Other, cargo: 2);
        var supply = await OnAssemblyAsync(a);

        var result = await _fbs.MoveToAssemblyAsync(_cab, T, [b, c], supply.Id);

        // b joins the target supply, and c is moved into a supply of its own. That gives 2 moved,
        // 1 outside the target and 2 supplies.
        Assert.Equal((2, 1, 2), (result.Moved, result.NotInTarget, result.Supplies.Count));
        Assert.Equal([a, b], (await _client.GetSupplyOrderIdsAsync(T, supply.WbSupplyId)).Order());
        // a is already on assembly, so moving it again is refused.
        await Assert.ThrowsAsync<FbsException>(() => _fbs.MoveToAssemblyAsync(_cab, T, [a]));
    }

    [Fact]
    public async Task Supplies_WithOrdersAreNotDeleted_AndOneWbRefusesStaysOpen()
    {
        var a = Order(S, kiz: true);
        var supply = await OnAssemblyAsync(a);

        // A supply that still holds orders cannot be deleted as empty.
        await Assert.ThrowsAsync<FbsException>(() => _fbs.DeleteEmptySupplyAsync(T, supply.Id));
        // a needs an SGTIN it lacks and is not collected. The expected pair is (1, 1).
        Assert.Equal((1, 1), await _fbs.CheckBeforeDeliverAsync(supply.Id));
        var refused = await Assert.ThrowsAsync<WbDeliverException>(() =>
            _fbs.DeliverAsync(T, supply.Id, 101, "courier", DateOnly.FromDateTime(DateTime.Today), Guid.NewGuid().ToString()));

        // Delivering to point 101 is refused. The exception lists a, and the supply stays among
        // the undelivered ones.
        Assert.Equal(a, Assert.Single(refused.Orders).Id);
        Assert.Equal(supply.Id, Assert.Single(await _fbs.GetSuppliesAsync(_cab, delivered: false)).Id);
    }

    [Fact]
    public async Task Refresh_FollowsSupplyDeliveredInWb_AndDropsOldStickerImages()
    {
        // old is backdated 31 days, one day past the 30-day image limit.
        long a = Order(S), old = Order(M, minutesAgo: 31 * 24 * 60);
        var supply = await OnAssemblyAsync(a, old);
        // The supply is delivered straight through the client, so the service learns of it only by
        // refreshing.
        await _client.SetShippingMethodAsync(T, supply.WbSupplyId, 101, "courier", DateOnly.FromDateTime(DateTime.Today));
        await _client.DeliverAsync(T, supply.WbSupplyId);

        // A new instance, as after a restart: its first refresh also drops sticker images older than 30 days.
        await new FbsService(_t.Factory, _client).RefreshAsync(_cab, T);

        Assert.NotNull(Assert.Single(await _fbs.GetSuppliesAsync(_cab, delivered: true)).DeliveredAt);
        Assert.Equal(2, (await _fbs.GetOrdersAsync(_cab, FbsOrderStatus.Delivery, supply.Id)).Count);
        await using var db = _t.Open();
        var images = await db.FbsOrders.ToDictionaryAsync(o => o.Id, o => o.StickerPng != null);
        // a's sticker image is kept, while old's is dropped.
        Assert.Equal((true, false), (images[a], images[old]));
    }
}
