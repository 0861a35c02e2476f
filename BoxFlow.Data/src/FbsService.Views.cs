/*
 * Extends FbsService with three helpers. One fetches a supply's QR image once from WB and caches
 * it in the database. One turns stored FBS orders into list rows by joining catalogue products,
 * barcode sizes and storage places, each loaded in one batched query. StageTimer logs how long
 * each stage took and how many WB requests it made.
 */
using BoxFlow.Core.Models;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;

namespace BoxFlow.Data;

/// <summary>Обработка заказов FBS: тянет с WB и пополняет базу.</summary>
public partial class FbsService
{
    /// <summary>QR-код поставки.</summary>
    public async Task<byte[]> GetSupplyQrAsync(string token, int supplyId,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // FirstAsync throws if no supply has this id.
        var supply = await db.FbsSupplies.FirstAsync(s => s.Id == supplyId, ct);
        // The PNG is cached on the supply row, so WB is asked only while QrPng is still null.
        if (supply.QrPng == null)
        {
            var barcode = await _wb.GetSupplyBarcodeAsync(token, supply.WbSupplyId, ct);
            if (string.IsNullOrEmpty(barcode.File))
                throw new FbsException("WB не выдал QR-код поставки.");
            // WB returns the image as base64, which is decoded here before saving.
            supply.QrPng = Convert.FromBase64String(barcode.File);
            await db.SaveChangesAsync(ct);
        }
        return supply.QrPng;
    }


    /// <summary>
    /// Строки списка: товар (название, фото, размер, штрихкод) — из номенклатуры, место — из склада.
    /// </summary>
    static async Task<List<FbsOrderView>> ToViewsAsync(BoxFlowDbContext db,
        int cabinetId, IReadOnlyCollection<FbsOrder> orders, CancellationToken ct)
    {
        // Keys are gathered once across all orders so each lookup below is a single query rather
        // than one per order.
        var nmIds = orders.Select(o => o.NmId).Distinct().ToList();
        var skus = orders.SelectMany(o => o.Barcodes).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => p.CabinetId == cabinetId && nmIds.Contains(p.NmId))
            .ToDictionaryAsync(p => p.NmId, ct);
        var sizes = await db.ProductBarcodes.AsNoTracking()
            .Where(b => b.CabinetId == cabinetId && skus.Contains(b.Barcode))
            .ToDictionaryAsync(b => b.Barcode, b => b.TechSize, ct);
        // The result is keyed by barcode, which is why each row looks up its place with the
        // barcode it chose.
        var places = await StorageService.ResolveAsync(db, cabinetId,
            orders.Select(o => (o.NmId, (IReadOnlyList<string>)o.Barcodes.ToList())), ct);

        return orders.Select(o =>
        {
            // For example, with barcodes [A, B] where only B is in sizes, B is chosen.
            var all = o.Barcodes.ToList();
            // The first sku the catalogue knows gives the size; without one the first sku is shown.
            var barcode = all.FirstOrDefault(sizes.ContainsKey) ?? all.FirstOrDefault() ?? "";
            var product = products.GetValueOrDefault(o.NmId);
            var place = places.GetValueOrDefault(barcode);
            // Trim drops the joining space when one sticker part is empty.
            return new FbsOrderView(o.Id, o.Status, o.SupplyId, o.Article, sizes.GetValueOrDefault(barcode) ?? "",
                product?.Title ?? "", product?.PhotoUrl ?? "", barcode, o.WarehouseName, o.CargoType,
                o.CreatedAt, o.Price, o.NeedsSgtin, o.AllowsSgtin, o.Sgtin,
                o.CollectedAt, $"{o.StickerPartA} {o.StickerPartB}".Trim(), o.WbStatus, o.Comment, o.IsZeroOrder)
            {
                AllBarcodes = all,
                Address = place?.Address ?? "",
                OtherAddresses = place?.OtherAddresses ?? "",
            };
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
            // Stores the WB request counter as the baseline for the first stage.
            _requests = _owner._wb.RequestCount;
        }

        /// <summary>
        /// Each call reports the time and requests since the previous mark, then resets both, so
        /// consecutive calls measure consecutive stages.
        /// </summary>
        public void Done(string what)
        {
            // When Log is null nothing is written, but the marks still reset.
            _owner.Log?.Invoke(
                $"  {what} — {_watch.Elapsed.TotalSeconds:0.0} с, запросов {_owner._wb.RequestCount - _requests}");
            _watch.Restart();
            _requests = _owner._wb.RequestCount;
        }
    }
}
