using BoxFlow.Core.CargoType;
using BoxFlow.Core.Fbs;
using BoxFlow.Core.IncomingProducts;
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using System.IO;

namespace BoxFlow.Data;

/// <summary>Обработка заказов FBS: тянет с WB и пополняет базу.</summary>
public partial class FbsService
{
    /// <summary>QR-код поставки.</summary>
    public async Task<byte[]> GetSupplyQrAsync(string token, int supplyId,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var supply = await db.FbsSupplies.FirstAsync(s => s.Id == supplyId, ct);
        // The QR image is fetched from WB only once per supply; after the first save the cached
        // PNG is returned without a request.
        if (supply.QrPng == null)
        {
            var barcode = await _wb.GetSupplyBarcodeAsync(token, supply.WbSupplyId, ct);
            if (string.IsNullOrEmpty(barcode.File))
                throw new FbsException("WB не выдал QR-код поставки.");
            // The barcode file arrives as base64; a malformed string throws FormatException here
            // and nothing is saved.
            supply.QrPng = Convert.FromBase64String(barcode.File);
            await db.SaveChangesAsync(ct);
        }
        return supply.QrPng;
    }


    static async Task<List<FbsOrderView>> ToViewsAsync(BoxFlowDbContext db,
        int cabinetId, IReadOnlyCollection<FbsOrder> orders, CancellationToken ct)
    {
        // Zero or negative warehouse ids are skipped, so such orders get null type and address.
        var whIds = orders.Select(o => o.WarehouseId)
            .Where(id => id > 0).Distinct().ToList();
        // Empty id lists skip the query entirely and use an empty map instead.
        var whMap = whIds.Count == 0 ? new Dictionary<long, WbWarehouse>()
            : await db.WbWarehouses.Where(w => whIds.Contains(w.WbId))
                .ToDictionaryAsync(w => w.WbId, ct);

        var suppIds = orders.Where(o => o.SupplyId != null)
            .Select(o => o.SupplyId!.Value).Distinct().ToList();
        var userMap = suppIds.Count == 0 ? new Dictionary<int, string>()
            : await db.FbsSupplies.Where(s => s.CabinetId == cabinetId && suppIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.WbSupplyId, ct);

        return orders.Select(o =>
        {
            string? type = null, address = null;
            if (whMap.TryGetValue(o.WarehouseId, out var wh))
            {
                type = wh.Type;
                address = wh.Address;
            }
            return new FbsOrderView(o, type, address,
                o.SupplyId != null ? userMap.GetValueOrDefault(o.SupplyId.Value) : null);
        }).ToList();
    }

    /// <summary>Замер этапа: время и число запросов к WB с прошлой отметки.</summary>
    private sealed class StageTimer
    {
        private readonly FbsService _owner;
        private readonly Stopwatch _watch;
        private int _requests;

        public StageTimer(FbsService owner)
        {
            _owner = owner;
            _watch = Stopwatch.StartNew();
            _requests = _owner._wb.RequestCount;
        }

        public void Done(string what)
        {
            _owner.Log?.Invoke(
                $"  {what} — {_watch.Elapsed.TotalSeconds:0.0} с, запросов {_owner._wb.RequestCount - _requests}");
            _watch.Restart();
            _requests = _owner._wb.RequestCount;
        }
    }
}
