/*
 * Keeps label templates and their links to subjects in the database, and gathers product data for
 * printing. Each method opens its own context from the factory and disposes it, so calls share no
 * tracked state. ListAsync seeds a first template when the table is empty and repairs default
 * flags so each marking kind present has exactly one default. SetDefaultAsync and SetSubjectAsync
 * keep choices within one marking kind. GetProductsByBarcodeAsync builds on GetProductsAsync so
 * barcodes missing from the print list still resolve to a product of the same size.
 */
using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

public class LabelTemplateService
{
    /// <summary>
    /// Source of a fresh context for every method call.
    /// </summary>
    private readonly IDbContextFactory<BoxFlowDbContext> _dbFactory;

    public LabelTemplateService(IDbContextFactory<BoxFlowDbContext> dbFactory) => _dbFactory = dbFactory;

    // Шаблоны с маркировкой и без неё. У каждого вида свой основной - тот, что подходит по умолчанию.
    public async Task<List<LabelTemplate>> ListAsync(CancellationToken ct = default)
    {
        await using BoxFlowDbContext db = await _dbFactory.CreateDbContextAsync(ct);
        // Seeding here means the list never comes back empty and the seeded template already
        // starts as the default.
        if (!await db.LabelTemplates.AnyAsync(ct))
        {
            db.LabelTemplates.Add(NewStandard("Стандарт 58×40", 58, 40, isDefault: true));
            await db.SaveChangesAsync(ct);
        }
        // Entities loaded here are tracked, so flag changes are written by the save below. For
        // example, if two templates without marking, with Ids 3 and 7, are both default, 7 is
        // cleared. If a kind has no default at all, its lowest Id becomes the default.
        foreach (IGrouping<bool, LabelTemplate> kind in (await db.LabelTemplates.ToListAsync(ct)).GroupBy(t => t.HasMarking))
        {
            var defaults = kind.Where(t => t.IsDefault).OrderBy(t => t.Id).ToList();
            if (defaults.Count == 0) kind.OrderBy(t => t.Id).First().IsDefault = true;
            foreach (LabelTemplate extra in defaults.Skip(1)) extra.IsDefault = false;
        }
        await db.SaveChangesAsync(ct);
        // Re-reads untracked data. Defaults come first, then names in case-insensitive order.
        List<LabelTemplate> all = await db.LabelTemplates.AsNoTracking().ToListAsync(ct);
        return all.OrderByDescending(t => t.IsDefault).ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Builds an unsaved template whose layout is the standard one for the given width and height
    /// in millimetres.
    /// </summary>
    public static LabelTemplate NewStandard(string name, double w, double h, bool isDefault = false) =>
        new()
        {
            Name = name, WidthMm = w, HeightMm = h, IsDefault = isDefault,
            ElementsJson = LabelLayout.Serialize(LabelLayout.Standard(w, h)), UpdatedAt = DateTime.Now
        };

    /// <summary>
    /// Creates a template when Id is 0 or not found, otherwise updates it, and returns the stored
    /// Id. The caller's Name is trimmed in place.
    /// </summary>
    public async Task<int> SaveAsync(LabelTemplate template, CancellationToken ct = default)
    {
        template.Name = template.Name.Trim();
        if (template.Name.Length == 0) throw new LabelTemplateException("Укажите название шаблона.");
        // Bounds are inclusive: a width of 10 passes, 9.5 is rejected.
        if (template.WidthMm is < 10 or > 200 || template.HeightMm is < 10 or > 300)
            throw new LabelTemplateException("Размер этикетки: ширина от 10 до 200 мм, высота от 10 до 300 мм.");
        await using BoxFlowDbContext db = await _dbFactory.CreateDbContextAsync(ct);
        // Excludes the template's own Id, so saving an unchanged name does not count as a clash.
        if (await db.LabelTemplates.AnyAsync(t => t.Id != template.Id && t.Name == template.Name, ct))
            throw new LabelTemplateException($"Шаблон «{template.Name}» уже есть. Выберите другое название.");
        LabelTemplate? entity = template.Id == 0 ? null : await db.LabelTemplates.FirstOrDefaultAsync(t => t.Id == template.Id, ct);
        if (entity is null)
        {
            // Only the very first template saved becomes the default. IsDefault is never copied
            // from the input, so an update keeps the stored flag.
            entity = new LabelTemplate { IsDefault = !await db.LabelTemplates.AnyAsync(ct) };
            db.LabelTemplates.Add(entity);
        }
        entity.Name = template.Name;
        entity.WidthMm = template.WidthMm;
        entity.HeightMm = template.HeightMm;
        entity.Rotate = template.Rotate;
        entity.ElementsJson = template.ElementsJson;
        entity.UpdatedAt = DateTime.Now;
        await db.SaveChangesAsync(ct);
        return entity.Id;
    }

    /// <summary>Поставить этикетку набок. Размер и расположение элементов не трогаются.</summary>
    public async Task SetRotateAsync(int id, bool rotate, CancellationToken ct = default)
    {
        await using BoxFlowDbContext db = await _dbFactory.CreateDbContextAsync(ct);
        // Updates rows directly in the database without loading them. An unknown id changes
        // nothing.
        await db.LabelTemplates.Where(t => t.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.Rotate, rotate)
                .SetProperty(t => t.UpdatedAt, DateTime.Now), ct);
    }

    public async Task<int> DuplicateAsync(int id, CancellationToken ct = default)
    {
        await using BoxFlowDbContext db = await _dbFactory.CreateDbContextAsync(ct);
        // FirstAsync throws when the id does not exist.
        LabelTemplate source = await db.LabelTemplates.AsNoTracking().FirstAsync(t => t.Id == id, ct);
        var names = (await db.LabelTemplates.Select(t => t.Name).ToListAsync(ct)).ToHashSet();
        string name = source.Name + " (копия)";
        // If "A (копия)" is taken, this tries "A (копия 2)", then "A (копия 3)", and so on until
        // it finds a free name.
        for (int n = 2; names.Contains(name); n++) name = $"{source.Name} (копия {n})";
        // IsDefault is not copied, so the source's default status stays with the source.
        var copy = new LabelTemplate()
        {
            Name = name, WidthMm = source.WidthMm, HeightMm = source.HeightMm, Rotate = source.Rotate,
            ElementsJson = source.ElementsJson, UpdatedAt = DateTime.Now
        };
        db.LabelTemplates.Add(copy);
        await db.SaveChangesAsync(ct);
        return copy.Id;
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using BoxFlowDbContext db = await _dbFactory.CreateDbContextAsync(ct);
        await db.LabelTemplates.Where(t => t.Id == id).ExecuteDeleteAsync(ct);
    }

    public async Task SetDefaultAsync(int id, CancellationToken ct = default)
    {
        await using BoxFlowDbContext db = await _dbFactory.CreateDbContextAsync(ct);
        var all = await db.LabelTemplates.ToListAsync(ct);
        LabelTemplate? target = all.FirstOrDefault(t => t.Id == id);
        if (target is null) return;
        // Only templates of the target's marking kind are touched. Setting a default without
        // marking leaves the default with marking as it is.
        foreach (LabelTemplate t in all.Where(t => t.HasMarking == target.HasMarking)) t.IsDefault = t.Id == id;
        await db.SaveChangesAsync(ct);
    }

    public async Task<List<LabelTemplateSubject>> GetSubjectsAsync(CancellationToken ct = default)
    {
        await using BoxFlowDbContext db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.LabelTemplateSubjects.AsNoTracking().ToListAsync(ct);
    }

    /// <summary>
    /// With on true, links the template to the subject and drops the subject's links to other
    /// templates of the same marking kind. With on false, removes only this template's link.
    /// </summary>
    public async Task SetSubjectAsync(int templateId, string subject, bool on, CancellationToken ct = default)
    {
        subject = subject.Trim();
        // A blank subject is ignored before any database work.
        if (subject.Length == 0) return;
        await using BoxFlowDbContext db = await _dbFactory.CreateDbContextAsync(ct);
        var all = await db.LabelTemplateSubjects.Where(x => x.Subject == subject).ToListAsync(ct);
        if (!on)
        {
            db.LabelTemplateSubjects.RemoveRange(all.Where(x => x.TemplateId == templateId));
            await db.SaveChangesAsync(ct);
            return;
        }
        // Already linked, so there is nothing to replace.
        if (all.Any(x => x.TemplateId == templateId)) return;
        string? json = await db.LabelTemplates.Where(t => t.Id == templateId).Select(t => t.ElementsJson).FirstOrDefaultAsync(ct);
        // A template id with no row counts as having no marking, and the link is still added.
        bool marking = json is not null && LabelLayout.HasMarking(json);
        var otherIds = all.Select(x => x.TemplateId).ToList();
        var linked = await db.LabelTemplates.Where(t => otherIds.Contains(t.Id)).Select(t => new { t.Id, t.ElementsJson }).ToListAsync(ct);
        // If the subject is linked to template 4 (with marking) and template 5 (without), linking
        // template 6 without marking removes 5's link and keeps 4's.
        var sameKind = linked.Where(t => LabelLayout.HasMarking(t.ElementsJson) == marking).Select(t => t.Id).ToHashSet();
        db.LabelTemplateSubjects.RemoveRange(all.Where(x => sameKind.Contains(x.TemplateId)));
        db.LabelTemplateSubjects.Add(new LabelTemplateSubject { Subject = subject, TemplateId = templateId });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Товары кабинета для печати: штрих-код из матрицы размеров, остальное из карточки.</summary>
    public async Task<List<ProductLabelData>> GetProductsAsync(int cabinetId, CancellationToken ct = default)
    {
        await using BoxFlowDbContext db = await _dbFactory.CreateDbContextAsync(ct);
        // Caches parsed characteristics per NmId, so several sizes of one product parse its JSON
        // once.
        var characteristics = new Dictionary<long, IReadOnlyDictionary<string, string>>();
        return (await db.ProductBarcodes.AsNoTracking()
                .Where(b => b.CabinetId == cabinetId)
                .OrderBy(b => b.Product!.VendorCode).ThenBy(b => b.TechSize)
                .Select(b => new
                {
                    b.Barcode, b.Product!.VendorCode, b.NmId,
                    b.Product.Title, b.Product.Brand, b.Product.SubjectName, b.Product.Color,
                    b.TechSize, b.Product.CharacteristicsJson
                })
                .ToListAsync(ct))
            .WithoutGtinDuplicates(r => r.NmId, r => r.TechSize, r => r.Barcode)
            .Select(r =>
            {
                if (!characteristics.TryGetValue(r.NmId, out var chars))
                    characteristics[r.NmId] = chars = ProductCharacteristics.Parse(r.CharacteristicsJson);
                return new ProductLabelData(r.Barcode, r.VendorCode, r.NmId, r.Title, r.Brand,
                    r.SubjectName, r.Color, r.TechSize, chars);
            })
            .ToList();
    }

    /// <summary>Товары кабинета по штрих-коду; прочие штрих-коды того же размера ведут на тот же товар.</summary>
    public async Task<Dictionary<string, ProductLabelData>> GetProductsByBarcodeAsync(int cabinetId, CancellationToken ct = default)
    {
        // On duplicate barcodes the first product wins.
        List<ProductLabelData> products = await GetProductsAsync(cabinetId, ct);
        Dictionary<string, ProductLabelData> result = products
            .GroupBy(p => p.Barcode).ToDictionary(g => g.Key, g => g.First());
        // Lookup by product and size, used for barcodes absent from the print list.
        Dictionary<(long, string), ProductLabelData> bySize = products
            .GroupBy(p => (p.NmId, p.Size)).ToDictionary(g => g.Key, g => g.First());
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var barcodes = await db.ProductBarcodes.AsNoTracking()
            .Where(b => b.CabinetId == cabinetId)
            .Select(b => new { b.Barcode, b.NmId, b.TechSize })
            .ToListAsync(ct);
        // Each extra barcode gets the data of the first product with the same NmId and size.
        // Barcodes with no such match stay absent from the result.
        foreach (var b in barcodes)
            if (!result.ContainsKey(b.Barcode) && bySize.TryGetValue((b.NmId, b.TechSize), out var data))
                result[b.Barcode] = data;
        return result;
    }
}
