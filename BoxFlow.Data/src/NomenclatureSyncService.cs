/*
 * Loads a cabinet's WB product cards and their size barcodes into Products and ProductBarcodes.
 * SyncAsync picks an incremental or full pass and streams card pages. In incremental mode it keeps
 * only cards changed after the stored CardsUpdatedUpTo mark, and each page goes to SavePageAsync,
 * which commits it in its own transaction. Afterwards the mark moves to the newest change time
 * seen. A full pass also deletes products that no page returned and stamps CardsFullSyncAt.
 */
using System.Globalization;
using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

/// <summary>Итог загрузки карточек: целиком или изменения, сколько карточек и штрихкодов, сколько удалено.</summary>
public record NomenclatureSyncResult(bool Full, int Products, int Barcodes, int Removed);

/// <summary>
/// Номенклатура кабинета из карточек WB (API контента): изменения с прошлого раза или целиком —
/// по запросу и сама раз в неделю; целиком — с удалением карточек, которых в WB больше нет.
/// </summary>
public class NomenclatureSyncService
{
    private static readonly TimeSpan FullSyncEvery = TimeSpan.FromDays(7);

    private readonly IDbContextFactory<BoxFlowDbContext> _dbFactory;
    private readonly WbContentClient _wb;

    public NomenclatureSyncService(IDbContextFactory<BoxFlowDbContext> dbFactory, WbContentClient wb)
    {
        _dbFactory = dbFactory;
        _wb = wb;
    }

    /// <summary>Куда писать итог загрузки.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>
    /// Карточки читаются от новых к старым и сохраняются постранично: остановленная загрузка оставляет
    /// загруженное. progress — сколько карточек загружено.
    /// </summary>
    public async Task<NomenclatureSyncResult> SyncAsync(int cabinetId, string token, IProgress<int>? progress,
        CancellationToken ct, bool full)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var cabinet = await db.Cabinets.AsNoTracking().FirstAsync(c => c.Id == cabinetId, ct);
        // A full pass is forced when there is no change mark, no full sync yet, or the last full
        // sync is 7 or more days old. For example, a full sync 7 days ago makes this call full.
        full |= cabinet.CardsUpdatedUpTo is null || cabinet.CardsFullSyncAt is not { } fullAt || DateTime.Now - fullAt >= FullSyncEvery;
        var since = full ? null : cabinet.CardsUpdatedUpTo;
        var seen = new HashSet<long>();
        var newest = cabinet.CardsUpdatedUpTo;
        int products = 0, barcodes = 0;

        await foreach (var page in _wb.GetAllCardsAsync(token, ct))
        {
            // A card whose UpdatedAt cannot be parsed is kept even in incremental mode.
            var cards = page.Where(c => since is null || UpdatedAt(c) is not { } at || at > since).ToList();
            foreach (var c in cards)
                if (UpdatedAt(c) is { } at && (newest is null || at > newest)) newest = at;
            // Every NmId of the page is recorded, not just the kept cards. The set is used only on
            // a full pass to find products to delete.
            seen.UnionWith(page.Select(c => c.NmId));
            barcodes += await SavePageAsync(db, cabinetId, cards, ct);
            products += cards.Count;
            progress?.Report(products);
            // Newest first: a card changed before the last sync means the rest are older too.
            if (since is not null && cards.Count < page.Count && !_wb.SortRejected) break;
        }

        var removed = 0;
        if (full)
            removed = await db.Products.Where(p => p.CabinetId == cabinetId && !seen.Contains(p.NmId)).ExecuteDeleteAsync(ct);
        // The cabinet is read again with tracking, because the first read used AsNoTracking and
        // each page save clears the change tracker.
        var marks = await db.Cabinets.FirstAsync(c => c.Id == cabinetId, ct);
        // The mark only moves forward. If no card had a parseable date, the previous mark stays.
        marks.CardsUpdatedUpTo = newest;
        // An incremental pass leaves CardsFullSyncAt alone, so the 7-day interval counts from the
        // last full pass.
        if (full) marks.CardsFullSyncAt = DateTime.Now;
        await db.SaveChangesAsync(ct);
        Log?.Invoke($"Номенклатура, кабинет {cabinetId}" + (full ? ", целиком" : ", изменения") +
                    $": карточек {products}, штрихкодов {barcodes}, удалено {removed}");
        return new NomenclatureSyncResult(full, products, barcodes, removed);
    }

    /// <summary>
    /// A time without an offset is read as UTC, and text that cannot be parsed gives null.
    /// </summary>
    private static DateTimeOffset? UpdatedAt(WbCard c) =>
        DateTimeOffset.TryParse(c.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;

    /// <summary>Карточки страницы с их штрихкодами размеров — одной транзакцией. Возвращает число штрихкодов.</summary>
    private static async Task<int> SavePageAsync(BoxFlowDbContext db, int cabinetId, List<WbCard> cards, CancellationToken ct)
    {
        var nmIds = cards.Select(c => c.NmId).ToList();
        var skus = cards.SelectMany(c => c.Sizes.SelectMany(s => s.Skus)).ToList();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // A barcode moved from another card is taken from it.
        await db.ProductBarcodes.Where(b => b.CabinetId == cabinetId && (nmIds.Contains(b.NmId) || skus.Contains(b.Barcode)))
            .ExecuteDeleteAsync(ct);
        // Products already stored for this page are updated in place, and the rest are added
        // below.
        var stored = await db.Products.Where(p => p.CabinetId == cabinetId && nmIds.Contains(p.NmId)).ToDictionaryAsync(p => p.NmId, ct);
        var count = 0;
        foreach (var c in cards)
        {
            if (!stored.TryGetValue(c.NmId, out var p))
                db.Products.Add(p = new Product { CabinetId = cabinetId, NmId = c.NmId });
            p.VendorCode = c.VendorCode ?? "";
            p.Brand = c.Brand ?? "";
            p.Title = c.Title ?? "";
            p.SubjectName = c.SubjectName ?? "";
            // Only the first photo is used, preferring Small over Big, otherwise an empty string.
            p.PhotoUrl = c.Photos?.FirstOrDefault() is { } photo ? photo.Small ?? photo.Big ?? "" : "";
            p.CharacteristicsJson = ProductCharacteristics.Serialize(
                (c.Characteristics ?? []).Select(x => (x.Name ?? "", ProductCharacteristics.ToText(x.Value))));
            // Color is read back from the serialized characteristics by the name "Цвет", and is
            // empty when it is absent.
            p.Color = ProductCharacteristics.Parse(p.CharacteristicsJson).GetValueOrDefault("Цвет") ?? "";
            p.UpdatedAt = DateTime.Now;
            // Barcodes are trimmed, empty ones are dropped, and a barcode repeated within one card
            // keeps its first size. For example, " 123" under S and "123" under M give one row 123
            // with size S.
            foreach (var (sku, size) in c.Sizes.SelectMany(s => s.Skus.Select(sku => (sku.Trim(), s.TechSize ?? "")))
                         .Where(x => x.Item1.Length > 0).DistinctBy(x => x.Item1))
            {
                db.ProductBarcodes.Add(new ProductBarcode { CabinetId = cabinetId, NmId = c.NmId, Barcode = sku, TechSize = size });
                count++;
            }
        }
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Clearing the tracker after commit keeps the next page from carrying this page's
        // entities.
        db.ChangeTracker.Clear();
        return count;
    }
}
