/*
 * Stores and edits FBO shipments in the database: creating them empty or from a parsed list of WB
 * box codes, managing their boxes and box contents, handling scans, and building labels, fill-file
 * rows and composition checks. Each public method opens its own DbContext from the factory and
 * disposes it on return, so no tracked entities or other state carry over between calls. Read
 * paths return detached data, while write paths either change tracked entities and call
 * SaveChangesAsync or run ExecuteUpdate/ExecuteDelete directly in SQL. Box codes must be bound,
 * through creation or ImportBoxCodesAsync, before BuildBoxLabelsAsync and BuildFillRowsAsync will
 * succeed for boxes that hold items.
 */
using BoxFlow.Core.Fbo;
using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace BoxFlow.Data;

/// <summary>
/// БД-операции с поставками FBO: поставка целиком (короба + товары),
/// короба и редактирование состава боксов.
/// </summary>
public class FboShipmentService
{
    /// <summary>
    /// Factory rather than a single context, so concurrent calls never share change tracking.
    /// </summary>
    private readonly IDbContextFactory<BoxFlowDbContext> _dbFactory;

    public FboShipmentService(IDbContextFactory<BoxFlowDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    // ---- Поставка целиком ----

    /// <summary>Поставки кабинета с числом коробов и суммарным числом штук (без загрузки товаров — одним запросом).</summary>
    public async Task<List<ShipmentSummary>> ListAsync(int cabinetId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Counts and the quantity sum are computed in SQL, so no item rows are loaded into memory.
        return await db.Shipments
            .Where(s => s.CabinetId == cabinetId && s.Type == ShipmentType.Fbo)
            .OrderByDescending(s => s.CreatedAt)
            .Select(s => new ShipmentSummary(
                s.Id,
                s.Name,
                s.CreatedAt,
                s.Status,
                s.Boxes.Count,
                s.Boxes.Count(b => b.Items.Any()),
                s.Boxes.SelectMany(b => b.Items).Sum(i => (int?)i.Quantity) ?? 0))
            .ToListAsync();
    }

    /// <summary>Поставка с составом всех коробов.</summary>
    public async Task<Shipment?> GetAsync(int shipmentId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // AsSplitQuery loads boxes and items in separate queries rather than one joined result
        // that repeats each shipment and box row per item. Neither Include fixes an order, so
        // sorting happens after loading.
        var shipment = await db.Shipments
            .AsNoTracking()
            .Include(s => s.Boxes).ThenInclude(b => b.Items)
            .AsSplitQuery()
            .FirstOrDefaultAsync(s => s.Id == shipmentId);
        if (shipment is not null)
        {
            // Boxes are sorted by Position and items by Id. GetAsync is the only loader used by
            // BuildBoxLabelsAsync and BuildFillRowsAsync, so this order is the order of their
            // output.
            shipment.Boxes = shipment.Boxes.OrderBy(b => b.Position).ToList();
            foreach (var box in shipment.Boxes)
            {
                box.Items = box.Items.OrderBy(i => i.Id).ToList();
            }
        }
        return shipment;
    }

    /// <summary>Создаёт пустую поставку с одним пустым коробом: с ней начинается сборка «с нуля».</summary>
    public async Task<Shipment> CreateEmptyAsync(int cabinetId, string name)
    {
        // RequireName trims the name and throws on blank input before any context is opened.
        name = RequireName(name);
        await using var db = await _dbFactory.CreateDbContextAsync();

        // The single box is attached through the navigation, so SaveChangesAsync inserts the
        // shipment and box together and fills in the box's ShipmentId. The returned object carries
        // the generated Ids.
        var shipment = new Shipment
        {
            CabinetId = cabinetId,
            Name = name,
            Type = ShipmentType.Fbo,
            Status = ShipmentStatus.Draft,
            CreatedAt = DateTime.Now,
            Boxes = { new Box { Position = 1 } },
        };
        db.Shipments.Add(shipment);
        await db.SaveChangesAsync();
        return shipment;
    }

    /// <summary>Создаёт поставку из разбора файла WB: короба с ШК по порядку, items пустые, статус «Новая».</summary>
    public async Task<Shipment> CreateAsync(int cabinetId, string name, IReadOnlyList<WbBoxRow> boxes)
    {
        name = RequireName(name);
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Passes null because the new shipment has no Id yet, so codes from every existing
        // shipment of the cabinet count. On a conflict it throws, and nothing is inserted.
        await EnsureNotUsedElsewhereAsync(db, cabinetId, null, boxes);

        var shipment = new Shipment
        {
            CabinetId = cabinetId,
            Name = name,
            Type = ShipmentType.Fbo,
            Status = ShipmentStatus.Draft,
            CreatedAt = DateTime.Now,
            Boxes = boxes
                .Select((b, i) => new Box
                {
                    Position = i + 1,
                    WbBoxBarcode = b.BoxBarcode,
                    PrintCode = b.PrintCode,
                })
                .ToList(),
        };
        db.Shipments.Add(shipment);
        await db.SaveChangesAsync();
        return shipment;
    }

    public async Task RenameAsync(int shipmentId, string name)
    {
        name = RequireName(name);
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Runs as a single SQL UPDATE without loading the row. An unknown Id updates zero rows and
        // raises no error.
        await db.Shipments
            .Where(s => s.Id == shipmentId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.Name, name));
    }

    public async Task DeleteAsync(int shipmentId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // ExecuteDeleteAsync bypasses change tracking. Removal of dependent boxes and items is
        // therefore left to the database's foreign-key rules rather than to EF cascade handling.
        await db.Shipments.Where(s => s.Id == shipmentId).ExecuteDeleteAsync();
    }

    // ---- Короба ----

    /// <summary>Добавляет пустой короб в конец поставки и возвращает его.</summary>
    public async Task<Box> AddBoxAsync(int shipmentId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The cast to int? makes Max return null for a shipment with no boxes instead of throwing,
        // so the first box gets position 1. Otherwise the box goes one past the highest position,
        // even if earlier positions have gaps.
        var last = await db.Boxes
            .Where(b => b.ShipmentId == shipmentId)
            .MaxAsync(b => (int?)b.Position) ?? 0;

        var box = new Box { ShipmentId = shipmentId, Position = last + 1 };
        db.Boxes.Add(box);
        await db.SaveChangesAsync();
        return box;
    }

    /// <summary>Удаляет короб. <paramref name="renumber"/> — перенумеровать оставшиеся без дырок.</summary>
    public async Task DeleteBoxAsync(int boxId, bool renumber)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The box is loaded tracked so Remove can delete it and so its ShipmentId is known for
        // renumbering.
        var box = await db.Boxes.FirstOrDefaultAsync(b => b.Id == boxId)
            ?? throw new ShipmentException("Короб не найден.");

        db.Boxes.Remove(box);
        if (renumber)
        {
            // The removal is still unsaved, so a query would still return this box. exceptBoxId
            // keeps it from taking a position. Without renumbering, a gap remains, e.g. deleting
            // box 2 of 1,2,3 leaves 1,3.
            await RenumberAsync(db, box.ShipmentId, exceptBoxId: boxId);
        }
        await db.SaveChangesAsync();
    }

    /// <summary>Перенумеровывает короба поставки подряд: 1, 2, 3…</summary>
    public async Task RenumberAsync(int shipmentId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        await RenumberAsync(db, shipmentId, exceptBoxId: null);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Only changes tracked Position values. The caller must call SaveChangesAsync in the same
    /// context. A null exceptBoxId excludes nothing, because comparing an Id with null is never
    /// equal.
    /// </summary>
    private static async Task RenumberAsync(BoxFlowDbContext db, int shipmentId, int? exceptBoxId)
    {
        // Ordering by the current Position keeps the relative order. For example, positions 1,3,7
        // become 1,2,3.
        var boxes = await db.Boxes
            .Where(b => b.ShipmentId == shipmentId && b.Id != exceptBoxId)
            .OrderBy(b => b.Position)
            .ToListAsync();
        for (var i = 0; i < boxes.Count; i++)
        {
            boxes[i].Position = i + 1;
        }
    }

    /// <summary>Копирует короб <paramref name="copies"/> раз — в конец поставки. Возвращает позицию первой копии.</summary>
    public async Task<int> DuplicateBoxAsync(int boxId, int copies)
    {
        // The limit on copies is checked before any database work.
        if (copies < 1 || copies > 500)
        {
            throw new ShipmentException("Количество копий: от 1 до 500.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        var box = await db.Boxes
            .Include(b => b.Items)
            .FirstOrDefaultAsync(b => b.Id == boxId)
            ?? throw new ShipmentException("Короб не найден.");
        // Only boxes that hold items can be duplicated.
        if (box.Items.Count == 0)
        {
            throw new ShipmentException("Короб пустой: сначала положите в него товары.");
        }

        // No null handling is needed: the source box exists, so the shipment has at least one
        // position.
        var max = await db.Boxes
            .Where(b => b.ShipmentId == box.ShipmentId)
            .MaxAsync(b => b.Position);
        // Copies take ForceMix and item barcodes and quantities but not WbBoxBarcode or PrintCode,
        // so they need codes later. For example, with max 4 and copies 3, the new positions are
        // 5,6,7.
        for (var n = 1; n <= copies; n++)
        {
            db.Boxes.Add(new Box
            {
                ShipmentId = box.ShipmentId,
                Position = max + n,
                ForceMix = box.ForceMix,
                Items = box.Items.Select(it => new BoxItem
                {
                    Barcode = it.Barcode,
                    Quantity = it.Quantity,
                }).ToList(),
            });
        }
        await db.SaveChangesAsync();
        // Returns the first copy's position, which is 5 in the example above.
        return max + 1;
    }

    // ---- Добавление и редактирование состава ----

    /// <summary>
    /// Добавляет штуки (отсканированные): повторный скан того же ШК увеличивает количество строки.
    /// Весь пакет — одним сохранением одного DbContext.
    /// </summary>
    public async Task AddItemsAsync(int boxId, IEnumerable<(string Barcode, int Quantity)> items)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Non-positive quantities are dropped, so this method only ever adds stock.
        foreach (var (barcode, quantity) in items.Where(i => i.Quantity > 0))
        {
            // save: false defers the write. AddQuantityAsync checks tracked rows first, so
            // [("A",2),("A",3)] yields one row A with 5 (when A was absent) rather than two rows,
            // and the batch commits with one save.
            await AddQuantityAsync(db, boxId, barcode, quantity, save: false);
        }
        await db.SaveChangesAsync();
    }

    /// <summary>Поиск товара для ручного добавления по артикулу продавца, артикулу WB, штрихкоду или названию.</summary>
    public async Task<List<ProductChoice>> FindProductsAsync(int cabinetId, string query, int limit = 30)
    {
        query = query.Trim();
        // A query that is blank after trimming returns an empty list without touching the
        // database.
        if (query.Length == 0)
        {
            return [];
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Every product of the cabinet is loaded with its sizes. The matching below runs in memory
        // so it can use culture-aware, case-insensitive string comparisons.
        var products = await db.Products
            .AsNoTracking()
            .Where(p => p.CabinetId == cabinetId)
            .Select(p => new
            {
                p.NmId,
                p.VendorCode,
                p.Title,
                Sizes = p.Barcodes.Select(b => new { b.TechSize, b.Barcode }).ToList(),
            })
            .ToListAsync();

        // Артикулы продавца, начинающиеся с запроса, — выше остальных.
        return products
            .Where(p => p.VendorCode.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || p.NmId.ToString() == query
                || p.Sizes.Any(s => s.Barcode == query)
                || p.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(p => !p.VendorCode.StartsWith(query, StringComparison.CurrentCultureIgnoreCase))
            .ThenBy(p => p.VendorCode)
            .Take(limit)
            .Select(p => new ProductChoice(
                p.NmId,
                p.VendorCode,
                p.Title,
                SizeBarcodes.WithoutGtinDuplicates(p.Sizes, _ => p.NmId, s => s.TechSize, s => s.Barcode)
                    .OrderBy(s => s.TechSize, SizeComparer.Instance)
                    .Select(s => new SizeChoice(s.TechSize, s.Barcode))
                    .ToList()))
            .ToList();
    }

    /// <summary>Скан в поставке (табло пакует): ШК короба или ШК товара из номенклатуры кабинета.</summary>
    public async Task<ScanResult> ScanAsync(int shipmentId, int? currentBoxId, string rawCode)
    {
        // Empty input after normalisation returns an error result. A missing shipment throws
        // instead.
        var code = ScanInput.Normalize(rawCode);
        if (code.Length == 0)
        {
            return new ScanResult(ScanKind.Error, "Пустой скан.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        var shipment = await db.Shipments.AsNoTracking().FirstOrDefaultAsync(s => s.Id == shipmentId)
            ?? throw new ShipmentException("Поставка не найдена.");

        // One light list of the shipment's boxes serves both the label match and the later check
        // that the selected box belongs to this shipment.
        var boxes = await db.Boxes.AsNoTracking()
            .Where(b => b.ShipmentId == shipmentId)
            .Select(b => new { b.Id, b.Position, b.WbBoxBarcode, b.PrintCode })
            .ToListAsync();

        // 1. Короб (его этикетка). Короба проверяются раньше номенклатуры.
        var boxHit = boxes.FirstOrDefault(b => b.WbBoxBarcode == code
            || string.Equals(b.PrintCode, code, StringComparison.OrdinalIgnoreCase));
        if (boxHit is not null)
        {
            return new ScanResult(ScanKind.BoxSelected, $"Короб {boxHit.Position} ({boxHit.WbBoxBarcode})", boxHit.Id);
        }

        // 2. Короб другой поставки того же кабинета.
        var otherShipment = await db.Boxes.AsNoTracking()
            .Where(b => b.ShipmentId != shipmentId
                && b.Shipment.CabinetId == shipment.CabinetId
                && (b.WbBoxBarcode == code || b.PrintCode == code))
            .Select(b => b.Shipment.Name)
            .FirstOrDefaultAsync();
        if (otherShipment is not null)
        {
            return new ScanResult(ScanKind.Error, $"Это короб из другой поставки: «{otherShipment}».");
        }

        // 3. Штрихкод товара из номенклатуры кабинета.
        var product = await db.ProductBarcodes.AsNoTracking()
            .Where(b => b.CabinetId == shipment.CabinetId && b.Barcode == code)
            .Select(b => new { b.Barcode, b.Product!.VendorCode, b.TechSize })
            .FirstOrDefaultAsync();
        // An unknown barcode is reported before the box check, so this message appears even when
        // no box is selected.
        if (product is null)
        {
            return new ScanResult(ScanKind.Error, $"Штрихкод {code} не найден ни среди коробов поставки, ни в номенклатуре. Если товар новый, обновите номенклатуру из WB.");
        }

        // The current box must be one of this shipment's boxes. An Id from another shipment is
        // rejected like no selection.
        if (currentBoxId is null || boxes.All(b => b.Id != currentBoxId))
        {
            return new ScanResult(ScanKind.Error, "Сначала выберите короб: нажмите «Новый короб», выберите короб в списке или отсканируйте его этикетку.");
        }

        // save: true commits the +1 at once, so every scan is stored as soon as it is accepted.
        await AddQuantityAsync(db, currentBoxId.Value, product.Barcode, 1, save: true);

        // The size is appended only when present, e.g. "+1 ART-7, 42". It is omitted when TechSize
        // is empty.
        var size = product.TechSize.Length > 0 ? $", {product.TechSize}" : "";
        return new ScanResult(ScanKind.ItemAdded, $"+1 {product.VendorCode}{size}", currentBoxId, product.Barcode);
    }

    /// <summary>Количество ≤ 0 удаляет товар из короба.</summary>
    public async Task SetQuantityAsync(int boxId, string barcode, int quantity)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var item = await db.BoxItems.FirstOrDefaultAsync(i => i.BoxId == boxId && i.Barcode == barcode);
        // Sets an absolute quantity rather than adding a delta. A quantity of zero or less for an
        // absent row changes nothing, and the save then writes nothing.
        if (quantity <= 0)
        {
            if (item is not null)
            {
                db.BoxItems.Remove(item);
            }
        }
        else if (item is null)
        {
            db.BoxItems.Add(new BoxItem { BoxId = boxId, Barcode = barcode, Quantity = quantity });
        }
        else
        {
            item.Quantity = quantity;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>Кнопка «Убрать» на табло пакета: вычитает одну штуку.</summary>
    public async Task UndoAddAsync(int boxId, string barcode)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // A delta of -1 through the shared helper: a row with 1 is removed, and an absent row is
        // left absent.
        await AddQuantityAsync(db, boxId, barcode, -1, save: true);
    }

    // ---- Вспомогательное ----

    /// <summary>Артикул, размер, название и фото по штрихкодам — для отображения строк состава. Одним запросом.</summary>
    public async Task<Dictionary<string, ProductInfo>> GetProductInfoAsync(int cabinetId, IEnumerable<string> barcodes)
    {
        // Distinct shortens the Contains list that EF sends as a parameter to the IN query.
        var codes = barcodes.Distinct().ToList();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var rows = await db.ProductBarcodes
            .AsNoTracking()
            .Where(b => b.CabinetId == cabinetId && codes.Contains(b.Barcode))
            .Select(b => new
            {
                b.Barcode,
                Info = new ProductInfo(
                    b.Product!.VendorCode,
                    b.TechSize,
                    b.Product.Title,
                    b.Product.PhotoUrl == "" ? null : b.Product.PhotoUrl),
            })
            .ToListAsync();
        return rows.ToDictionary(r => r.Barcode, r => r.Info);
    }

    /// <summary>Состав поставки (barcode → штук) — для проверки результата и сравнения с отгруженным файлом.</summary>
    public async Task<SortedDictionary<string, int>> GetCompositionAsync(int shipmentId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Rows with zero or less are excluded. Quantities for one barcode are summed across all
        // boxes: A:2 in box 1 and A:3 in box 2 give A:5.
        var rows = await db.BoxItems
            .Where(i => i.Box.ShipmentId == shipmentId && i.Quantity > 0)
            .GroupBy(i => i.Barcode)
            .Select(g => new { g.Key, Qty = g.Sum(i => i.Quantity) })
            .ToListAsync();
        // Ordinal sorting gives a fixed barcode order regardless of culture.
        // CompareWithExportedAsync uses the same order.
        return new SortedDictionary<string, int>(
            rows.ToDictionary(r => r.Key, r => r.Qty),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Снимок состава, с которым выгружен файл заполнения: по нему потом видно, изменился ли состав после выгрузки.
    /// </summary>
    public async Task SaveCompositionSnapshotAsync(int shipmentId, IDictionary<string, int> composition)
    {
        // Serialised before opening the context. The snapshot and its time are written together in
        // one UPDATE.
        var json = JsonSerializer.Serialize(composition);
        await using var db = await _dbFactory.CreateDbContextAsync();
        await db.Shipments
            .Where(s => s.Id == shipmentId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.CompositionJson, json)
                .SetProperty(x => x.CompositionExportedAt, DateTime.Now));
    }

    /// <summary>Сличает текущий состав с тем, с которым выгружен файл.</summary>
    public async Task<CompositionDiff> CompareWithExportedAsync(int shipmentId)
    {
        // Reads the current composition through its own context before the snapshot query.
        var current = await GetCompositionAsync(shipmentId);
        await using var db = await _dbFactory.CreateDbContextAsync();
        var json = await db.Shipments
            .Where(s => s.Id == shipmentId)
            .Select(s => s.CompositionJson)
            .FirstOrDefaultAsync();
        // No snapshot means nothing was exported. Exported is false, so HasChanges stays false
        // whatever the current contents.
        if (json is null)
        {
            return new CompositionDiff(false, 0, current.Values.Sum(), []);
        }

        var exported = JsonSerializer.Deserialize<Dictionary<string, int>>(json) ?? [];
        var diffs = new List<string>();
        // Uses the union of keys, so barcodes missing on either side count as 0. With was A:5 and
        // now A:4 plus a new B:1, the lines are "A: было 5, стало 4" and "B: было 0, стало 1".
        foreach (var barcode in exported.Keys.Union(current.Keys).OrderBy(c => c, StringComparer.Ordinal))
        {
            var was = exported.GetValueOrDefault(barcode);
            var now = current.GetValueOrDefault(barcode);
            if (was != now)
            {
                diffs.Add($"{barcode}: было {was}, стало {now}");
            }
        }
        return new CompositionDiff(true, exported.Values.Sum(), current.Values.Sum(), diffs);
    }

    /// <summary>
    /// Привязка файла ШК коробов WB к созданной ранее поставке: короба без ШК получают ШК по порядку
    /// (позиция 1 — первая строка файла). Уже привязанные короба файл не трогает.
    /// Повторный файл с ШК, которые уже есть в поставке, игнорируется; ШК из других поставок — ошибка.
    /// </summary>
    public async Task<BoxCodesImportResult> ImportBoxCodesAsync(int shipmentId, IReadOnlyList<WbBoxRow> rows)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Loaded tracked with items, since boxes are updated or added and the waiting check needs
        // item counts.
        var shipment = await db.Shipments
            .Include(s => s.Boxes).ThenInclude(b => b.Items)
            .FirstOrDefaultAsync(s => s.Id == shipmentId)
            ?? throw new ShipmentException("Поставка не найдена.");

        // ШК, которые уже есть в этой поставке, пропускаются.
        var inShipment = shipment.Boxes
            .Where(b => b.WbBoxBarcode is not null)
            .Select(b => b.WbBoxBarcode!)
            .ToHashSet();

        // Rows whose code already sits in this shipment are dropped first. A repeated file then
        // adds nothing, and only the remaining codes are checked against other shipments.
        var fresh = rows.Where(r => !inShipment.Contains(r.BoxBarcode)).ToList();
        await EnsureNotUsedElsewhereAsync(db, shipment.CabinetId, shipmentId, fresh);

        // Ждущие ШК — короба без ШК, но с товарами.
        var waiting = shipment.Boxes
            .Where(b => b.WbBoxBarcode is null && b.Items.Count > 0)
            .OrderBy(b => b.Position)
            .ToList();

        var assigned = 0;
        var added = 0;
        var unused = 0;

        if (waiting.Count > 0)
        {
            // Zip pairs boxes and codes only up to the shorter list. With 3 waiting and 5 fresh, 3
            // are assigned and 2 are unused. With 5 waiting and 2 fresh, 2 are assigned and 3 stay
            // without a code.
            foreach (var (box, row) in waiting.Zip(fresh))
            {
                box.WbBoxBarcode = row.BoxBarcode;
                box.PrintCode = row.PrintCode;
                assigned++;
            }
            unused = fresh.Count - assigned;
        }
        else
        {
            // Привязывать нечего: каждый новый короб файла добавляется в конец поставки.
            var position = shipment.Boxes.Count == 0 ? 0 : shipment.Boxes.Max(b => b.Position);
            foreach (var row in fresh)
            {
                shipment.Boxes.Add(new Box
                {
                    Position = ++position,
                    WbBoxBarcode = row.BoxBarcode,
                    PrintCode = row.PrintCode,
                });
            }
            added = fresh.Count;
        }

        await db.SaveChangesAsync();
        // The last value counts waiting boxes left without a code. It is zero in the append
        // branch.
        return new BoxCodesImportResult(assigned, added, unused, waiting.Count - assigned);
    }

    /// <summary>
    /// Сброс привязки ШК коробов: у коробов снимаются штрихкоды, короба остаются на своих местах
    /// и с составом — их снова можно привязать тем же или другим файлом коробов.
    /// </summary>
    public async Task ResetBoxCodesAsync(int shipmentId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Clears both code columns for every box in one UPDATE. Positions, items and ForceMix are
        // untouched.
        await db.Boxes
            .Where(b => b.ShipmentId == shipmentId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(b => b.WbBoxBarcode, (string?)null)
                .SetProperty(b => b.PrintCode, (string?)null));
    }

    /// <summary>
    /// Этикетки непустых коробов для печати: короб с одним артикулом (в одном или нескольких размерах) — этим артикулом;
    /// короб с несколькими артикулами или вручную переведённый в смешанный — «КОРОБ-n» со сквозным номером смешанных коробов.
    /// </summary>
    public async Task<List<BoxLabel>> BuildBoxLabelsAsync(int shipmentId)
    {
        // Uses GetAsync so boxes and items arrive in position and Id order.
        var shipment = await GetAsync(shipmentId)
            ?? throw new ShipmentException("Поставка не найдена.");

        var boxes = shipment.Boxes.Where(b => b.Items.Count > 0).ToList();
        if (boxes.Count == 0)
        {
            throw new ShipmentException("Все короба пустые.");
        }
        // Labels need a WB code on every box that holds items. Boxes still missing one are listed
        // by position, and the whole build is refused.
        var pending = boxes.Where(b => b.WbBoxBarcode is null).Select(b => b.Position).ToList();
        if (pending.Count > 0)
        {
            throw new ShipmentException($"У коробов {FormatNumbers(pending)} ещё нет ШК. Загрузите файл ШК коробов из WB.");
        }

        var info = await GetProductInfoAsync(
            shipment.CabinetId, boxes.SelectMany(b => b.Items).Select(i => i.Barcode));
        // The "n/total" count uses all boxes, including empty ones. Only non-empty boxes get
        // labels, so with 5 boxes where 2 are empty, labels may show 3/5 with no 2/5 printed.
        // The total is the last position, so a box deleted without renumbering leaves n ≤ total.
        var total = shipment.Boxes.Max(b => b.Position);
        // The barcode suffix length is computed once from all labelled boxes so every label uses
        // the same length.
        var digits = BoxLabelRules.SuffixLength(boxes.Select(b => b.WbBoxBarcode!).ToList(), 4);
        // Mixed boxes are numbered here, before sorting, so numbers follow positions, not label
        // order.
        var mixNumbers = MixNumbers(boxes, info);

        return boxes
            .Select(b =>
            {
                var article = MonoArticle(b, info);
                return new
                {
                    Box = b,
                    Label = new BoxLabel(
                        article ?? $"КОРОБ-{mixNumbers[b.Id]}",
                        article is null,
                        b.PrintCode ?? b.WbBoxBarcode!,
                        b.WbBoxBarcode!,
                        BoxLabelRules.Suffix(b.WbBoxBarcode!, digits),
                        $"{b.Position}/{total}"),
                };
            })
            // Сначала короба по артикулу (короб из нескольких размеров — этот же артикул),
            // потом смешанные — по порядку позиций.
            .OrderBy(x => x.Label.IsMix)
            .ThenBy(x => x.Label.IsMix ? "" : x.Label.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Box.Position)
            .Select(x => x.Label)
            .ToList();
    }

    /// <summary>Сквозной номер (1, 2, 3…) смешанных коробов с товарами по порядку позиций.</summary>
    public static Dictionary<int, int> MixNumbers(
        IEnumerable<Box> boxes, IReadOnlyDictionary<string, ProductInfo> info)
    {
        // Only boxes with items that MonoArticle treats as mixed are numbered. For positions 1
        // (one article), 2 (mixed), 3 (empty) and 4 (mixed), the result is {Id of 2: 1, Id of 4:
        // 2}. Keys are box Ids.
        return boxes
            .Where(b => b.Items.Count > 0 && MonoArticle(b, info) is null)
            .OrderBy(b => b.Position)
            .Select((b, i) => (b.Id, n: i + 1))
            .ToDictionary(x => x.Id, x => x.n);
    }

    private static string? MonoArticle(Box box, IReadOnlyDictionary<string, ProductInfo> info)
    {
        // ForceMix makes a box mixed even when it holds one article.
        if (box.ForceMix)
        {
            return null;
        }

        // Barcodes missing from info contribute a null vendor code, and null counts as a distinct
        // value. One known article plus an unknown barcode gives two values and a mixed box. Only
        // unknown barcodes give [null], which returns null and so also means mixed.
        var articles = box.Items
            .Select(i => info.GetValueOrDefault(i.Barcode)?.VendorCode)
            .Distinct()
            .ToList();
        return articles.Count == 1 ? articles[0] : null;
    }

    /// <summary>Строки файла заполнения: товары коробов с ШК коробов WB.</summary>
    public async Task<List<WbFillRow>> BuildFillRowsAsync(int shipmentId)
    {
        var shipment = await GetAsync(shipmentId)
            ?? throw new ShipmentException("Поставка не найдена.");

        // Empty boxes without a code are allowed, since they produce no rows.
        var pending = shipment.Boxes
            .Where(b => b.Items.Count > 0 && b.WbBoxBarcode is null)
            .Select(b => b.Position)
            .ToList();
        if (pending.Count > 0)
        {
            throw new ShipmentException($"У коробов {FormatNumbers(pending)} ещё нет ШК. Загрузите файл ШК коробов из WB.");
        }

        // Rows follow box position, then item Id, and include only positive quantities.
        return shipment.Boxes
            .SelectMany(b => b.Items.Where(i => i.Quantity > 0).Select(i => new WbFillRow(i.Barcode, i.Quantity, b.WbBoxBarcode, b.PrintCode)))
            .ToList();
    }

    // ---- Внутренние ----

    public async Task SetForceMixAsync(int boxId, bool forceMix)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // A direct UPDATE that is not read back. Labels pick up the change on their next build.
        await db.Boxes.Where(b => b.Id == boxId).ExecuteUpdateAsync(s => s.SetProperty(b => b.ForceMix, forceMix));
    }

    /// <summary>Отметка «файл заполнения выгружен».</summary>
    public async Task MarkExportedAsync(int shipmentId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The condition runs inside the UPDATE: Draft becomes Exported, and any other status keeps
        // its value.
        await db.Shipments
            .Where(s => s.Id == shipmentId)
            .ExecuteUpdateAsync(s => s.SetProperty(
                x => x.Status,
                x => x.Status == ShipmentStatus.Draft ? ShipmentStatus.Exported : x.Status));
    }

    /// <summary>
    /// delta = ±штуки; итог ≤ 0 — строка удаляется; <paramref name="save"/> — сохранить сразу.
    /// Сначала ищет среди строк, уже отслеживаемых контекстом: повторный ШК в одном пакете не даёт второй строки.
    /// </summary>
    private static async Task AddQuantityAsync(BoxFlowDbContext db, int boxId, string barcode, int delta, bool save)
    {
        // Tracked rows are checked before the database, so rows added earlier in the same unsaved
        // batch are found and merged, not added twice.
        var item = db.BoxItems.Local.FirstOrDefault(i => i.BoxId == boxId && i.Barcode == barcode)
            ?? await db.BoxItems.FirstOrDefaultAsync(i => i.BoxId == boxId && i.Barcode == barcode);
        // Delta is applied to the current quantity. With 2 and -1 it becomes 1, with 2 and -2 the
        // row is removed, and a missing row with a non-positive delta is left alone.
        if (item is null)
        {
            if (delta > 0)
            {
                db.BoxItems.Add(new BoxItem { BoxId = boxId, Barcode = barcode, Quantity = delta });
            }
        }
        else if (item.Quantity + delta <= 0)
        {
            db.BoxItems.Remove(item);
        }
        else
        {
            item.Quantity += delta;
        }

        if (save)
        {
            await db.SaveChangesAsync();
        }
    }

    /// <summary>ШК коробов из файла не должны уже встречаться в других поставках кабинета.</summary>
    private static async Task EnsureNotUsedElsewhereAsync(
        BoxFlowDbContext db, int cabinetId, int? exceptShipmentId, IReadOnlyList<WbBoxRow> boxes)
    {
        // Only the WB box barcode is checked, not the print code.
        var codes = boxes.Select(b => b.BoxBarcode).ToList();
        // A null exceptShipmentId excludes no shipment. With an Id, that shipment's own boxes are
        // ignored.
        var taken = await db.Boxes
            .Where(b => b.WbBoxBarcode != null && codes.Contains(b.WbBoxBarcode)
                && b.Shipment.CabinetId == cabinetId && b.ShipmentId != exceptShipmentId)
            .Select(b => new { b.WbBoxBarcode, b.Shipment.Name })
            .ToListAsync();
        if (taken.Count > 0)
        {
            // The message names the first conflicting shipment and at most three codes, adding an
            // ellipsis when there are more.
            var codesText = string.Join(", ", taken.Take(3).Select(b => b.WbBoxBarcode));
            throw new ShipmentException(
                $"Короба из этого файла уже есть в поставке «{taken[0].Name}» ({codesText}{(taken.Count > 3 ? "…" : "")}). Возможно, этот файл уже загружали.");
        }
    }

    private static string RequireName(string name)
    {
        // The trimmed value is returned, so stored names never carry outer whitespace.
        name = name.Trim();
        if (name.Length == 0)
        {
            throw new ShipmentException("Укажите название поставки.");
        }
        return name;
    }

    private static string FormatNumbers(List<int> numbers)
    {
        // Shows at most ten numbers: twelve positions print as "1, 2, …, 10 и ещё 2".
        return string.Join(", ", numbers.Take(10)) + (numbers.Count > 10 ? $" и ещё {numbers.Count - 10}" : "");
    }
}
