using BoxFlow.Core;
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

public partial class FbsService
{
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
        HashSet<string> openWbIds,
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
                        await SaveOrdersAsync(
                            cabinetId, db, inBatch,
                            inBatch.ToDictionary(o => o.Id, o => NameFromCatalog(o.Name)),
                            inBatch.ToDictionary(o => o.Id, o => warehouses.GetValueOrDefault(o.WarehouseId)),
                            inBatch.ToDictionary(o => o.Id, o => missing[o.Id]),
                            ct: ct);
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
            .Where(m => missing.ContainsKey(m.OrderId) && !remaining.Contains(m.OrderId)));
        await db.SaveChangesAsync(ct);

        if (remaining.Count > 0)
            Log?.Invoke($"  не найдены в истории WB с {from.LocalDateTime:dd.MM.yyyy}: {remaining.Count} ({string.Join(", ", remaining.Take(10))})");

        return imported;
    }

    /// <summary>
    /// Заполняет метаданные новых заказов с неизвестными метаданными по самому свежему заказу
    /// того же товара, у которого метаданные уже известны.
    /// </summary>
    private async Task FillUnknownMetaAsync(int cabinetId, BoxFlowDbContext db, CancellationToken ct)
    {
        // Only new orders are filled; orders that moved on keep their unknown metadata.
        var armed = await db.FbsOrders.AsNoTracking()
            .Where(o => o.CabinetId == cabinetId && o.MetaUnknown && o.Status == FbsOrderStatus.New)
            .Select(o => new { o.Id, o.NmId })
            .ToListAsync(ct);
        if (armed.Count == 0)
            return;

        var nmIds = armed.Select(o => o.NmId).Distinct().ToList();
        var knownNm = await db.FbsOrders.AsNoTracking()
            .Where(o => o.CabinetId == cabinetId && !o.MetaUnknown && nmIds.Contains(o.NmId))
            .Select(o => new { o.NmId, o.RequiredMeta, o.OptionalMeta, o.UpdatedAt })
            .ToListAsync(ct);
        // When several known orders share a product, the one with the latest UpdatedAt is the
        // template.
        var known = knownNm.GroupBy(o => o.NmId)
            .ToDictionary(g => g.Key, g => g.MaxBy(o => o.UpdatedAt)!);

        var ids = armed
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
