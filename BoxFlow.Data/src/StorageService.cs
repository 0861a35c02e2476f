using BoxFlow.Core.Fbo;
using BoxFlow.Core.Models;
using BoxFlow.Core.Storage;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

/// <summary>
/// Склад и хранение: адреса в ячейках и привязка номенклатуры. Привязка — по всему артикулу
/// (штрихкод пуст), каждый размер — отдельный штрихкод.
/// </summary>
public class StorageService
{
    private readonly IDbContextFactory<BoxFlowDbContext> _dbFactory;

    public StorageService(IDbContextFactory<BoxFlowDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>Все адреса, по порядку обхода, с числом привязанных товаров.</summary>
    public async Task<List<AddressView>> ListAddressesAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var addresses = await db.StorageAddresses.AsNoTracking()
            .Select(a => new AddressView(a.Id, a.Code, a.Rack, a.Shelf, a.Cell, a.Locations.Count))
            .ToListAsync(ct);
        // Route order comes from AddressCode.RouteOrder and is applied in memory after loading,
        // not by the database.
        return addresses.OrderBy(a => a.Code, AddressCode.RouteOrder).ToList();
    }

    /// <summary>
    /// Добавить адреса по диапазону: стеллаж A, полки 1–3, ячейки 1–4 — это 12 адресов.
    /// Без ячеек — только полки. Уже существующие адреса не трогаются.
    /// </summary>
    public async Task<int> AddAddressesAsync(string rack, int shelfFrom, int shelfTo,
        int? cellFrom = null, int? cellTo = null, CancellationToken ct = default)
    {
        rack = rack.Trim().ToUpperInvariant();
        if (rack.Length == 0) throw new StorageException("Укажите стеллаж, например A.");
        // The hyphen joins rack, shelf and cell into the code, so a rack containing it could make
        // two different addresses share one code.
        if (rack.Contains('-'))
            throw new StorageException("В названии стеллажа не должно быть «-»: он разделяет стеллаж, полку и ячейку.");
        if (shelfFrom < 1 || shelfTo < shelfFrom)
            throw new StorageException("Полки: укажите диапазон, например с 1 по 5.");
        if (cellFrom is not null && (cellFrom < 1 || cellTo is null || cellTo < cellFrom))
            throw new StorageException("Ячейки: укажите диапазон, например с 1 по 3, или оставьте пустым.");
        // A single empty cell makes each shelf produce exactly one address, so shelves 1–3 without
        // cells give 3 addresses.
        string[] cells = cellFrom is null
            ? [string.Empty]   // полка без ячейки
            : Enumerable.Range(cellFrom.Value, cellTo!.Value - cellFrom.Value + 1).Select(c => c.ToString()).ToArray();

        var wanted = Enumerable.Range(shelfFrom, shelfTo - shelfFrom + 1)
            .SelectMany(shelf => cells.Select(cell => (shelf: shelf.ToString(), cell)))
            .ToList();
        // The range is expanded before this check: shelves 1–100 with cells 1–30 gives 3000 and is
        // refused before any database work.
        if (wanted.Count > 2000)
            throw new StorageException("Слишком много адресов за раз (больше 2000). Разбейте на части.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Codes are compared case-insensitively; adding each new code to the set also skips
        // duplicates within the same request.
        var existing = (await db.StorageAddresses.Select(a => a.Code).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var now = DateTime.Now;
        var added = 0;
        foreach (var (shelf, cell) in wanted)
        {
            var code = AddressCode.Make(rack, shelf, cell);
            if (!existing.Add(code)) continue;
            db.StorageAddresses.Add(new StorageAddress { Rack = rack, Shelf = shelf, Cell = cell, Code = code, CreatedAt = now });
            added++;
        }
        await db.SaveChangesAsync(ct);
        return added;
    }

    /// <summary>Удалить адрес.</summary>
    public async Task DeleteAddressAsync(int addressId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await db.StorageAddresses.Where(a => a.Id == addressId).ExecuteDeleteAsync(ct);
    }

    /// <summary>Найти адрес по тексту скана или по коду адреса; null — не адрес.</summary>
    public async Task<AddressView?> FindAddressAsync(string text, CancellationToken ct = default)
    {
        // A scan that parses to an id is looked up by id only; otherwise the trimmed, upper-cased
        // text is matched against the code exactly.
        var id = AddressCode.TryParseScan(text);
        // Upper-casing matches how AddAddressesAsync stores the rack.
        var code = text.Trim().ToUpperInvariant();
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var q = db.StorageAddresses.AsNoTracking();
        q = id is not null ? q.Where(a => a.Id == id) : q.Where(a => a.Code == code);
        return await q.Select(a => new AddressView(a.Id, a.Code, a.Rack, a.Shelf, a.Cell, a.Locations.Count))
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>Что стоит по адресу: по каждому месту — один размер (или весь артикул), основное ли это место и где ещё лежит товар.</summary>
    public async Task<List<LocationView>> GetAddressItemsAsync(int cabinetId, int addressId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var here = await db.ProductLocations.AsNoTracking()
            .Where(l => l.CabinetId == cabinetId && l.AddressId == addressId)
            .ToListAsync(ct);
        // An empty address returns at once and skips the three lookups below.
        if (here.Count == 0) return [];

        var nmIds = here.Select(l => l.NmId).Distinct().ToList();
        // Whole-article places have an empty barcode and no size, so they are left out of the size
        // lookup.
        var codes = here.Select(l => l.Barcode).Where(b => b.Length > 0).ToList();
        var products = await db.Products.AsNoTracking().Where(p => p.CabinetId == cabinetId && nmIds.Contains(p.NmId))
            .Select(p => new { p.NmId, p.VendorCode, p.Title }).ToDictionaryAsync(p => p.NmId, ct);

        // Все адреса привязок — по nm, а размер штрихкода — через таблицу штрихкодов.
        var all = await db.ProductLocations.AsNoTracking()
            .Where(l => l.CabinetId == cabinetId && nmIds.Contains(l.NmId))
            .Include(l => l.Address)
            .ToListAsync(ct);
        // ToDictionaryAsync throws if the same barcode is listed twice for the cabinet.
        var sizes = await db.ProductBarcodes.AsNoTracking()
            .Where(b => b.CabinetId == cabinetId && codes.Contains(b.Barcode))
            .ToDictionaryAsync(b => b.Barcode, b => b.TechSize, ct);

        return here.Select(l =>
        {
            products.TryGetValue(l.NmId, out var p);
            // A whole-article binding passes no barcodes, so its places are only the article
            // bindings of that nm; a size binding sees its own barcode's places first, then the
            // article ones.
            var places = PlacesOf(all.Where(x => x.NmId == l.NmId), l.Barcode.Length > 0 ? [l.Barcode] : []);
            return new LocationView(l.Id, l.NmId, l.Barcode,
                p?.VendorCode ?? $"nmID {l.NmId}",
                l.Barcode.Length == 0 ? "все размеры" : sizes.GetValueOrDefault(l.Barcode) is { Length: > 0 } s ? s : "без размера",
                p?.Title ?? "",
                IsPrimary: places.FirstOrDefault()?.Id == l.Id,
                AlsoAt: string.Join(", ", places.Where(x => x.Id != l.Id).Select(x => x.Address.Code)));
        })
        .OrderBy(v => v.Article, StringComparer.CurrentCultureIgnoreCase)
        .ThenBy(v => v.SizeText)
        .ToList();
    }

    /// <summary>
    /// Привязать товар по штрихкоду: штрихкод ищется в номенклатуре кабинета.
    /// </summary>
    /// <param name="wholeArticle">Привязать весь артикул (все размеры разом, без штрихкода) вместо одного размера</param>
    public async Task<BindResult> BindBarcodeAsync(int cabinetId, int addressId, string barcode, bool wholeArticle, CancellationToken ct = default)
    {
        barcode = ScanInput.Normalize(barcode);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var hit = await db.ProductBarcodes.AsNoTracking()
            .Where(b => b.CabinetId == cabinetId && b.Barcode == barcode)
            .Select(b => new { b.NmId, b.TechSize, b.Product!.VendorCode })
            .FirstOrDefaultAsync(ct) ?? throw new StorageException($"Штрихкод {barcode} не найден в номенклатуре кабинета. Обновите номенклатуру или найдите товар по артикулу.");
        var what = wholeArticle ? $"{hit.VendorCode} (все размеры)"
            : hit.TechSize.Length > 0 ? $"{hit.VendorCode}, размер {hit.TechSize}" : hit.VendorCode;
        // For a whole-article binding the barcode is dropped, so only its nm is stored; every size
        // of the article is covered.
        return await BindAsync(db, cabinetId, addressId, hit.NmId, wholeArticle ? "" : barcode, what, ct);
    }

    /// <summary>Привязать все размеры артикула (найденного по nmID).</summary>
    public async Task<BindResult> BindArticleAsync(int cabinetId, int addressId, long nmId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // If the product is not in the catalogue, the binding is still made and labelled with the
        // nm.
        var vendor = await db.Products.Where(p => p.CabinetId == cabinetId && p.NmId == nmId).Select(p => p.VendorCode).FirstOrDefaultAsync(ct) ?? $"nmID {nmId}";
        return await BindAsync(db, cabinetId, addressId, nmId, "", vendor + " (все размеры)", ct);
    }

    /// <summary>Запись привязки адреса. Одно и то же место (товар+размер на этом адресе) не дублируется.</summary>
    private static async Task<BindResult> BindAsync(BoxFlowDbContext db, int cabinetId, int addressId,
        long nmId, string barcode, string what, CancellationToken ct)
    {
        var address = await db.StorageAddresses.FirstOrDefaultAsync(a => a.Id == addressId, ct)
            ?? throw new StorageException("Адрес не найден — возможно, его удалили.");
        // Barcode is empty for a whole-article binding, so the same nm can sit on one address once
        // as a whole article and again once per size.
        if (await db.ProductLocations.AnyAsync(l => l.CabinetId == cabinetId && l.AddressId == addressId && l.NmId == nmId && l.Barcode == barcode, ct))
            return new BindResult(false, $"{what} уже на {address.Code}.");
        var same = await db.ProductLocations.Include(l => l.Address)
            .Where(l => l.CabinetId == cabinetId && l.NmId == nmId && l.Barcode == barcode).ToListAsync(ct);
        // Новое место встаёт последним: основным остаётся прежнее.
        var position = same.Count == 0 ? DateTime.Now.Ticks : same.Max(l => l.Position) + 1;
        db.ProductLocations.Add(new ProductLocation
        {
            CabinetId = cabinetId, AddressId = addressId, NmId = nmId, Barcode = barcode,
            Position = position, CreatedAt = DateTime.Now,
        });
        await db.SaveChangesAsync(ct);
        return new BindResult(true, same.Count == 0 ? $"{what} → {address.Code}."
            : $"{what} → {address.Code} (дополнительное место; основное — {same.OrderBy(l => l.Position).First().Address.Code}).");
    }

    /// <summary>Убрать товар с адреса.</summary>
    public async Task UnbindAsync(int locationId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await db.ProductLocations.Where(l => l.Id == locationId).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Сделать место основным: оно встаёт первым среди мест этого товара.
    /// </summary>
    public async Task MakePrimaryAsync(int locationId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // FirstAsync throws if the place has already been removed.
        var location = await db.ProductLocations.FirstAsync(l => l.Id == locationId, ct);
        // The minimum is taken over every place of the nm, across all sizes and whole-article
        // bindings, so the moved place ends up ahead of all of them; PlacesOf then still orders
        // size bindings before article bindings.
        var top = await db.ProductLocations.Where(l => l.CabinetId == location.CabinetId && l.NmId == location.NmId).MinAsync(l => l.Position, ct);
        location.Position = top - 1;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Места хранения товаров кабинета: по каждому штрихкоду — основной адрес и дополнительные.</summary>
    public static async Task<Dictionary<string, ProductPlace>> ResolveAsync(
        BoxFlowDbContext db, int cabinetId, IEnumerable<(long NmId, IReadOnlyList<string> Barcodes)> products,
        CancellationToken ct = default)
    {
        var list = products.ToList();
        var nmIds = list.Select(p => p.NmId).Distinct().ToList();
        var codes = list.SelectMany(p => p.Barcodes).Distinct().ToList();
        var result = new Dictionary<string, ProductPlace>();
        // Empty input returns an empty map without touching the database.
        if (nmIds.Count == 0 && codes.Count == 0) return result;

        var all = await db.ProductLocations.AsNoTracking()
            .Where(l => l.CabinetId == cabinetId && (codes.Contains(l.Barcode) || (l.Barcode == "" && nmIds.Contains(l.NmId))))
            .Include(l => l.Address)
            .ToListAsync(ct);
        if (all.Count == 0) return result;

        foreach (var (nmId, barcodes) in list)
        {
            // Size bindings match by barcode only, whatever nm they carry, while empty-barcode
            // bindings match by nm; both go to PlacesOf, which drops size bindings not in this
            // product's barcodes.
            var places = PlacesOf(all.Where(l => l.Barcode.Length > 0 ? barcodes.Contains(l.Barcode) : l.NmId == nmId), barcodes);
            // With no barcodes there is no key to store the place under, so the product is skipped
            // even when it has article places.
            if (places.Count == 0 || barcodes.Count == 0) continue;
            var place = new ProductPlace(places[0].Address.Code,
                string.Join(", ", places.Skip(1).Select(p => p.Address.Code).Distinct()));
            // If two products share a barcode, the later one in the input wins.
            foreach (var barcode in barcodes) result[barcode] = place;
        }
        return result;
    }

    /// <summary>
    /// Места товара по порядку: сначала привязки к размеру, затем привязки к артикулу; внутри — по позиции.
    /// </summary>
    private static List<ProductLocation> PlacesOf(IEnumerable<ProductLocation> ofProduct, IReadOnlyCollection<string> barcodes)
    {
        var all = ofProduct.ToList();
        return all.Where(l => l.Barcode.Length > 0 && barcodes.Contains(l.Barcode)).OrderBy(l => l.Position)
            .Concat(all.Where(l => l.Barcode.Length == 0).OrderBy(l => l.Position)).ToList();
    }
}

/// <summary>Адрес склада со сводкой по хранимому.</summary>
public record AddressView(int Id, string Code, string Rack, string Shelf, string Cell, int Items);

/// <summary>Привязка товара к адресу, развёрнутая в читаемый вид.</summary>
/// <param name="IsPrimary">Это основное место товара — его стикер идёт первым</param>
/// <param name="AlsoAt">На каких еще адресах тот же товар (дополнительные места)</param>
public record LocationView(int Id, long NmId, string Barcode, string Article, string SizeText, string Name, bool IsPrimary, string AlsoAt);

/// <summary>Итог привязки товара.</summary>
public record BindResult(bool Ok, string Message);

/// <summary>Место товара для листа подбора: основной адрес и дополнительные через запятую.</summary>
public record ProductPlace(string Address, string OtherAddresses);

/// <summary>Ошибка склада: текст показывается пользователю как есть.</summary>
public class StorageException(string message) : Exception(message);
