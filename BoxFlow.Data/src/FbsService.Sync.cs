using BoxFlow.Core;
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

public partial class FbsService
{
    /// <summary>
    /// Поставки WB: открытые, созданные в кабинете WB, заводятся и здесь; закрытые в WB закрываются, их
    /// заказы уходят в доставку. Заказы открытых поставок привязываются к ним (новые — на сборку),
    /// незнакомые ищутся в истории WB. Список поставок читается с курсора, целиком — раз в
    /// <see cref="FullSuppliesEvery"/> или по запросу; заказы поставок моложе <see cref="FreshSupply"/>
    /// сверяются каждый раз, старших — раз в <see cref="OldSupplyCheckEvery"/>. Незнакомый заказ ищется
    /// снова по <see cref="IsTimeToSearchAgain"/>, при <paramref name="searchMissing"/> — сразу и за всю историю.
    /// Возвращает, сколько заказов встало на сборку вне программы или найдено в истории.
    /// </summary>
    private async Task<int> SyncSuppliesAsync(BoxFlowDbContext db, int cabinetId, string token,
        IReadOnlyDictionary<long, string> warehouses, DateTime now, bool searchMissing, bool full,
        IProgress<string>? progress, StageTimer timer, CancellationToken ct)
    {
        progress?.Report("Поставки…");
        var cursor = _suppliesCursor.GetValueOrDefault(cabinetId);
        var fullPass = full || now - cursor.CheckedAt >= FullSuppliesEvery;
        var (wbSupplies, next) = await _wb.GetSuppliesFromAsync(token, fullPass ? 0 : cursor.NextSupplyId, ct);
        _suppliesCursor[cabinetId] = (next, fullPass ? now : cursor.CheckedAt);

        var wbIds = wbSupplies.Select(s => s.Id).ToList();
        var local = await db.FbsSupplies
            .Where(s => s.CabinetId == cabinetId && (s.DeliveredAt == null || wbIds.Contains(s.WbSupplyId)))
            .ToDictionaryAsync(s => s.WbSupplyId, ct);
        var closedNow = new List<int>();
        foreach (var s in wbSupplies)
        {
            var closed = s.Done || s.ClosedAt != null;
            if (local.TryGetValue(s.Id, out var supply))
            {
                if (closed && supply.DeliveredAt == null)
                {
                    supply.DeliveredAt = s.ClosedAt?.LocalDateTime ?? now;
                    closedNow.Add(supply.Id);
                }
            }
            else if (!closed)
                db.FbsSupplies.Add(local[s.Id] = new FbsSupply
                {
                    CabinetId = cabinetId, WbSupplyId = s.Id, Name = s.Name ?? s.Id, CargoType = s.CargoType,
                    CreatedAt = s.CreatedAt?.LocalDateTime ?? now, CreatedInWb = true,
                });
        }
        foreach (var o in await db.FbsOrders.Where(o => closedNow.Contains(o.SupplyId!.Value) && o.Status == FbsOrderStatus.Assembly).ToListAsync(ct))
        {
            o.Status = FbsOrderStatus.Delivery;
            o.UpdatedAt = now;
        }
        await db.SaveChangesAsync(ct);
        timer.Done($"поставки WB: {wbSupplies.Count}" + (fullPass ? " (все)" : "") + $", закрыты в WB {closedNow.Count}");

        var olderDue = searchMissing || now - _orderIdsCheckedAt.GetValueOrDefault(cabinetId) >= OldSupplyCheckEvery;
        var remembered = await db.FbsMissingOrders.AsNoTracking().Where(m => m.CabinetId == cabinetId).ToDictionaryAsync(m => m.OrderId, ct);
        var missing = new Dictionary<long, FbsSupply>();
        var checkedWbIds = new HashSet<string>();
        var confirmed = 0;
        foreach (var supply in local.Values.Where(s => s.DeliveredAt == null))
        {
            var fetch = olderDue || now - supply.CreatedAt < FreshSupply;
            // A supply not asked this time keeps its remembered unknown orders without searching them.
            var ids = fetch ? await _wb.GetSupplyOrderIdsAsync(token, supply.WbSupplyId, ct)
                : remembered.Values.Where(m => m.WbSupplyId == supply.WbSupplyId).Select(m => m.OrderId).ToList();
            var orders = await db.FbsOrders.Where(o => ids.Contains(o.Id)).ToDictionaryAsync(o => o.Id, ct);
            foreach (var id in ids)
            {
                if (!orders.TryGetValue(id, out var order)) { missing[id] = supply; continue; }
                if (order.CabinetId != cabinetId || order.SupplyId == supply.Id) continue;
                order.SupplyId = supply.Id;
                if (supply.WarehouseId == 0) TakeWarehouseFrom(supply, order);
                if (order.Status != FbsOrderStatus.New) continue;
                order.Status = FbsOrderStatus.Assembly;
                order.SupplierStatus = "confirm";
                order.UpdatedAt = now;
                confirmed++;
            }
            if (!fetch || !searchMissing && ids.Where(id => !orders.ContainsKey(id))
                    .All(id => remembered.TryGetValue(id, out var m) && !IsTimeToSearchAgain(m, now)))
                checkedWbIds.Add(supply.WbSupplyId);
        }
        if (olderDue) _orderIdsCheckedAt[cabinetId] = now;
        await db.SaveChangesAsync(ct);
        timer.Done($"заказы поставок: на сборку вне программы {confirmed}, незнакомых {missing.Count}");

        var imported = await ImportOrdersAsync(cabinetId, db, token, warehouses, missing, checkedWbIds, searchMissing, now, ct, progress);
        if (imported > 0) timer.Done($"найдено в истории WB: {imported}");
        return confirmed + imported;
    }

    /// <summary>
    /// Импортирует заказы поставок, которых ещё нет в локальной базе. История WB читается периодами
    /// не длиннее <see cref="OrdersPeriod"/> от текущего момента назад, пока не найдены все заказы или
    /// не достигнута граница поиска: самая ранняя поставка искомых заказов минус
    /// <see cref="SearchBeforeSupply"/>, но не дальше <see cref="OrdersHistory"/>.
    /// <paramref name="searchAll"/>: глубина = <see cref="OrdersHistory"/> независимо от сроков поставок.
    /// Не найденные заказы запоминаются со счётчиком попыток. Возвращает число импортированных заказов.
    /// </summary>
    private async Task<int> ImportOrdersAsync(
        int cabinetId, BoxFlowDbContext db, string token,
        IReadOnlyDictionary<long, string> warehouses,
        Dictionary<long, FbsSupply> missing,
        HashSet<string> checkedWbIds,
        bool searchAll,
        DateTime now,
        CancellationToken ct, IProgress<string>? progress)
    {
        var remembered = await db.FbsMissingOrders
            .Where(m => m.CabinetId == cabinetId)
            .ToDictionaryAsync(m => m.OrderId, ct);

        // Помнимый заказ, который больше не относится к загружаемым, очищается.
        var stale = remembered.Values
            .Where(m => !missing.ContainsKey(m.OrderId))
            .ToList();
        if (stale.Count > 0)
        {
            // Saved at once so rows for orders no longer sought are gone even when nothing is left
            // to search below.
            db.FbsMissingOrders.RemoveRange(stale);
            await db.SaveChangesAsync(ct);
        }

        // Orders of supplies already checked are skipped; they stay in missing, so their
        // remembered entries survive the stale cleanup above.
        var toSearch = missing.Keys
            .Where(id => !checkedWbIds.Contains(missing[id].WbSupplyId))
            .ToHashSet();
        if (toSearch.Count == 0)
            return 0;

        var history = now - OrdersHistory;
        var oldestSupply = searchAll
            ? history
            : toSearch.Min(id => missing[id].CreatedAt) - SearchBeforeSupply;
        // The bound is clamped to OrdersHistory: with a supply created two years ago and a shorter
        // history, the search still stops at now minus OrdersHistory.
        DateTime searchFrom = oldestSupply < history ? history : oldestSupply;
        var from = new DateTimeOffset(searchFrom);

        var remaining = new HashSet<long>(toSearch);
        int imported = 0;
        progress?.Report($"Заказы поставок WB: найдено 0 из {toSearch.Count}…");

        // Periods are counted back from the current clock, not from the passed now; each pass
        // covers at most OrdersPeriod and the last one is clipped to from, so no range is read
        // twice.
        var periodTo = DateTimeOffset.Now;
        while (remaining.Count > 0 && periodTo > from)
        {
            var periodFrom = periodTo - OrdersPeriod < from ? from : periodTo - OrdersPeriod;
            await _wb.GetOrdersPagedAsync(
                token, periodFrom, periodTo,
                async batch =>
                {
                    // Remove returns true only for the first sighting of an id, so an order
                    // repeated across batches or periods is saved and counted once.
                    var inBatch = batch.Where(o => remaining.Remove(o.Id)).ToList();
                    if (inBatch.Count > 0)
                    {
                        await SaveImportedAsync(db, cabinetId, token, inBatch, missing, warehouses, now, ct);
                        imported += inBatch.Count;
                    }
                    progress?.Report($"Заказы поставок WB: { toSearch.Count - remaining.Count } из { toSearch.Count } (+{inBatch.Count})…");
                    // Returning false once every order is found lets the paged read stop early
                    // instead of fetching the rest of the period.
                    return remaining.Count > 0;
                }, ct);
            // The next period ends where this one began, so the loop walks the history backwards
            // without gaps.
            periodTo = periodFrom;
        }

        // Заказ, не нашедшийся в прочитанной истории, запоминается или получает ещё одну попытку.
        foreach (var wbId in remaining)
        {
            if (!remembered.TryGetValue(wbId, out var existing))
            {
                existing = new FbsMissingOrder { CabinetId = cabinetId, OrderId = wbId };
                db.FbsMissingOrders.Add(existing);
            }
            existing.WbSupplyId = missing[wbId].WbSupplyId;
            // Attempts grows by one per search that misses the order; a new entry starts from zero
            // and gets 1 here.
            existing.Attempts++;
            existing.LastSearchAt = now;
        }
        // Remembered orders found in this search are dropped; those not searched at all are kept
        // untouched.
        db.FbsMissingOrders.RemoveRange(remembered.Values
            .Where(m => toSearch.Contains(m.OrderId) && !remaining.Contains(m.OrderId)));
        await db.SaveChangesAsync(ct);

        if (remaining.Count > 0)
            Log?.Invoke($"  не найдены в истории WB с {from.LocalDateTime:dd.MM.yyyy}: {remaining.Count} ({string.Join(", ", remaining.Take(10))})");

        return imported;
    }

    /// <summary>
    /// Заполняет метаданные новых и собираемых заказов с неизвестными метаданными по самому свежему
    /// заказу того же товара, у которого метаданные уже известны.
    /// </summary>
    private async Task FillUnknownMetaAsync(int cabinetId, BoxFlowDbContext db, CancellationToken ct)
    {
        // New and assembly orders are filled (imported orders arrive on assembly); delivered and
        // cancelled ones keep their unknown metadata.
        var unknown = await db.FbsOrders.AsNoTracking()
            .Where(o => o.CabinetId == cabinetId && o.MetaUnknown
                        && (o.Status == FbsOrderStatus.New || o.Status == FbsOrderStatus.Assembly))
            .Select(o => new { o.Id, o.NmId })
            .ToListAsync(ct);
        if (unknown.Count == 0)
            return;

        var nmIds = unknown.Select(o => o.NmId).Distinct().ToList();
        var knownNm = await db.FbsOrders.AsNoTracking()
            .Where(o => o.CabinetId == cabinetId && !o.MetaUnknown && nmIds.Contains(o.NmId))
            .Select(o => new { o.NmId, o.RequiredMeta, o.OptionalMeta, o.UpdatedAt })
            .ToListAsync(ct);
        // When several known orders share a product, the one with the latest UpdatedAt is the
        // template.
        var known = knownNm.GroupBy(o => o.NmId)
            .ToDictionary(g => g.Key, g => g.MaxBy(o => o.UpdatedAt)!);

        var ids = unknown
            .Where(o => known.ContainsKey(o.NmId))
            .Select(o => o.Id)
            .ToList();
        if (ids.Count == 0)
            return;

        // Reloaded with tracking, since the earlier reads are no-tracking and their changes would
        // not be saved.
        var marked = await db.FbsOrders
            .Where(o => ids.Contains(o.Id))
            .ToListAsync(ct);
        foreach (var o in marked)
        {
            var templ = known[o.NmId];
            o.RequiredMeta = templ.RequiredMeta;
            o.OptionalMeta = templ.OptionalMeta;
            o.MetaUnknown = false;
        }
        await db.SaveChangesAsync(ct);
    }
}
