/*
 * Gathers the GTINs known for each barcode of a cabinet, and stores their kind and any manual
 * entries as BarcodeGtin rows. GetAllAsync merges three sources: card barcodes that are GTINs,
 * GTINs of loaded marking codes, and manual rows. It attaches the stored kind whatever the source.
 * SetKindAsync and AddManualAsync find or create a row through RowAsync and then save it, while
 * RemoveManualAsync deletes manual rows only. Each public method opens and disposes its own
 * context.
 */
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

/// <summary>
/// GTIN штрихкодов кабинета из трёх источников: сам штрихкод карточки (если это GTIN), GTIN
/// загруженных кодов ЧЗ и введённые вручную. Тип GTIN хранится в <see cref="BarcodeGtin"/>.
/// </summary>
public class GtinService(IDbContextFactory<BoxFlowDbContext> dbFactory)
{
    /// <summary>Штрихкод → его GTIN. Один GTIN — одна строка: карточка, затем коды, затем ручной.</summary>
    public async Task<Dictionary<string, List<GtinInfo>>> GetAllAsync(int cabinetId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // The filter runs in memory after loading. Padding a 13-digit barcode with one leading
        // zero makes the 14-digit form used as the GTIN.
        var card = (await db.ProductBarcodes.Where(b => b.CabinetId == cabinetId).Select(b => b.Barcode).ToListAsync(ct))
            .Where(Gtin.IsCardGtin).Select(b => (Barcode: b, Gtin: b.PadLeft(14, '0'), Source: GtinSource.Card));
        // Distinct over barcode-GTIN pairs turns many codes of one product into a single entry.
        var codes = (await db.MarkingCodes.Where(m => m.CabinetId == cabinetId)
                .Select(m => new { m.Barcode, m.Gtin }).Distinct().ToListAsync(ct))
            .Select(m => (m.Barcode, m.Gtin, Source: GtinSource.Codes));
        var rows = await db.BarcodeGtins.AsNoTracking().Where(g => g.CabinetId == cabinetId).ToListAsync(ct);
        // The pair is unique within a cabinet because it matches the table key, so ToDictionary
        // gets no duplicates; rows that are not manual supply only a kind here.
        var kinds = rows.ToDictionary(g => (g.Barcode, g.Gtin), g => g.Kind);
        var manual = rows.Where(g => g.IsManual).Select(g => (g.Barcode, g.Gtin, Source: GtinSource.Manual));

        // DistinctBy keeps the first occurrence, so the concat order sets the source shown. A GTIN
        // that is both the card barcode and entered manually shows as Card.
        return card.Concat(codes).Concat(manual)
            .GroupBy(x => x.Barcode)
            .ToDictionary(g => g.Key, g => g.DistinctBy(x => x.Gtin)
                .Select(x => new GtinInfo(x.Gtin, kinds.GetValueOrDefault((x.Barcode, x.Gtin), GtinKind.Unknown), x.Source))
                .ToList());
    }

    /// <summary>Тип GTIN штрихкода (запись создаётся, если её ещё нет).</summary>
    public async Task SetKindAsync(int cabinetId, string barcode, string gtin, GtinKind kind, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await RowAsync(db, cabinetId, barcode, gtin);
        // If no row exists, a new one that is not manual is created just to hold the kind.
        row.Kind = kind;
        row.UpdatedAt = DateTime.Now;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>GTIN, введённый вручную. Неверный GTIN — <see cref="MarkingException"/>.</summary>
    public async Task AddManualAsync(int cabinetId, string barcode, string gtinText, GtinKind kind)
    {
        // Null means the text was rejected; the normalized value is what gets stored and matched.
        var gtin = Gtin.Normalize(gtinText)
            ?? throw new MarkingException("GTIN — 13 или 14 цифр с верной контрольной цифрой.");
        await using var db = await dbFactory.CreateDbContextAsync();
        var row = await RowAsync(db, cabinetId, barcode, gtin);
        row.Kind = kind;
        // An existing automatic row becomes manual, so a later RemoveManualAsync deletes it
        // together with its kind.
        row.IsManual = true;
        row.UpdatedAt = DateTime.Now;
        await db.SaveChangesAsync();
    }

    /// <summary>Удаляет только ручной GTIN: авто-определённые не удаляются.</summary>
    public async Task RemoveManualAsync(int cabinetId, string barcode, string gtin)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // The delete runs straight in the database; GTINs from the card or codes still appear in
        // GetAllAsync after it.
        await db.BarcodeGtins.Where(g => g.CabinetId == cabinetId && g.Barcode == barcode && g.Gtin == gtin && g.IsManual)
            .ExecuteDeleteAsync();
    }

    private static async Task<BarcodeGtin> RowAsync(BoxFlowDbContext db, int cabinetId, string barcode, string gtin)
    {
        // A new row is only added to the context, so the caller's SaveChanges writes it.
        var row = await db.BarcodeGtins.FirstOrDefaultAsync(g => g.CabinetId == cabinetId && g.Barcode == barcode && g.Gtin == gtin);
        if (row is null)
            db.BarcodeGtins.Add(row = new BarcodeGtin { CabinetId = cabinetId, Barcode = barcode, Gtin = gtin, Kind = GtinKind.Unknown });
        return row;
    }
}

/// <summary>GTIN штрихкода, его тип и откуда он взялся.</summary>
public record GtinInfo(string Gtin, GtinKind Kind, GtinSource Source)
{
    public string KindText => KindName(Kind);

    /// <summary>
    /// Every source other than Card and Codes, Manual included, gets the manual text.
    /// </summary>
    public string SourceText => Source switch
    {
        GtinSource.Card => "штрихкод карточки",
        GtinSource.Codes => "из загруженных кодов",
        _ => "введён вручную",
    };

    /// <summary>
    /// Unknown and any unlisted value fall into the default text.
    /// </summary>
    public static string KindName(GtinKind kind) => kind switch
    {
        GtinKind.Our => "своё производство",
        GtinKind.Import => "импорт",
        GtinKind.Bought => "покупной",
        GtinKind.NotOurs => "чужой GTIN",
        _ => "вид не указан",
    };
}
