/*
 * Runs read-only queries over a cabinet's FBS orders: filtered, status-ordered orders turned into
 * views, and the cabinet's distinct warehouses sorted by name. Each call opens its own no-tracking
 * context from the factory.
 */
using BoxFlow.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

public partial class FbsService
{
    public async Task<List<FbsOrderView>> GetOrdersAsync(int cabinetId, FbsOrderStatus status,
        int? supplyId = null, long? warehouseId = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        IQueryable<FbsOrder> q = db.FbsOrders.AsNoTracking()
            .Where(o => o.CabinetId == cabinetId && o.Status == status);
        if (warehouseId.HasValue) q = q.Where(o => o.WarehouseId == warehouseId);
        // A supplyId of 0 selects orders in no supply, null skips the supply filter, and any other
        // value matches that supply.
        if (supplyId == 0) q = q.Where(o => o.SupplyId == null);
        else if (supplyId.HasValue) q = q.Where(o => o.SupplyId == supplyId);
        // Delivery orders are newest-updated first and capped at 500; other statuses come
        // oldest-created first.
        q = status == FbsOrderStatus.Delivery
            ? q.OrderByDescending(o => o.UpdatedAt).Take(500)
            : q.OrderBy(o => o.CreatedAt);
        var orders = await q.Select(WithoutStickerImage).ToListAsync(ct);
        return await ToViewsAsync(db, cabinetId, orders, ct);
    }

    public async Task<List<FbsWarehouseView>> GetWarehousesAsync(int cabinetId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var rows = await db.FbsOrders.AsNoTracking()
            .Where(o => o.CabinetId == cabinetId)
            .GroupBy(o => o.WarehouseId)
            .Select(g => new { Id = g.Key, Name = g.Max(o => o.WarehouseName) })
            .ToListAsync(ct);
        // A warehouse without a name gets its id as the label, so id 42 becomes "Склад 42".
        return rows.Select(r => new FbsWarehouseView(r.Id, r.Name ?? $"Склад {r.Id}"))
            .OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
