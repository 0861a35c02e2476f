using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

/// <summary>
/// Пул кодов ЧЗ по штрихкодам (свободный код — ещё не напечатанный) и номера этикеток:
/// у артикула свой счёт на каждый день, «Начать заново» начинает его с 1.
/// </summary>
public class MarkingService(IDbContextFactory<BoxFlowDbContext> dbFactory)
{
    /// <summary>Штрихкод → свободно / всего кодов.</summary>
    public async Task<Dictionary<string, MarkingCount>> GetCountsAsync(int cabinetId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.MarkingCodes.Where(m => m.CabinetId == cabinetId)
            .GroupBy(m => m.Barcode)
            .Select(g => new { g.Key, Free = g.Count(m => m.PrintedAt == null), Total = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => new MarkingCount(x.Free, x.Total));
    }

    /// <summary>Штрихкод → GTIN → свободных кодов.</summary>
    public async Task<Dictionary<string, Dictionary<string, int>>> GetFreeByGtinAsync(int cabinetId, List<string> barcodes)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var rows = await db.MarkingCodes
            .Where(m => m.CabinetId == cabinetId && m.PrintedAt == null && barcodes.Contains(m.Barcode))
            .GroupBy(m => new { m.Barcode, m.Gtin })
            .Select(g => new { g.Key.Barcode, g.Key.Gtin, Count = g.Count() })
            .ToListAsync();
        return rows.GroupBy(r => r.Barcode).ToDictionary(g => g.Key, g => g.ToDictionary(r => r.Gtin, r => r.Count));
    }

    /// <summary>Коды, уже выданные заказам FBS: перепечатка берёт их же.</summary>
    public async Task<Dictionary<long, MarkingCode>> GetForOrdersAsync(IEnumerable<long> orderIds)
    {
        var ids = orderIds.Distinct().ToList();
        await using var db = await dbFactory.CreateDbContextAsync();
        return (await db.MarkingCodes.AsNoTracking().Where(m => m.FbsOrderId != null && ids.Contains(m.FbsOrderId.Value))
                .OrderBy(m => m.Id).ToListAsync())
            .GroupBy(m => m.FbsOrderId!.Value).ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>
    /// Берёт <paramref name="count"/> свободных кодов (по порядку загрузки, при заданном GTIN — только его)
    /// и отмечает их напечатанными со следующими номерами этикеток; codes[k] выдаётся заказу orderIds[k].
    /// </summary>
    public async Task<List<MarkingCode>> TakeAsync(int cabinetId, string barcode, int count,
        IReadOnlyList<long>? orderIds, string? gtin)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var codes = await db.MarkingCodes
            .Where(m => m.CabinetId == cabinetId && m.Barcode == barcode && m.PrintedAt == null && (gtin == null || m.Gtin == gtin))
            .OrderBy(m => m.Id).Take(count).ToListAsync();
        if (codes.Count < count)
            throw new MarkingException($"Не хватает кодов ЧЗ для {barcode}: нужно {count}, свободно {codes.Count}.");

        var labelNo = await LastLabelNoAsync(db, cabinetId, barcode);
        var now = DateTime.Now;
        for (var k = 0; k < codes.Count; k++)
        {
            codes[k].PrintedAt = now;
            codes[k].LabelNo = ++labelNo;
            codes[k].FbsOrderId = orderIds?[k];
        }
        await db.SaveChangesAsync();
        return codes;
    }

    /// <summary>Возвращает взятые коды в пул: печать не состоялась.</summary>
    public async Task ReleaseAsync(IEnumerable<int> ids)
    {
        var list = ids.ToList();
        await using var db = await dbFactory.CreateDbContextAsync();
        await db.MarkingCodes.Where(m => list.Contains(m.Id)).ExecuteUpdateAsync(s => s
            .SetProperty(m => m.PrintedAt, (DateTime?)null)
            .SetProperty(m => m.LabelNo, (int?)null)
            .SetProperty(m => m.FbsOrderId, (long?)null));
    }

    /// <summary>Код кабинета по скану (<see cref="BoxFlow.Core.Fbs.Kiz.Normalize"/>); хвост 91/93 скана может отличаться.</summary>
    public async Task<MarkingCode?> FindAsync(int cabinetId, string normalizedCode)
    {
        var gtin = normalizedCode.Substring(2, 14);
        var tail = normalizedCode[18..];
        // Серийный номер — начало хвоста скана: ищем среди всех его начал.
        var serials = Enumerable.Range(1, tail.Length).Select(n => tail[..n]).ToList();
        await using var db = await dbFactory.CreateDbContextAsync();
        var found = await db.MarkingCodes.AsNoTracking()
            .Where(m => m.CabinetId == cabinetId && m.Gtin == gtin && serials.Contains(m.Serial))
            .ToListAsync();
        return found.FirstOrDefault(m => m.Code == normalizedCode)
               ?? found.FirstOrDefault(m => MarkingFile.MatchesScan(normalizedCode, m.Gtin, m.Serial));
    }

    /// <summary>Привязывает код к заказу FBS (WB принял его как КИЗ заказа).</summary>
    public async Task SetOrderAsync(int markingCodeId, long orderId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await db.MarkingCodes.Where(m => m.Id == markingCodeId)
            .ExecuteUpdateAsync(s => s.SetProperty(m => m.FbsOrderId, (long?)orderId));
    }

    /// <summary>Коды штрихкода по порядку загрузки.</summary>
    public async Task<List<MarkingCodeView>> ListAsync(int cabinetId, string barcode)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.MarkingCodes.Where(m => m.CabinetId == cabinetId && m.Barcode == barcode)
            .OrderBy(m => m.Id)
            .Select(m => new MarkingCodeView(m.Id, m.Code, m.Serial, m.Gtin, m.ImportedAt, m.PrintedAt,
                m.FbsOrderId, m.SourceFile, m.LabelNo))
            .ToListAsync();
    }

    /// <summary>Последний номер этикетки артикула сегодня (после сброса); 0 — ещё не было.</summary>
    public async Task<int> GetLastLabelNoAsync(int cabinetId, string barcode)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await LastLabelNoAsync(db, cabinetId, barcode);
    }

    /// <summary>«Начать заново»: следующая этикетка артикула (любого размера) получит № 1.</summary>
    public async Task ResetLabelNoAsync(int cabinetId, string barcode)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var (key, _) = await ArticleAsync(db, cabinetId, barcode);
        var reset = await db.LabelCounterResets.FirstOrDefaultAsync(r => r.CabinetId == cabinetId && r.Key == key);
        if (reset is null)
            db.LabelCounterResets.Add(reset = new LabelCounterReset { CabinetId = cabinetId, Key = key });
        reset.ResetAt = DateTime.Now;
        await db.SaveChangesAsync();
    }

    /// <summary>Удаляет свободные коды штрихкода; напечатанные остаются в журнале.</summary>
    public async Task<int> DeleteFreeAsync(int cabinetId, string barcode)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.MarkingCodes.Where(m => m.CabinetId == cabinetId && m.Barcode == barcode && m.PrintedAt == null)
            .ExecuteDeleteAsync();
    }

    /// <summary>
    /// Загружает файл кодов для штрихкода. Коды, уже сохранённые в любом кабинете, повторно не добавляются.
    /// OtherBarcodes — другие штрихкоды кабинета, у которых уже есть коды с GTIN этого файла.
    /// </summary>
    public async Task<MarkingImportResult> ImportAsync(int cabinetId, string barcode, string text, string fileName)
    {
        var file = MarkingFile.Parse(text);
        if (file.Codes.Count == 0)
            throw new MarkingException($"В файле нет кодов ЧЗ (строк не по формату: {file.Invalid}). Нужен файл кодов из ЧЗ: один код на строке, с разделителями GS.");

        await using var db = await dbFactory.CreateDbContextAsync();
        var texts = file.Codes.Select(c => c.Code).ToList();
        var existing = (await db.MarkingCodes.Where(m => texts.Contains(m.Code)).Select(m => m.Code).ToListAsync())
            .ToHashSet(StringComparer.Ordinal);
        var gtins = file.Codes.Select(c => c.Gtin).Distinct().ToList();
        var others = await db.MarkingCodes
            .Where(m => m.CabinetId == cabinetId && m.Barcode != barcode && gtins.Contains(m.Gtin))
            .Select(m => m.Barcode).Distinct().ToListAsync();

        var now = DateTime.Now;
        var fresh = file.Codes.Where(c => !existing.Contains(c.Code)).ToList();
        db.MarkingCodes.AddRange(fresh.Select(c => new MarkingCode
        {
            CabinetId = cabinetId, Barcode = barcode, Code = c.Code, Gtin = c.Gtin, Serial = c.Serial,
            SourceFile = fileName, ImportedAt = now,
        }));
        await db.SaveChangesAsync();
        return new MarkingImportResult(fresh.Count, file.Codes.Count - fresh.Count, file.Invalid, file.DuplicatesInFile,
            gtins, others);
    }

    /// <summary>Последний номер артикула: этикетки сегодняшнего дня, напечатанные после сброса счёта.</summary>
    private static async Task<int> LastLabelNoAsync(BoxFlowDbContext db, int cabinetId, string barcode)
    {
        var (key, barcodes) = await ArticleAsync(db, cabinetId, barcode);
        var reset = await db.LabelCounterResets.Where(r => r.CabinetId == cabinetId && r.Key == key)
            .Select(r => (DateTime?)r.ResetAt).FirstOrDefaultAsync();
        var today = DateTime.Today;
        return await db.MarkingCodes
            .Where(m => m.CabinetId == cabinetId && barcodes.Contains(m.Barcode) && m.PrintedAt >= today
                        && (reset == null || m.PrintedAt > reset))
            .MaxAsync(m => m.LabelNo) ?? 0;
    }

    /// <summary>Ключ счёта артикула (nmID карточки) и все штрихкоды его размеров; штрихкод не из номенклатуры — сам по себе.</summary>
    private static async Task<(string Key, List<string> Barcodes)> ArticleAsync(BoxFlowDbContext db, int cabinetId, string barcode)
    {
        var nmId = await db.ProductBarcodes.Where(b => b.CabinetId == cabinetId && b.Barcode == barcode)
            .Select(b => (long?)b.NmId).FirstOrDefaultAsync();
        if (nmId is null) return (barcode, [barcode]);
        var barcodes = await db.ProductBarcodes.Where(b => b.CabinetId == cabinetId && b.NmId == nmId)
            .Select(b => b.Barcode).ToListAsync();
        return (nmId.Value.ToString(), barcodes);
    }
}
