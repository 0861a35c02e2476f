using BoxFlow.Core;
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

/// <summary>
/// FBS — сквозная сборка заказов Wildberries: сборка новых заказов в поставки WB,
/// получение стикеров, отгрузка, проверка комплектности, скан-контроль заказов.
/// </summary>
public partial class FbsService
{
    /// <summary>Собрать новые заказы кабинета в поставки WB: создать поставку и добавить в неё заказы.</summary>
    private async Task<FbsAssemblyResult> AssembleNewOrdersAsync(int cabinetId, IReadOnlyCollection<long> orderIds,
        int? targetSupplyId, string token, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Only New orders of this cabinet are taken. Other ids, or orders already assigned, are
        // dropped without error.
        var newOrders = await db.FbsOrders
            .Where(o => o.CabinetId == cabinetId && orderIds.Contains(o.Id) && o.Status == FbsOrderStatus.New)
            .ToListAsync(ct);
        if (newOrders.Count == 0)
            throw new FbsException("Нет новых заказов для отправки на сборку. Нажмите «Обновить».");

        FbsSupply? supply = null;
        // A null, zero or negative id means no supply was chosen, and each group is placed
        // automatically.
        if (targetSupplyId is > 0)
        {
            supply = await db.FbsSupplies
                .FirstOrDefaultAsync(s => s.Id == targetSupplyId && s.CabinetId == cabinetId && s.DeliveredAt == null, ct);
            if (supply == null)
                throw new FbsException("Выбранная поставка уже передана в доставку или удалена. Выберите другую.");
        }

        var totalOrders = 0;
        var totalSkipped = 0;
        var supplyIds = new List<string>();

        // заказы разных складов/видов грузов нельзя в одну поставку — группируем
        foreach (var group in newOrders.GroupBy(o => new { o.WarehouseId, o.CargoType }))
        {
            FbsSupply? target = null;
            // поставка в конфигураторе относится к одной группе (складу + виду груза)
            if (supply != null)
            {
                // A zero warehouse or cargo type on the chosen supply matches any group.
                if ((supply.WarehouseId == 0 || supply.WarehouseId == group.Key.WarehouseId)
                    && (supply.CargoType == 0 || supply.CargoType == group.Key.CargoType))
                {
                    target = supply;
                    if (supply.WarehouseId == 0) TakeWarehouseFrom(supply, group.First());
                }
                else
                {
                    // These orders count as skipped for the chosen supply, but target stays null,
                    // so the lookup below still puts them into a matching open supply or a new
                    // one.
                    totalSkipped += group.Count();
                }
            }

            // берём самую раннюю незакрытую поставку кабинета с теми же складом и видом груза либо создаём новую
            target ??= await db.FbsSupplies
                .OrderBy(s => s.CreatedAt)
                .FirstOrDefaultAsync(s => s.CabinetId == cabinetId && s.DeliveredAt == null
                    && s.WarehouseId == group.Key.WarehouseId && s.CargoType == group.Key.CargoType, ct);
            if (target == null)
            {
                var first = group.First();
                var name = $"{DateTime.Now:dd.MM.yyyy} {first.WarehouseName} {CargoTypeName(first.CargoType)}".Trim();
                // The supply name is cut to 128 characters.
                if (name.Length > 128) name = name[..128];

                var externalId = await _wb.CreateSupplyAsync(token, name, ct);
                target = new FbsSupply
                {
                    CabinetId = cabinetId,
                    WbSupplyId = externalId,
                    Name = name,
                    WarehouseId = first.WarehouseId,
                    WarehouseName = first.WarehouseName,
                    CargoType = first.CargoType,
                    CreatedAt = DateTime.Now
                };
                db.FbsSupplies.Add(target);
                // Saving here gives target.Id a value before the orders below point to it. The
                // supply is then kept even if adding orders to it fails.
                await db.SaveChangesAsync(ct); // фиксируем поставку, даже если часть заказов не добавится
            }

            foreach (var chunk in group.Chunk(WbMarketplaceClient.BatchSize)) // лимит WB — 100 заказов за раз
            {
                await _wb.AddOrdersToSupplyAsync(token, target.WbSupplyId, chunk.Select(o => o.Id), ct);
                foreach (var o in chunk)
                {
                    o.Status = FbsOrderStatus.Assembly;
                    o.SupplierStatus = "confirm";
                    o.SupplyId = target.Id;
                    o.UpdatedAt = DateTime.Now;
                }
                // Saving after each chunk keeps the chunks WB has already accepted recorded if a
                // later chunk throws.
                await db.SaveChangesAsync(ct);
                totalOrders += chunk.Length;
            }
            // Several groups can land in one supply, so each WB supply id is listed only once.
            if (!supplyIds.Contains(target.WbSupplyId))
                supplyIds.Add(target.WbSupplyId);
        }

        // сразу подтягиваем стикеры собранных заказов
        try
        {
            // Only orders that reached Assembly get labels. WbApiException is swallowed so the
            // assembly result is still returned, while other exceptions propagate.
            await FetchStickersAsync(db, token, newOrders.Where(o => o.Status == FbsOrderStatus.Assembly).ToList(), ct);
        }
        catch (WbApiException)
        {
        }

        return new FbsAssemblyResult(totalOrders, supplyIds, totalSkipped);
    }
}
