using BoxFlow.Core.Fbs;
using BoxFlow.Core.Models;
using BoxFlow.Core.Storage;
using BoxFlow.Core.Wb;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

public partial class FbsService
{
    public async Task<List<FbsSupplyView>> GetSuppliesAsync(int cabinetId, bool delivered,
        long? warehouseId = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Закрытые поставки комплектовщику не нужны — не таскаем их сразу вместе с заказами.
        var q = db.FbsSupplies.AsNoTracking().Where(s => s.CabinetId == cabinetId && (s.DeliveredAt != null) == delivered);
        // Склад 0 — поставки прошлых версий, их показываем при любом выбранном складе.
        if (warehouseId.HasValue) q = q.Where(s => s.WarehouseId == warehouseId || s.WarehouseId == 0);
        // «Сегодня собранные» обещает последние 100 — сортируем на БД, а не отдаём всю историю.
        q = (delivered ? q.OrderByDescending(s => s.DeliveredAt).Take(100) : q.OrderBy(s => s.CreatedAt));
        // Canceled orders are excluded from both counts, so a batch whose only orders were
        // canceled shows zero and still counts as empty.
        var list = await q
            .Select(s => new FbsSupplyView(s.Id, s.WbSupplyId, s.Name, s.WarehouseName,
                s.CargoType, s.CreatedAt, s.DeliveredAt,
                s.Orders.Count(o => o.Status != FbsOrderStatus.Cancelled),
                s.Orders.Count(o => o.Status != FbsOrderStatus.Cancelled && o.CollectedAt != null), s.WarehouseId, s.CreatedInWb))
            .ToListAsync(ct);

        // Заказы, отданные в «Сборку», но ещё без поставки объединять не в чем — они висят так,
        // что из программы их не прицепить и не унести.
        if (!delivered)
        {
            // Only the collected timestamps are loaded, which is enough to count totals and
            // collected ones without materialising orders.
            var orphans = await db.FbsOrders
                .Where(o => o.CabinetId == cabinetId && o.Status == FbsOrderStatus.Assembly && o.SupplyId == null &&
                            (warehouseId == null || o.WarehouseId == warehouseId))
                .Select(o => o.CollectedAt)
                .ToListAsync(ct);
            // A synthetic batch with id 0 and an empty supply id collects orders on assembly that
            // have no batch yet; callers must not treat id 0 as a stored supply.
            if (orphans.Count > 0)
                list.Add(new FbsSupplyView(0, "", "Поставка не определена", "", 0,
                    DateTime.Now, null, orphans.Count, orphans.Count(c => c != null), 0, false));
        }

        return list;
    }

    public async Task<List<FbsPickRow>> GetPickListAsync(int cabinetId, IEnumerable<long>? orderIds = null,
        long? warehouseId = null, CancellationToken ct = default)
    {
        var orders = await GetOrdersAsync(cabinetId, FbsOrderStatus.New, warehouseId: warehouseId, ct: ct);
        if (orderIds != null)
        {
            // The id filter is applied after loading all new orders, so ids that are not new or
            // belong to another warehouse are silently dropped.
            var set = orderIds.ToHashSet();
            orders = orders.Where(o => set.Contains(o.Id)).ToList();
        }
        // Rows are one per distinct article, size and barcode pair; title and addresses come from
        // the first order of the group, so orders of the same item are assumed to share a bin.
        // Sorting by address in route order lets the picker walk the warehouse once.
        return orders
            .GroupBy(o => new { o.Article, o.TechSize, o.Barcode })
            .Select(g => new FbsPickRow(g.Key.Article, g.Key.TechSize, g.Key.Barcode,
                g.First().Title, g.Count(), g.First().Address, g.First().OtherAddresses))
            .OrderBy(r => r.Address, AddressCode.RouteOrder)
            .ThenBy(r => r.Article, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.TechSize)
            .ToList();
    }

    /// <summary>
    /// Перекладывает заказы из «Новых» в «На сборке».
    /// Несколько продавцов работают одновременно, а у поставки WB общий жизненный цикл —
    /// поэтому создание, перепривязка, удаление пустой и отгрузка идут по одной очереди.
    /// </summary>
    public async Task<FbsAssemblyResult> MoveToAssemblyAsync(int cabinetId, string token,
        IReadOnlyCollection<long> orderIds, int? targetSupplyId = null, CancellationToken ct = default)
    {
        // All batch lifecycle changes share this gate; releasing in finally keeps one failed call
        // from blocking every later one.
        await _supplyGate.WaitAsync(ct);
        try
        {
            return await AssembleNewOrdersAsync(cabinetId, orderIds, targetSupplyId, token, ct);
        }
        finally
        {
            _supplyGate.Release();
        }
    }

    /// <summary>
    /// Ищет заказ для сканирования в фильтре «Новый».
    /// </summary>
    public async Task<FbsOrderView?> FindNewOrderAsync(int cabinetId, string barcode,
        long? warehouseId = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var order = await db.FbsOrders.AsNoTracking()
            .Where(o => o.CabinetId == cabinetId && o.Status == FbsOrderStatus.New &&
                        (warehouseId == null || o.WarehouseId == warehouseId))
            .Where(HasSku(barcode))
            .OrderBy(o => o.CreatedAt)
            .Select(WithoutStickerImage)
            .FirstOrDefaultAsync(ct);
        return order == null ? null : (await ToViewsAsync(db, cabinetId, new[] { order }, ct))[0];
    }

    /// <summary>Итог поиска заказа для сборки по штрихкоду.</summary>
    public enum CollectLookup
    {
        /// <summary>Есть несобранный заказ на сборке.</summary>
        Found,
        /// <summary>Заказы с товаром на сборке есть, но все уже собраны.</summary>
        AlreadyCollected,
        /// <summary>Заказ с товаром ещё в «Новых».</summary>
        Undelivered,
        /// <summary>Заказа с товаром нет.</summary>
        Missing,
    }

    /// <summary>
    /// Ищет первую неотправленную сборку с таким штрихкодом. Заказы со стикером частично уже
    /// в поставке (<see cref="FbsOrder.SupplyId"/>), а с <c>SupplyId == null</c> — в сборке,
    /// но ещё без поставки: WB присваивает её при сканировании, и комплектовщик уже должен
    /// уметь подтвердить эти заказы.
    /// </summary>
    public async Task<(CollectLookup Status, FbsOrderView? Order)> FindOrderToCollectAsync(int cabinetId,
        string barcode, int? preferSupplyId, long? warehouseId = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var all = await db.FbsOrders.AsNoTracking()
            .Where(o => o.CabinetId == cabinetId && o.Status == FbsOrderStatus.Assembly &&
                        (o.SupplyId == null || o.Supply!.DeliveredAt == null) &&
                        (warehouseId == null || o.WarehouseId == warehouseId))
            .Where(HasSku(barcode))
            .Select(WithoutStickerImage).ToListAsync(ct);
        // With nothing on assembly, a match among new orders is reported as Undelivered so the
        // user knows to send it to assembly first rather than seeing "not found".
        if (all.Count == 0)
            // Заказа нет вовсе — честно. Есть, но ещё в «Новых» — его сначала надо отдать на сборку.
            return await db.FbsOrders.AsNoTracking()
                       .Where(o => o.CabinetId == cabinetId && o.Status == FbsOrderStatus.New &&
                                   (warehouseId == null || o.WarehouseId == warehouseId))
                       .Where(HasSku(barcode)).AnyAsync(ct)
                ? (CollectLookup.Undelivered, null) : (CollectLookup.Missing, null);

        // Uncollected orders in the preferred batch come first, then the oldest; when
        // preferSupplyId is null, orders without a batch are preferred.
        var order = all.Where(o => o.CollectedAt == null)
            .OrderBy(o => o.SupplyId == preferSupplyId ? 0 : 1)
            .ThenBy(o => o.CreatedAt)
            .FirstOrDefault();
        // Заказ есть, но уже собран — показываем его.
        if (order == null)
            return (CollectLookup.AlreadyCollected,
                (await ToViewsAsync(db, cabinetId, new[] { all[0] }, ct))[0]);

        return (CollectLookup.Found, (await ToViewsAsync(db, cabinetId, new[] { order }, ct))[0]);
    }

    /// <summary>
    /// Записывает SGTIN Честного знака, отсканированный комплектовщиком на входе в сборку.
    /// Код вносится дважды: в WB и локально — чтобы одну марку не наклеили на два заказа.
    /// </summary>
    public async Task SetSgtinAsync(string token, long orderId, string code, CancellationToken ct = default)
    {
        // WB is written first: if it rejects the code, the local copy is left unchanged and the
        // two never disagree.
        await _wb.SetSgtinAsync(token, orderId, code, ct);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var order = await db.FbsOrders.FirstAsync(o => o.Id == orderId, ct);
        order.Sgtin = code;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Кто уже получил этот SGTIN на соседнем заказе, или null, если код свободен.</summary>
    public async Task<long?> FindOrderBySgtinAsync(int cabinetId, string code, long exceptOrderId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Excluding the order itself lets the same order be rescanned without flagging a conflict.
        return await db.FbsOrders.Where(o => o.CabinetId == cabinetId && o.Sgtin == code && o.Id != exceptOrderId)
            .Select(o => (long?)o.Id).FirstOrDefaultAsync(ct);
    }

    /// <summary>Освобождает SGTIN, чтобы марку можно было перенести на другой заказ.</summary>
    public async Task DeleteSgtinAsync(string token, long orderId, CancellationToken ct = default)
    {
        // As with setting, the local code is cleared only after WB accepts the delete.
        await _wb.DeleteSgtinAsync(token, orderId, ct);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var order = await db.FbsOrders.FirstAsync(o => o.Id == orderId, ct);
        order.Sgtin = null;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Возвращает PNG стикера заказа, при необходимости запрашивая его у WB.</summary>
    public async Task<byte[]> GetStickerAsync(string token, long orderId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var order = await db.FbsOrders.FirstOrDefaultAsync(o => o.Id == orderId, ct)
            ?? throw new FbsException("Заказ не найден.");

        if (NeedsSticker(order))
            await FetchStickersAsync(db, token, new() { order }, ct);

        // This throws when WB returned no image for this order.
        return order.StickerPng ?? throw new FbsException($"WB не выдал стикер для заказа {orderId}.");
    }

    /// <summary>
    /// Находит заказ по штрихкоду печатки. Сравнивается и штрихкод стикера без учёта регистра,
    /// и склеенные части стикера.
    /// </summary>
    public async Task<FbsOrderView?> FindOrderByStickerAsync(int cabinetId, string code, CancellationToken ct = default)
    {
        // The printed barcode is compared case-insensitively, but the joined parts must match the
        // scanned text exactly.
        var upper = code.ToUpperInvariant();
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var order = await db.FbsOrders.AsNoTracking()
            .Where(o => o.CabinetId == cabinetId && o.Status == FbsOrderStatus.Assembly &&
                        (o.SupplyId == null || o.Supply!.DeliveredAt == null))
            .Where(o => (o.StickerBarcode != "" && o.StickerBarcode.ToUpper() == upper) ||
                        (o.StickerPartA != "" && o.StickerPartA + o.StickerPartB == code))
            .Select(WithoutStickerImage)
            .FirstOrDefaultAsync(ct);
        return order == null ? null : (await ToViewsAsync(db, cabinetId, new[] { order }, ct))[0];
    }

    /// <summary>
    /// A stored image without its barcode still counts as missing, so the next fetch refreshes
    /// both.
    /// </summary>
    private static bool NeedsSticker(FbsOrder o) =>
        o.StickerPng == null || o.StickerBarcode.Length == 0;

    /// <summary>Запрашивает недостающие стикеры у WB пачками по 100.</summary>
    private async Task FetchStickersAsync(BoxFlowDbContext db, string token,
        List<FbsOrder> orders, CancellationToken ct)
    {
        // Orders that already have stickers are skipped, and each chunk of 100 is saved before the
        // next request, so a failure later keeps earlier chunks.
        foreach (var chunk in orders.Where(NeedsSticker).Chunk(WbMarketplaceClient.BatchSize))
        {
            var stickers = await _wb.GetStickersAsync(token, chunk.Select(o => o.Id), ct);
            // DistinctBy guards ToDictionary against duplicate order ids in the reply; the first
            // sticker wins.
            var byId = stickers.DistinctBy(s => s.OrderId).ToDictionary(s => s.OrderId);
            foreach (var o in chunk)
                if (byId.TryGetValue(o.Id, out var s) && !string.IsNullOrEmpty(s.File))
                {
                    o.StickerPng = Convert.FromBase64String(s.File);
                    o.StickerPartA = s.PartA ?? "";
                    o.StickerPartB = s.PartB ?? "";
                    o.StickerBarcode = s.Barcode ?? "";
                }
            await db.SaveChangesAsync(ct);
        }
    }

    public async Task SetCollectedAsync(long orderId, bool collected, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var order = await db.FbsOrders.FirstAsync(o => o.Id == orderId, ct);
        // Unmarking clears the timestamp rather than keeping a flag, so the collected count in the
        // batch list drops too.
        order.CollectedAt = collected ? DateTime.Now : null;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Удаляет пустую поставку в WB и локально.
    /// </summary>
    public async Task DeleteEmptySupplyAsync(string token, int supplyId, CancellationToken ct = default)
    {
        // Same gate as moving to assembly, so an order cannot be attached to a batch while it is
        // being deleted.
        await _supplyGate.WaitAsync(ct);
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var supply = await db.FbsSupplies.FirstAsync(s => s.Id == supplyId, ct);
            // Canceled orders still linked by SupplyId do not block deletion.
            if (await db.FbsOrders.AnyAsync(o => o.SupplyId == supplyId && o.Status != FbsOrderStatus.Cancelled, ct))
                throw new FbsException("В поставке есть заказы. WB разрешает удалить только пустую поставку.");
            // The remote delete runs before the local remove; if it throws, the local row stays
            // and the call can be repeated.
            await _wb.DeleteSupplyAsync(token, supply.WbSupplyId, ct);
            db.FbsSupplies.Remove(supply);
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            _supplyGate.Release();
        }
    }

    /// <summary>Сколько заказов осталось не собрано и сколько из них ждут SGTIN — для предупреждения перед отгрузкой.</summary>
    public async Task<(int NotCollected, int MissingSgtin)> CheckBeforeDeliverAsync(int supplyId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Only the three fields needed are projected into a detached FbsOrder, so NeedsSgtin can
        // be evaluated in memory from RequiredMeta.
        var list = await db.FbsOrders.AsNoTracking()
            .Where(o => o.SupplyId == supplyId && o.Status == FbsOrderStatus.Assembly)
            .Select(o => new FbsOrder { CollectedAt = o.CollectedAt, RequiredMeta = o.RequiredMeta, Sgtin = o.Sgtin })
            .ToListAsync(ct);
        // An order not yet collected and lacking a code counts in both numbers.
        return (list.Count(o => o.CollectedAt == null), list.Count(o => o.NeedsSgtin && o.Sgtin == null));
    }

    /// <summary>Пункты отгрузки WB для города и типа груза.</summary>
    public Task<List<WbShippingPoint>> GetShippingPointsAsync(string token, string city, int cargoType, CancellationToken ct = default) =>
        _wb.GetShippingPointsAsync(token, city, cargoType, ct);

    /// <summary>
    /// Передаёт поставку в доставку: пункт, способ и дата отгрузки, ЭТрН, закрытие в WB; её заказы —
    /// «В доставке». Возвращает QR-код поставки или null, если WB его не выдал.
    /// </summary>
    public async Task<byte[]?> DeliverAsync(string token, int supplyId, long shippingPointId, string shippingType,
        DateOnly date, string waybillUuid, CancellationToken ct = default)
    {
        await _supplyGate.WaitAsync(ct);
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var supply = await db.FbsSupplies.FirstAsync(s => s.Id == supplyId, ct);
            await _wb.SetShippingMethodAsync(token, supply.WbSupplyId, shippingPointId, shippingType, date, ct);
            await _wb.SetWaybillAsync(token, supply.WbSupplyId, waybillUuid, ct);
            // WbDeliverException (WB refused to close) leaves the supply open here as well.
            await _wb.DeliverAsync(token, supply.WbSupplyId, ct);
            var now = DateTime.Now;
            supply.DeliveredAt = now;
            foreach (var o in await db.FbsOrders.Where(o => o.SupplyId == supplyId && o.Status == FbsOrderStatus.Assembly).ToListAsync(ct))
            {
                o.Status = FbsOrderStatus.Delivery;
                o.SupplierStatus = "complete";
                o.UpdatedAt = now;
            }
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            _supplyGate.Release();
        }
        try
        {
            return await GetSupplyQrAsync(token, supplyId, ct);
        }
        catch (Exception ex) when (ex is FbsException or WbApiException)
        {
            // The supply is delivered anyway; its QR can be fetched later from the delivered list.
            return null;
        }
    }
}
