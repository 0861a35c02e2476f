/*
 * Keeps a local database of FBS orders for each cabinet in step with the WB marketplace API.
 * RefreshAsync drives one pass: it loads warehouse names, stores the orders WB lists as new,
 * updates statuses of open and recently delivered orders, syncs supplies, fills unknown metadata
 * and clears old sticker images, timing each stage through StageTimer and writing to Log.
 * Per-cabinet dictionaries on the service instance remember when throttled checks last ran, so
 * that throttling lasts only as long as the instance. Public methods open their own DbContext from
 * the factory, and private helpers reuse the context passed to them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq.Expressions;
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

/// <summary>
/// FBS (склад селлера): заказы и поставки по API WB.
/// </summary>
public partial class FbsService
{
    private readonly IDbContextFactory<BoxFlowDbContext> _dbFactory;
    private readonly WbMarketplaceClient _wb;

    /// <summary>
    /// The two delivery windows are used by UpdateStatusesAsync: normally only orders whose supply
    /// was delivered within the last 20 days are rechecked, and the 120-day window is used at most
    /// once per OlderDeliveryEvery.
    /// </summary>
    private static readonly TimeSpan RecentDelivery = TimeSpan.FromDays(20);
    private static readonly TimeSpan OlderDelivery = TimeSpan.FromDays(120);
    private static readonly TimeSpan OlderDeliveryEvery = TimeSpan.FromDays(1);
    private static readonly TimeSpan SearchBeforeSupply = TimeSpan.FromDays(5);
    private static readonly TimeSpan OrdersPeriod = TimeSpan.FromDays(30);
    private static readonly TimeSpan OrdersHistory = TimeSpan.FromDays(60.2);
    private static readonly TimeSpan FullSuppliesEvery = TimeSpan.FromHours(6);
    private static readonly TimeSpan FreshSupply = TimeSpan.FromHours(24);
    private static readonly TimeSpan OldSupplyCheckEvery = TimeSpan.FromDays(2);
    /// <summary>
    /// Projection for queries that must not load the sticker PNG bytes: it copies the listed
    /// properties and sets StickerPng to null, so list views stay light. Entities built this way
    /// are partial and are only read, as GetOrdersByIdsAsync does with AsNoTracking.
    /// </summary>
    internal static readonly Expression<Func<FbsOrder, FbsOrder>> WithoutStickerImage = o => new FbsOrder
    {
        Id = o.Id,
        CabinetId = o.CabinetId,
        Status = o.Status,
        SupplierStatus = o.SupplierStatus,
        WbStatus = o.WbStatus,
        Rid = o.Rid,
        Article = o.Article,
        NmId = o.NmId,
        ChrtId = o.ChrtId,
        Skus = o.Skus,
        CreatedAt = o.CreatedAt,
        WarehouseId = o.WarehouseId,
        WarehouseName = o.WarehouseName,
        CargoType = o.CargoType,
        Price = o.Price,
        RequiredMeta = o.RequiredMeta,
        OptionalMeta = o.OptionalMeta,
        MetaUnknown = o.MetaUnknown,
        IsZeroOrder = o.IsZeroOrder,
        Comment = o.Comment,
        SupplyId = o.SupplyId,
        CollectedAt = o.CollectedAt,
        StickerPartA = o.StickerPartA,
        StickerPartB = o.StickerPartB,
        StickerBarcode = o.StickerBarcode,
        StickerPng = null,
        Sgtin = o.Sgtin,
        UpdatedAt = o.UpdatedAt,
    };

    /// <summary>
    /// Пока идёт обновление, вторые обновления не запускаются: два сразу (таймер + кнопка, два окна,
    /// внешний мониторинг) спорят за транзакцию и один из них получает «database is locked».
    /// </summary>
    private readonly SemaphoreSlim _supplyGate = new(1, 1);

    /// <summary>
    /// Keyed by cabinet id; a missing key reads as DateTime.MinValue through GetValueOrDefault, so
    /// the first refresh after start always runs the throttled check.
    /// </summary>
    private readonly ConcurrentDictionary<int, DateTime> _olderDeliveryCheckedAt = new();
    private readonly ConcurrentDictionary<int, (long NextSupplyId, DateTime CheckedAt)> _suppliesCursor = new();

    private readonly ConcurrentDictionary<int, DateTime> _orderIdsCheckedAt = new();

    private static readonly TimeSpan KeepStickerImages = TimeSpan.FromDays(30);
    private readonly ConcurrentDictionary<int, DateTime> _stickersCleanedAt = new();

    public FbsService(IDbContextFactory<BoxFlowDbContext> dbFactory, WbMarketplaceClient wb)
    {
        _dbFactory = dbFactory;
        _wb = wb;
    }

    /// <summary>
    /// Any cargo type other than 1, 2 or 3, including 0, is shown as a dash.
    /// </summary>
    public static string CargoTypeName(int cargoType) => cargoType switch
    {
        1 => "МГТ",
        2 => "СГТ",
        3 => "КГТ+",
        _ => "—",
    };

    /// <summary>Куда писать ход обновления.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>Обновление списка. Шаги и итог — в <see cref="Log"/>.</summary>
    public async Task<FbsRefreshResult> RefreshAsync(int cabinetId, string token, IProgress<string>? progress = null, bool searchMissing = false, CancellationToken ct = default, bool full = false)
    {
        // Searching for missing orders implies a full supply pass, so searchMissing forces full
        // on.
        full |= searchMissing;
        var total = Stopwatch.StartNew();
        // The client's request counter is read at the start so the finally block can log how many
        // WB requests this refresh made.
        var requests = _wb.RequestCount;
        var timer = new StageTimer(this);
        Log?.Invoke($"Обновление FBS, кабинет {cabinetId}" +
            (full ? ", полное" : "") + (searchMissing ? ", поиск ненайденных заказов за 3 месяца" : ""));
        try
        {
            progress?.Report("Новые заказы…");
            var warehouses = await LoadWarehouseNamesAsync(token, ct);

            var fresh = await _wb.GetNewOrdersAsync(token, ct);
            var now = DateTime.Now;

            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var ids = fresh.Select(o => o.Id).ToList();
            // Orders already stored are loaded in one query, with the id list translated to an SQL
            // IN, so each fresh order is either updated or added once.
            var current = await db.FbsOrders.Where(o => ids.Contains(o.Id)).ToDictionaryAsync(o => o.Id, ct);
            var added = 0;

            foreach (var o in fresh)
            {
                if (!current.TryGetValue(o.Id, out var order)) {
                    order = new FbsOrder { Id = o.Id, CabinetId = cabinetId, Status = FbsOrderStatus.New };
                    db.FbsOrders.Add(order);
                    added++;
                } else if (order.CabinetId != cabinetId) {
                    continue; // другой кабинет
                }
                Fill(order, o, warehouses);
                order.MetaUnknown = false;
                order.SupplierStatus = "new";
                order.UpdatedAt = now;
            }
            // New orders are saved before statuses are checked, because UpdateStatusesAsync
            // queries the database and must see them.
            await db.SaveChangesAsync(ct);

            timer.Done($"новые заказы: {fresh.Count}, пришло {added}");

            progress?.Report($"Статусы заказов…");
            // The fresh ids are passed so that orders still listed as new are not counted as taken
            // to assembly outside the program.
            var (cancelledInAssembly, confirmedOutside) = await UpdateStatusesAsync(db, cabinetId, token, ids.ToHashSet(), now, timer, ct);

            try
            {
                // A supply sync failing with a WB API error is only logged, so the remaining steps
                // and the result still come through; other exceptions reach the outer catch.
                confirmedOutside += await SyncSuppliesAsync(db, cabinetId, token, warehouses, now, searchMissing, full, progress, timer, ct);
            }
            catch (WbApiException ex)
            {
                Log?.Invoke("  поставки не обновлены: " + ex.Message);
            }

            await FillUnknownMetaAsync(cabinetId, db, ct);

            await DropOldStickerImagesAsync(db, cabinetId, now, ct);
            var cancelledViews = await ToViewsAsync(db, cabinetId, cancelledInAssembly, ct);

            return new FbsRefreshResult(fresh.Count, added, cancelledViews, confirmedOutside);
        }
        catch (Exception ex)
        {
            // Every exception is logged and rethrown; cancellation is logged as stopped rather
            // than as an error.
            Log?.Invoke(ex is OperationCanceledException ? "  остановлено" : "  ошибка: " + ex.GetType().Name + ": " + ex.Message);
            throw;
        }
        finally
        {
            Log?.Invoke($"  итого: {total.Elapsed.TotalSeconds:0.0} с, запросов к WB: {_wb.RequestCount - requests}");
        }
    }

    /// <summary>
    /// Статусы заказов из WB: новые и собираемые — каждый раз; переданные в доставку — по поставкам
    /// последних <see cref="RecentDelivery"/>, а раз в <see cref="OlderDeliveryEvery"/> — за <see cref="OlderDelivery"/>.
    /// Возвращает отменённые на сборке и число новых, которые взяли на сборку вне программы.
    /// </summary>
    private async Task<(List<FbsOrder> CancelledInAssembly, int ConfirmedOutside)> UpdateStatusesAsync(BoxFlowDbContext db,
        int cabinetId, string token, HashSet<long> freshIds, DateTime now, StageTimer timer, CancellationToken ct)
    {
        // Example: if the older check last ran 30 hours ago, 30h is at least OlderDeliveryEvery of
        // 1 day, so deliveredSince is now minus 120 days; otherwise it is now minus 20 days.
        var older = now - _olderDeliveryCheckedAt.GetValueOrDefault(cabinetId) >= OlderDeliveryEvery;
        var deliveredSince = now - (older ? OlderDelivery : RecentDelivery);
        // New and assembly orders are always rechecked; delivery orders only while their supply is
        // undelivered or delivered after deliveredSince.
        var orders = await db.FbsOrders
            .Where(o => o.CabinetId == cabinetId && (o.Status == FbsOrderStatus.New || o.Status == FbsOrderStatus.Assembly
                        || o.Status == FbsOrderStatus.Delivery && (o.Supply!.DeliveredAt == null || o.Supply.DeliveredAt > deliveredSince)))
            .ToListAsync(ct);
        var statuses = (await _wb.GetStatusesAsync(token, orders.Select(o => o.Id), ct))
            .DistinctBy(s => s.Id).ToDictionary(s => s.Id);
        // The timestamp is set only after GetStatusesAsync returns, so if WB fails the wider check
        // stays due on the next refresh.
        if (older) _olderDeliveryCheckedAt[cabinetId] = now;

        var cancelled = new List<FbsOrder>();
        var confirmed = 0;
        foreach (var order in orders)
        {
            // Orders WB returned no status for keep their current state.
            if (!statuses.TryGetValue(order.Id, out var s)) continue;
            var was = order.Status;
            order.Status = StatusFromWb(was, s);
            // Status strings are refreshed even when the derived status stays the same, but
            // UpdatedAt moves only on a status change.
            order.SupplierStatus = s.SupplierStatus ?? order.SupplierStatus;
            order.WbStatus = s.WbStatus ?? "";
            if (order.Status == was) continue;
            order.UpdatedAt = now;
            if (was == FbsOrderStatus.Assembly && order.Status == FbsOrderStatus.Cancelled) cancelled.Add(order);
            // A new order WB no longer lists as new but shows as confirmed went to assembly elsewhere.
            if (was == FbsOrderStatus.New && order.Status == FbsOrderStatus.Assembly && !freshIds.Contains(order.Id)) confirmed++;
        }
        await db.SaveChangesAsync(ct);
        timer.Done($"статусы: {orders.Count}, отменены на сборке {cancelled.Count}, на сборку вне программы {confirmed}");
        return (cancelled, confirmed);
    }

    /// <summary>Раз в день: картинки стикеров заказов старше <see cref="KeepStickerImages"/> больше не хранятся.</summary>
    private async Task DropOldStickerImagesAsync(BoxFlowDbContext db, int cabinetId, DateTime now, CancellationToken ct)
    {
        // At most once a day per cabinet; the first call after start always runs.
        if (now - _stickersCleanedAt.GetValueOrDefault(cabinetId) < TimeSpan.FromDays(1)) return;
        var before = now - KeepStickerImages;
        // ExecuteUpdateAsync writes straight to the database without loading the rows, so images
        // of orders older than 30 days are cleared in one statement.
        await db.FbsOrders.Where(o => o.CabinetId == cabinetId && o.StickerPng != null && o.CreatedAt < before)
            .ExecuteUpdateAsync(u => u.SetProperty(o => o.StickerPng, (byte[]?)null), ct);
        _stickersCleanedAt[cabinetId] = now;
    }

    /// <summary>
    /// Cancellation wins over every other status, and complete moves any order to delivery. Confirm
    /// only promotes New to Assembly; e.g. an order already in Delivery that WB reports as confirm
    /// stays in Delivery.
    /// </summary>
    private static FbsOrderStatus StatusFromWb(FbsOrderStatus was, WbOrderStatus s)
    {
        if (IsCancelled(s)) return FbsOrderStatus.Cancelled;
        if (s.SupplierStatus == "complete") return FbsOrderStatus.Delivery;
        if (s.SupplierStatus == "confirm" && was == FbsOrderStatus.New) return FbsOrderStatus.Assembly;
        return was;
    }

    private static void Fill(FbsOrder order, WbNewOrder o, IReadOnlyDictionary<long, string> warehouses)
    {
        order.Rid = o.Rid ?? "";
        order.Article = o.Article ?? "";
        order.NmId = o.NmId;
        order.ChrtId = o.ChrtId;
        // SKUs are trimmed and empty ones dropped before joining, e.g. [" 123 ", "", "456"]
        // becomes "123,456", the form HasSku searches.
        order.Skus = string.Join(",", (o.Skus ?? []).Select(s => s.Trim()).Where(s => s.Length > 0));
        order.CreatedAt = o.CreatedAt.LocalDateTime;
        order.WarehouseId = o.WarehouseId;
        // Name falls back in order: the warehouse list, the first office WB gave, then a
        // placeholder like "Склад 42" built from the id.
        order.WarehouseName = warehouses.GetValueOrDefault(o.WarehouseId)
            ?? o.Offices?.FirstOrDefault()
            ?? $"Склад {o.WarehouseId}";
        order.CargoType = o.CargoType;
        order.Price = o.Price;
        order.RequiredMeta = string.Join(",", o.RequiredMeta ?? new List<string>());
        order.OptionalMeta = string.Join(",", o.OptionalMeta ?? new List<string>());
        order.IsZeroOrder = o.IsZeroOrder;
        order.Comment = o.Comment ?? "";
    }

    /// <summary>
    /// Backoff by attempt count: no attempts means search now, one means wait over an hour, two
    /// means over six hours, and three or more means never again.
    /// </summary>
    private static bool IsTimeToSearchAgain(FbsMissingOrder m, DateTime now) => m.Attempts switch {
        <= 0 => true,
        1 => now - m.LastSearchAt > TimeSpan.FromHours(1),
        2 => now - m.LastSearchAt > TimeSpan.FromHours(6),
        _ => false,
    };

    /// <summary>
    /// Пишет пойманные заказы и то, что о них известно по статусам, — в одном сохранении.
    /// Возвращает, сколько заказов встали на сборку.
    /// </summary>
    private async Task<int> SaveImportedAsync(BoxFlowDbContext db, int cabinetId, string token, List<WbNewOrder> found, Dictionary<long, FbsSupply> supplyOf, IReadOnlyDictionary<long, string> warehouses, DateTime now, CancellationToken ct)
    {
        // Precondition: supplyOf holds an entry for every id in found, since it is indexed
        // directly below.
        var statuses = (await _wb.GetStatusesAsync(token, found.Select(o => o.Id), ct))
            .DistinctBy(s => s.Id)
            .ToDictionary(s => s.Id);
        var inAssembly = 0;

        foreach (var o in found)
        {
            // Orders found through a supply start in assembly with confirm, and the status fetched
            // from WB can move them to cancelled or delivery.
            var order = new FbsOrder
            {
                Id = o.Id,
                CabinetId = cabinetId,
                Status = FbsOrderStatus.Assembly,
                SupplierStatus = "confirm",
                UpdatedAt = now,
                SupplyId = supplyOf[o.Id].Id,
            };
            Fill(order, o, warehouses);
            if (supplyOf[o.Id].WarehouseId == 0) TakeWarehouseFrom(supplyOf[o.Id], order);
            // The supply listing does not give the order's metadata reliably, so it is marked
            // unknown for FillUnknownMetaAsync to fill.
            order.MetaUnknown = true;
            if (statuses.TryGetValue(o.Id, out var s))
            {
                order.SupplierStatus = s.SupplierStatus ?? order.SupplierStatus;
                order.WbStatus = s.WbStatus ?? "";
                if (IsCancelled(s))
                    order.Status = FbsOrderStatus.Cancelled;
                else if (s.SupplierStatus == "complete")
                    order.Status = FbsOrderStatus.Delivery;
            }
            db.FbsOrders.Add(order);
            // Counted after the WB status is applied, so cancelled or delivered orders are not
            // included in the returned number.
            if (order.Status == FbsOrderStatus.Assembly) inAssembly++;
        }
        await db.SaveChangesAsync(ct);
        return inAssembly;
    }

    /// <summary>
    /// Подтягивает PNG стикера в фоне — чтобы печать была мгновенной. Партиями по 100.
    /// </summary>
    public async Task<int> PrefetchStickersAsync(int cabinetId, string token, IProgress<string>? progress = null, CancellationToken ct = default) { var timer = new StageTimer(this);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Takes at most 1000 oldest assembly orders whose supply is absent or undelivered and that
        // lack either the PNG or the barcode.
        var ids = await db.FbsOrders
            .Where(o => o.CabinetId == cabinetId && o.Status == FbsOrderStatus.Assembly
                        && (o.SupplyId == null || o.Supply!.DeliveredAt == null)
                        && (o.StickerPng == null || o.StickerBarcode == ""))
            .OrderBy(o => o.CreatedAt).Select(o => o.Id).Take(1000).ToListAsync(ct);
        if (ids.Count == 0) return 0;

        var fetched = 0;
        var failed = 0;
        // Each chunk reloads its orders as tracked entities so FetchStickersAsync can store the
        // stickers on them.
        foreach (var chunk in ids.Chunk(WbMarketplaceClient.BatchSize))
        {
            progress?.Report($"Стикеры заказов на сборке: {fetched} из {ids.Count}…");
            try
            {
                var orders = await db.FbsOrders.Where(o => chunk.Contains(o.Id)).ToListAsync(ct);
                await FetchStickersAsync(db, token, orders, ct);
                // Counts only orders that NeedsSticker no longer flags, so a chunk WB answered
                // only partly adds fewer than its size.
                fetched += orders.Count(o => !NeedsSticker(o));
            }
            catch (WbApiException)
            {
                // A failed chunk is counted and skipped; later chunks are still tried.
                failed += chunk.Length;
            }
            // Clearing the tracker after every chunk keeps loaded orders and their images from
            // piling up in memory across the loop.
            db.ChangeTracker.Clear();
        }
        timer.Done($"стикеры заранее: нужно {ids.Count}, получено {fetched}" + (failed > 0 ? $", WB не отдал {failed}" : ""));
        return fetched;
    }

    /// <summary>Место и тип груза — и у самого заказа (его дал список WB), и у поставки (колонка списка).</summary>
    private static void TakeWarehouseFrom(FbsSupply supply, FbsOrder order)
    {
        // The warehouse is overwritten from the order, while an already set cargo type is kept.
        supply.WarehouseId = order.WarehouseId;
        supply.WarehouseName = order.WarehouseName;
        if (supply.CargoType == 0) supply.CargoType = order.CargoType;
    }

    /// <summary>
    /// An order counts as cancelled when either the supplier status or the WB status says so.
    /// </summary>
    private static bool IsCancelled(WbOrderStatus s)
        => s.SupplierStatus is "cancel" or "cancel_carrier"
           || s.WbStatus is "canceled" or "canceled_by_client" or "declined_by_client" or "defect";

    private async Task<Dictionary<long, string>> LoadWarehouseNamesAsync(
        string token, CancellationToken ct)
    {
        try
        {
            return (await _wb.GetWarehousesAsync(token, ct))
                .Where(w => !string.IsNullOrEmpty(w.Name))
                .ToDictionary(w => w.Id, w => w.Name!);
        }
        catch (WbApiException)
        {
            return []; // названия — не критично: в ячейке останется номер склада
        }
    }

    /// <summary>
    /// Orders come back oldest first and without sticker images.
    /// </summary>
    public async Task<List<FbsOrderView>> GetOrdersByIdsAsync(int cabinetId, IReadOnlyCollection<long> ids, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var orders = await db.FbsOrders.AsNoTracking()
            .Where(o => o.CabinetId == cabinetId && ids.Contains(o.Id))
            .OrderBy(o => o.CreatedAt)
            .Select(WithoutStickerImage)
            .ToListAsync(ct);
        return await ToViewsAsync(db, cabinetId, orders, ct);
    }

    public async Task<int> GetMissingOrdersCountAsync(int cabinetId, CancellationToken ct = default) { await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.FbsMissingOrders.CountAsync(m => m.CabinetId == cabinetId, ct);
    }

    private static Expression<Func<FbsOrder, bool>> HasSku(string barcode)
    {
        // Both the stored list and the barcode are wrapped in commas so only whole entries match:
        // for Skus "41234,555", barcode "123" looks for ",123," in ",41234,555," and finds
        // nothing.
        var wrapped = "," + barcode + ",";
        return o => ("," + o.Skus + ",").Contains(wrapped);
    }
}
