/*
 * Builds the marking journal views of one cabinet (codes, code orders and sent documents),
 * refreshes code statuses through ICzDocuments, and exports code rows to an Excel workbook. Each
 * method creates and disposes its own DbContext from the factory, so no tracked entities live
 * between calls. Query methods load rows by cabinet and map them into row records, turning stored
 * codes into display names through CzReleaseMethod and CzProductGroup lookups.
 * RefreshStatusesAsync works on the chosen code IDs in batches of 1000, saving and reporting
 * progress after each batch. Export is static and needs only MarkingJournalRow values, such as
 * those ListCodesAsync returns.
 */
using System.IO;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Fbs;
using BoxFlow.Core.Models;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

/// <summary>Сверка статусов кодов с Честным знаком (cis_info, до 1000 за раз) — вынос из маркировочного журнала.</summary>
public class MarkingJournalService
{
    /// <summary>
    /// Upper limit on IDs per RefreshStatusesAsync call; with batches of 1000 this allows at most
    /// 10 cis_info requests per call.
    /// </summary>
    public const int MaxCheck = 10000;

    private readonly IDbContextFactory<BoxFlowDbContext> _dbFactory;
    private readonly ICzDocuments _cz;

    public MarkingJournalService(IDbContextFactory<BoxFlowDbContext> dbFactory, ICzDocuments cz)
    {
        _dbFactory = dbFactory;
        _cz = cz;
    }

    /// <summary>Все коды кабинета с размерами и источниками — построчный лог.</summary>
    public async Task<List<MarkingJournalRow>> ListCodesAsync(int cabinetId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var orderList = await db.MarkingOrders.Where(o => o.CabinetId == cabinetId).ToListAsync(ct);
        // Maps each order ID to its release method's display name, falling back to the raw stored
        // code when Find returns null.
        var methodNames = orderList.ToDictionary(o => o.Id, o => CzReleaseMethod.Find(o.ReleaseMethod)?.Name ?? o.ReleaseMethod);
        // IDs of production orders; a row gets true in its flag argument when the code has no
        // order (it came from a file) or its order is one of these.
        var production = orderList
            .Where(o => o.ReleaseMethod == CzReleaseMethod.Production.Code)
            .Select(o => o.Id).ToHashSet();
        // Barcode to vendor code and size; ToDictionaryAsync throws if one barcode appears twice
        // in the cabinet.
        var sizes = await db.ProductBarcodes.Where(b => b.CabinetId == cabinetId)
            .Select(b => new { b.Barcode, b.TechSize, VendorCode = b.Product!.VendorCode })
            .ToDictionaryAsync(b => b.Barcode, ct);

        // Newest codes come first, ordered by Id.
        var codes = await db.MarkingCodes.Where(m => m.CabinetId == cabinetId)
            .OrderByDescending(m => m.Id).ToListAsync(ct);
        return codes.Select(m =>
        {
            // A code whose barcode is not among the cabinet's products gets an empty vendor code
            // and size.
            var b = sizes.GetValueOrDefault(m.Barcode);
            // The source label uses the order's method name when the code came from an order, with
            // an empty name if that order is not in the map; otherwise it uses the source file
            // name.
            var source = m.MarkingOrderId is int s ? "Заказ ЧЗ · " + methodNames.GetValueOrDefault(s, "") : "Файл · " + m.SourceFile;
            return new MarkingJournalRow(m.Id, m.ImportedAt, b?.VendorCode ?? "", b?.TechSize ?? "", m.Barcode, m.Gtin,
                m.Serial, m.Code, source, m.PrintedAt, m.FbsOrderId, m.IntroducedAt, m.IntroduceDocId, m.CzStatus,
                m.CzStatusAt, m.MarkingOrderId == null || production.Contains(m.MarkingOrderId.Value), m.LabelNo);
        }).ToList();
    }

    /// <summary>Проверяет выбранные коды в ЧЗ (cis_info, по 1000) и пишет статусы/даты ввода в БД. Возвращает кол-во актуальных.</summary>
    public async Task<int> RefreshStatusesAsync(int cabinetId, CzConnection c, IReadOnlyCollection<int> ids,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // The limit is checked before any database or Честный знак request, so an oversized
        // selection fails without side effects.
        if (ids.Count > MaxCheck)
            throw new MarkingException($"За раз можно проверить не больше {MaxCheck} кодов — сузьте список фильтром.");
        var found = 0; var done = 0;
        // Example: 2500 IDs give chunks of 1000, 1000 and 500, and progress reports 1000, 2000 and
        // 2500.
        foreach (var chunk in ids.Chunk(1000))
        {
            // Each batch gets its own context and save, so batches already processed stay saved if
            // a later one fails.
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            // IDs from other cabinets or unknown IDs are dropped here, but they still count toward
            // progress because done adds chunk.Length.
            var codes = await db.MarkingCodes.Where(m => m.CabinetId == cabinetId && chunk.Contains(m.Id)).ToListAsync(ct);
            // Codes are sent in their IntroduceDocument.Ki form, and answers are matched by Cis in
            // that same form; if a code is returned twice, the first status wins.
            var statuses = (await _cz.GetCisInfoAsync(c, codes.Select(m => IntroduceDocument.Ki(m.Code)).ToList(), ct))
                .GroupBy(s => s.Cis).ToDictionary(g => g.Key, g => g.First().Status);
            // All codes in a batch share one check timestamp.
            var now = DateTime.Now;
            foreach (var m in codes)
            {
                // A code with no answer keeps its old status and is not counted.
                if (statuses.GetValueOrDefault(IntroduceDocument.Ki(m.Code)) is not { } status) continue;
                m.CzStatus = status;
                m.CzStatusAt = now;
                // The introduction date is set only the first time Introduced is seen; an existing
                // date is kept.
                if (status == CzCisStatus.Introduced && m.IntroducedAt == null) m.IntroducedAt = now;
                found++;
            }
            // Saving ignores cancellation, so statuses already fetched for this batch are still
            // written; cancellation takes effect at the next batch.
            await db.SaveChangesAsync(CancellationToken.None);
            done += chunk.Length;
            progress?.Report(done);
        }
        // The count covers every code that got a status back, whatever that status is.
        return found;
    }

    /// <summary>Заказы кодов ЧЗ кабинета с расшифровкой товара.</summary>
    public async Task<List<MarkingOrderRow>> ListOrdersAsync(int cabinetId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var sizes = await db.ProductBarcodes.Where(b => b.CabinetId == cabinetId)
            .Select(b => new { b.Barcode, b.TechSize, VendorCode = b.Product!.VendorCode })
            .ToDictionaryAsync(b => b.Barcode, ct);
        var orders = await db.MarkingOrders.Where(o => o.CabinetId == cabinetId).OrderByDescending(o => o.Id).ToListAsync(ct);
        // The vendor code falls back to the barcode. Any status other than Pending, Done or
        // Rejected shows as «Закрыт», and sandbox orders get a suffix.
        return orders.Select(o => new MarkingOrderRow(o.CreatedAt,
            sizes.GetValueOrDefault(o.Barcode)?.VendorCode ?? o.Barcode, sizes.GetValueOrDefault(o.Barcode)?.TechSize ?? "",
            o.Gtin, CzReleaseMethod.Find(o.ReleaseMethod)?.Name ?? o.ReleaseMethod,
            CzProductGroup.Find(o.ProductGroup)?.Name ?? o.ProductGroup, o.Quantity, o.Received,
            o.Status switch
            {
                MarkingOrderStatus.Pending => "Ждём коды",
                MarkingOrderStatus.Done => "Получен",
                MarkingOrderStatus.Rejected => "Отклонён",
                _ => "Закрыт",
            } + (o.Sandbox ? " (песочница)" : ""), o.Message)).ToList();
    }

    /// <summary>Отправленные в ЧЗ документы кабинета.</summary>
    public async Task<List<MarkingDocumentRow>> ListDocumentsAsync(int cabinetId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var docs = await db.MarkingDocuments.Where(d => d.CabinetId == cabinetId).OrderByDescending(d => d.Id).ToListAsync(ct);
        // Two known document types get readable names and others show their raw type; any status
        // other than Pending or Done shows as «Ошибка».
        return docs.Select(d => new MarkingDocumentRow(d.CreatedAt, d.DocId,
            d.Type switch
            {
                "LP_INTRODUCE_GOODS" => "Ввод в оборот (производство РФ)",
                "LK_RECEIPT" => "Вывод из оборота (дистанционная продажа)",
                _ => d.Type,
            }, CzProductGroup.Find(d.ProductGroup)?.Name ?? d.ProductGroup, d.CodesCount,
            (d.Status switch { MarkingDocumentStatus.Pending => "Проверяется", MarkingDocumentStatus.Done => "Обработан", _ => "Ошибка" }) + (d.Sandbox ? " (песочница)" : ""), d.Errors)).ToList();
    }

    /// <summary>Выгрузка строк журнала кодов в Excel (коды — текстом, чтобы «1E+30» не сводило с ума).</summary>
    public static void Export(string path, IEnumerable<MarkingJournalRow> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Коды ЧЗ");
        string[] head = ["Получен", "Артикул", "Размер", "Штрихкод", "GTIN", "Серийный номер", "Источник", "Напечатан", "Состояние в программе", "Статус в ЧЗ", "Проверено", "Код целиком", "№ этикетки"];
        for (int i = 0; i < head.Length; i++) ws.Cell(1, i + 1).Value = head[i];
        ws.Row(1).Style.Font.Bold = true;
        // Barcode, GTIN, serial and full code columns use text format so that long digit strings
        // stay as typed and are not turned into numbers.
        foreach (var col in new[] { 4, 5, 6, 12 }) ws.Column(col).Style.NumberFormat.Format = "@";
        int r = 2;
        foreach (var m in rows)
        {
            // Dates are written as formatted strings, not as Excel date values.
            ws.Cell(r, 1).SetValue(m.ImportedAt.ToString("dd.MM.yyyy HH:mm"));
            ws.Cell(r, 2).SetValue(m.VendorCode);
            ws.Cell(r, 3).SetValue(m.Size);
            ws.Cell(r, 4).SetValue(m.Barcode);
            ws.Cell(r, 5).SetValue(m.Gtin);
            ws.Cell(r, 6).SetValue(m.Serial);
            ws.Cell(r, 7).SetValue(m.Source);
            ws.Cell(r, 8).SetValue(m.PrintedAt is { } pa ? pa.ToString("dd.MM.yyyy HH:mm") : "");
            ws.Cell(r, 9).SetValue(m.StatusText);
            ws.Cell(r, 10).SetValue(m.CzStatusText);
            ws.Cell(r, 11).SetValue(m.CzStatusAt is { } at ? at.ToString("dd.MM.yyyy HH:mm") : "");
            // The Kiz.Gs character in the full code is replaced with a space.
            ws.Cell(r, 12).SetValue(m.Code.Replace(Kiz.Gs, ' '));
            // The label number is written as a number, and only when it is present.
            if (m.LabelNo is int ln) ws.Cell(r, 13).SetValue(ln);
            r++;
        }
        // Column 12, the full code, is left out of auto-fit; column 13 is fitted on its own.
        ws.Columns(1, 11).AdjustToContents();
        ws.Column(13).AdjustToContents();
        // An IOException on save becomes a MarkingException telling the user to close the file or
        // choose another name.
        try { wb.SaveAs(path); }
        catch (IOException) { throw new MarkingException("Не удалось сохранить: файл с таким именем открыт в Excel. Закройте его или выберите другое имя."); }
    }
}
