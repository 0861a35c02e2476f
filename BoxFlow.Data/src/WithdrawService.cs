using BoxFlow.Core.Wb;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

/// <summary>
/// Учёт кодов для вывода: загрузка выбытий (WB API / архив Excel) → проверка в ЧЗ → сводка → вывод.
/// </summary>
public class WithdrawService
{
    private readonly IDbContextFactory<BoxFlowDbContext> _dbFactory;
    private readonly WbMarketplaceClient _wb;
    private readonly BoxFlow.Core.ChestnyZnak.ICzDocuments _cz;

    /// <summary>Финальные статусы заявки в ЦРПТ.</summary>
    private static readonly string[] FinalOk = ["CHECKED_OK"];
    private static readonly string[] FinalFail = ["CHECKED_NOT_OK", "PARSE_ERROR", "PROCESSING_ERROR", "CANCELLED"];
    /// <summary>Статусы ЧЗ «выбыл».</summary>
    private static readonly string[] Retired = ["RETIRED", "WITHDRAWN"];
    private const string SoldStatus = "sold";

    public WithdrawService(IDbContextFactory<BoxFlowDbContext> dbFactory, WbMarketplaceClient wb,
                           BoxFlow.Core.ChestnyZnak.ICzDocuments cz)
    {
        _dbFactory = dbFactory;
        _wb = wb;
        _cz = cz;
    }

    // ── 1. Загрузка выбытий ──────────────────────────────────────────────────

    /// <summary>
    /// Запросить в WB всё, что выбыло в [from; to] по заказам FBS, посчитать КМ-ы, сохранить.
    /// Идём с первого дня месяца from: архив выбытий отдаётся помесячно.
    /// Повтор по тому же периоду безопасен — заказ попадает в базу один раз.
    /// Текущие заказы API отдаёт только за 90 дней.
    /// </summary>
    public async Task<WithdrawLoadResult> LoadFbsFromWbAsync(int cabinetId, string token,
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        var first = from.Date;
        // This is an exclusive end: the whole "to" day is included. With to = 31.03 14:00, last =
        // 01.04 00:00.
        var last = to.Date.AddDays(1);
        var sales = new Dictionary<long, BoxFlow.Core.Fbs.FbsSale>();
        var noSgtin = new HashSet<long>();

        // архив выбытий — помесячно: даёт цену, артикул WB и штрихкод
        var month = new DateTime(first.Year, first.Month, 1);
        // The archive is fetched month by month from the first of from's month. Months after the
        // current one are never requested.
        while (month < last && month <= DateTime.Today)
        {
            foreach (var x in await _wb.GetArchiveOrdersAsync(token, month.Year, month.Month, ct))
            {
                var date = ParseDate(x.CreatedAt);
                // Archive months span more than the period, so orders outside [first; last) are
                // dropped. Orders that are not sold or have an unparseable date are dropped too.
                if (x.Status?.WbStatus != SoldStatus || date is null || date < first || date >= last)
                    continue;
                var sgtin = Sgtin(x.MetaDetails);
                // Orders without an sgtin are counted once per id in WithoutCode and are not saved,
                // unless the recent API below finds their code.
                if (sgtin is null) { noSgtin.Add(x.Id); continue; }
                var priceInfo = x.PriceInfo;
                // Prices come in kopecks, and ConvertedPrice wins when positive. For example,
                // ConvertedPrice 0 and Price 12345 give 123.45.
                var price = priceInfo is not null ? (priceInfo.ConvertedPrice > 0 ? priceInfo.ConvertedPrice : priceInfo.Price) / 100m : 0;
                sales[x.Id] = new BoxFlow.Core.Fbs.FbsSale(x.Id, x.Rid ?? "", sgtin, price, false, date,
                    null, null, null, x.Product?.NmId ?? 0, x.Product?.Skus?.FirstOrDefault() ?? "");
            }
            month = month.AddMonths(1);
        }

        // текущие выбытия (до 90 дней): /orders API не отдаёт статусы,
        // проверяем пачкой через /status
        var apiFrom = new DateTimeOffset(Max(first, DateTime.Today.AddDays(-89)));
        var apiTo = new DateTimeOffset(Min(last, DateTime.Now));   // API не принимает будущее
        var recent = new Dictionary<long, WbNewOrder>();
        for (var chunkFrom = apiFrom; chunkFrom < apiTo;)
        {
            // The window is split into steps of at most 30 days. For example, 89 days are asked
            // for as 30 + 30 + 29.
            var chunkTo = chunkFrom.AddDays(30) < apiTo ? chunkFrom.AddDays(30) : apiTo;
            foreach (var o in await _wb.GetOrdersAsync(token, chunkFrom, chunkTo, ct))
                recent.TryAdd(o.Id, o);
            chunkFrom = chunkTo;
        }

        if (recent.Count > 0)
        {
            var statuses = await _wb.GetStatusesAsync(token, recent.Keys, ct);
            // Orders already taken from the archive are skipped here, so the archive's price,
            // barcode and date win over the recent API.
            var soldIds = statuses.Where(x => x.WbStatus == SoldStatus && !sales.ContainsKey(x.Id))
                .Select(x => x.Id).Distinct().ToList();
            var meta = soldIds.Count > 0
                ? await _wb.GetOrdersMetaAsync(token, soldIds, ct)
                : new List<WbOrderMeta>();
            // Duplicate meta entries for one id collapse to the first one. The value can be null
            // when that order has no sgtin.
            var metaById = meta.GroupBy(m => m.Id).ToDictionary(g => g.Key, g => Sgtin(g.First().MetaDetails));

            // меты, которых метод не вернул, — из прежней загрузки (кэш в базе)
            await using (var db = await _dbFactory.CreateDbContextAsync(ct))
            {
                var cachedSgtin = await db.FbsOrders.Where(o => o.CabinetId == cabinetId && soldIds.Contains(o.Id)
                        && o.Sgtin != null).ToDictionaryAsync(o => o.Id, o => o.Sgtin, ct);
                foreach (var id in soldIds)
                {
                    var o = recent[id];
                    // Freshly returned meta takes priority, and the sgtin cached in FbsOrders is
                    // used only when the meta call gave nothing.
                    var s = metaById.GetValueOrDefault(id) ?? cachedSgtin.GetValueOrDefault(id);
                    if (string.IsNullOrEmpty(s)) { noSgtin.Add(id); continue; }
                    var price = o.ConvertedPrice > 0 ? o.ConvertedPrice : o.Price;
                    sales[id] = new BoxFlow.Core.Fbs.FbsSale(id, o.Rid ?? "", BoxFlow.Core.ChestnyZnak.IntroduceDocument.Ki(s),
                        price / 100m, false, o.CreatedAt.LocalDateTime, null, null, null,
                        o.NmId, o.Skus?.FirstOrDefault() ?? "");
                    noSgtin.Remove(id);
                }
            }
        }

        var added = await SaveFbsAsync(cabinetId, sales.Values.ToList(), BoxFlow.Core.Models.SoldCodeSource.FbsApi, ct);
        // Total counts distinct orders found in the period, including ones already saved earlier.
        // Added counts only new rows.
        return new WithdrawLoadResult(sales.Count, added, noSgtin.Count, null, null);
    }

    /// <summary>Импорт выгрузки «Архив документов» из ЛК WB. Дата — заказа, иначе чека.</summary>
    public async Task<WithdrawLoadResult> ImportFbsExcelAsync(int cabinetId, string path, CancellationToken ct = default)
    {
        var sales = BoxFlow.Core.Fbs.FbsArchiveFile.Read(path);
        var added = await SaveFbsAsync(cabinetId, sales, BoxFlow.Core.Models.SoldCodeSource.FbsExcel, ct);
        // Each row is dated by its order date, else its receipt date. Rows with neither are
        // ignored, and both bounds are null when no row has a date.
        var dates = sales.Select(x => x.OrderDate ?? x.ReceiptDate).OfType<DateTime>().ToList();
        return new WithdrawLoadResult(sales.Count, added, 0,
            dates.Count > 0 ? dates.Min().Date : null, dates.Count > 0 ? dates.Max().Date : null);
    }

    /// <summary>Запись продаж. Код уникален по (заказ, КИ, возврат): повтор загрузки ничего не портит и не дублирует.</summary>
    private async Task<int> SaveFbsAsync(int cabinetId, IReadOnlyList<BoxFlow.Core.Fbs.FbsSale> sales,
        BoxFlow.Core.Models.SoldCodeSource source, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // заказов бывают тысячи — уже записанные ищем пачками по 500
        var existing = new List<BoxFlow.Core.Models.SoldCode>();
        // Order ids are queried in batches of 500 so the IN list sent to SQLite stays bounded.
        foreach (var chunk in sales.Select(x => x.OrderId).Distinct().Chunk(500))
            existing.AddRange(await db.SoldCodes
                .Where(s => s.CabinetId == cabinetId && chunk.Contains(s.OrderId!.Value))
                .ToListAsync(ct));
        // GroupBy guards against duplicate stored rows for the same key, and the first one is
        // updated.
        var byCode = existing.GroupBy(s => (s.OrderId!.Value, s.Cis, s.IsReturn))
            .ToDictionary(g => g.Key, g => g.First());

        var added = 0;
        var now = DateTime.Now;
        foreach (var x in sales)
        {
            // The key uses the normalized code, so raw and normalized forms of the same code hit
            // the same row.
            var cis = BoxFlow.Core.ChestnyZnak.IntroduceDocument.Ki(x.Cis);
            if (!byCode.TryGetValue((x.OrderId, cis, x.IsReturn), out var row))
            {
                row = new BoxFlow.Core.Models.SoldCode
                {
                    CabinetId = cabinetId, OrderId = x.OrderId, Cis = cis,
                    IsReturn = x.IsReturn, Source = source, Currency = "RUB",
                    LoadedAt = now, Srid = x.Rid.Length > 0 ? x.Rid : $"fbs:{x.OrderId}",
                };
                db.SoldCodes.Add(row);
                // Registering the new row here makes a repeated sale in the same batch update this
                // row instead of inserting a duplicate.
                byCode[(x.OrderId, cis, x.IsReturn)] = row;
                added++;
            }

            // Only a placeholder srid is replaced, and a real rid that is already stored is never
            // overwritten.
            if (x.Rid.Length > 0 && row.Srid.StartsWith("fbs:", StringComparison.Ordinal))
                row.Srid = x.Rid;
            // Fields are overwritten only by non-empty values. This lets API and Excel loads fill
            // gaps in each other without erasing data.
            if (x.NmId > 0) row.NmId = x.NmId;
            if (x.Barcode.Length > 0) row.Barcode = x.Barcode;
            if (x.Price > 0) row.Price = x.Price;
            row.OrderDate = x.OrderDate ?? row.OrderDate;
            // A receipt counts only when both its number and date are present. It then sets the
            // sale date.
            if (x.ReceiptNumber is not null && x.ReceiptDate is not null)
            {
                row.FiscalDocNumber = x.ReceiptNumber;
                row.FiscalDriveNumber = x.FiscalDriveNumber ?? row.FiscalDriveNumber;
                row.SaleDate = x.ReceiptDate;
            }
            // Without a fiscal document, the sale date falls back to the order date, which
            // Classify needs to avoid NoSaleDate.
            if (row.FiscalDocNumber is null)
                row.SaleDate = row.OrderDate;
        }

        await db.SaveChangesAsync(ct);
        return added;
    }

    /// <summary>СГТИН из мета-данных заказа, приведённый к КИ.</summary>
    private static string? Sgtin(IEnumerable<WbMetaDetail>? meta)
    {
        var sgtin = meta?.FirstOrDefault(m => m.Key == "sgtin" && !string.IsNullOrWhiteSpace(m.Value))?.Value;
        return sgtin is null ? null : BoxFlow.Core.ChestnyZnak.IntroduceDocument.Ki(sgtin.Trim());
    }

    private static DateTime? ParseDate(string? text) =>
        DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var d) ? d.LocalDateTime : null;

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

    // ── 2. Проверка статусов в ЧЗ ────────────────────────────────────────────

    /// <summary>Сверить с ЧЗ статусы кодов периода, ещё не выведенных и не отправленных на вывод.</summary>
    public async Task<int> CheckInCzAsync(int cabinetId, BoxFlow.Core.ChestnyZnak.CzConnection c,
        DateTime from, DateTime to, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Codes already withdrawn or sent are not re-checked, because their CZ fields are
        // refreshed by PollAsync.
        var rows = await InPeriod(db, cabinetId, from, to)
            .Where(s => s.WithdrawnAt == null && s.WithdrawDocId == null).ToListAsync(ct);
        await UpdateCzAsync(c, rows, ct);
        await db.SaveChangesAsync(ct);
        return rows.Count;
    }

    // ── 3. Сводка ────────────────────────────────────────────────────────────

    /// <summary>Коды периода со всеми статусами и атрибутами товара.</summary>
    public async Task<List<SoldCodeRow>> ListAsync(int cabinetId, DateTime from, DateTime to, string? ourInn,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var rows = await InPeriod(db, cabinetId, from, to).ToListAsync(ct);

        // артикул/размер/товар — справочник штрихкодов (ProductBarcode), по штрихкоду и по артикулу WB
        var barcodes = rows.Select(r => r.Barcode).Distinct().ToList();
        var nmIds = rows.Select(r => r.NmId).Distinct().ToList();
        var sizes = await db.ProductBarcodes.Where(b => b.CabinetId == cabinetId && barcodes.Contains(b.Barcode))
            .Select(b => new { b.Barcode, b.TechSize, b.Product!.VendorCode, b.Product.Title })
            .ToDictionaryAsync(b => b.Barcode, ct);
        var products = await db.Products.Where(p => p.CabinetId == cabinetId && nmIds.Contains(p.NmId))
            .Select(p => new { p.NmId, p.VendorCode, p.Title }).ToDictionaryAsync(p => p.NmId, ct);

        // Undated rows sort last. Id breaks ties so the order is stable between calls.
        return rows.OrderByDescending(r => r.OrderDate ?? r.SaleDate).ThenBy(r => r.Id).Select(r =>
        {
            var size = sizes.GetValueOrDefault(r.Barcode);
            var product = products.GetValueOrDefault(r.NmId);
            var state = Classify(r, ourInn);
            return new SoldCodeRow(r.Id, r.OrderId, r.OrderDate, r.SaleDate,
                size?.VendorCode ?? product?.VendorCode ?? "", size?.TechSize ?? "", size?.Title ?? product?.Title ?? "",
                r.Barcode, r.NmId, r.Cis, r.Price, r.FiscalDocNumber,
                BoxFlow.Core.ChestnyZnak.CzCisStatus.Name(r.CzStatus), state, StateText(state, r), r.CzProductGroup);
        }).ToList();
    }

    /// <summary>Состояние кода по правилам блока. Порядок важен: сначала «уже выведено/отправлено», затем проверки ЧЗ и готовность к выводу.</summary>
    public static SoldCodeState Classify(BoxFlow.Core.Models.SoldCode s, string? ourInn)
    {
        // A return is reported as such even if it also carries withdrawal fields.
        if (s.IsReturn) return SoldCodeState.Returned;
        // Withdrawn is checked before Submitted because PollAsync keeps WithdrawDocId on withdrawn
        // codes.
        if (s.WithdrawnAt is not null) return SoldCodeState.Withdrawn;
        if (s.WithdrawDocId is not null) return SoldCodeState.Submitted;
        if (s.SaleDate is null) return SoldCodeState.NoSaleDate;
        if (s.CzStatus is null) return SoldCodeState.NotChecked;    // не сверяли с ЧЗ
        var status = s.CzStatus;
        if (Retired.Contains(status)) return SoldCodeState.WithdrawnSelf;
        if (status != BoxFlow.Core.ChestnyZnak.CzCisStatus.Introduced) return SoldCodeState.NotInCirculation;
        // Without our INN, ownership cannot be decided, so the code stays NotChecked even though
        // CZ answered.
        if (string.IsNullOrEmpty(ourInn)) return SoldCodeState.NotChecked;  // ИНН профиля не задан — не с чем сверять
        if (s.CzOwnerInn != ourInn) return SoldCodeState.NotOurs;
        // A code with no known product group cannot be withdrawn yet and is shown as not checked.
        return string.IsNullOrEmpty(s.CzProductGroup) ? SoldCodeState.NotChecked : SoldCodeState.ToWithdraw;
    }

    /// <summary>Пояснение к состоянию для ячейки сводки.</summary>
    private static string StateText(SoldCodeState state, BoxFlow.Core.Models.SoldCode s) => state switch
    {
        SoldCodeState.ToWithdraw => "К выводу",
        SoldCodeState.Submitted => "Отправлен, ЧЗ проверяет",
        SoldCodeState.Withdrawn => $"Выведен {s.WithdrawnAt:dd.MM.yyyy}",
        SoldCodeState.WithdrawnSelf => "Уже выбыл в ЧЗ",
        SoldCodeState.NotOurs => "Владелец в ЧЗ — " + (string.IsNullOrEmpty(s.CzOwnerInn) ? "не вы" : "ИНН " + s.CzOwnerInn),
        SoldCodeState.NotInCirculation => "Не в обороте (" + BoxFlow.Core.ChestnyZnak.CzCisStatus.Name(s.CzStatus) + ")",
        SoldCodeState.NotChecked => "Не проверен в ЧЗ",
        SoldCodeState.NoSaleDate => "Нет даты заказа",
        SoldCodeState.Returned => "Возврат покупателем",
        _ => "",
    };

    /// <summary>Коды периода: строки загрузки кодов (источник API или Excel).</summary>
    private static IQueryable<BoxFlow.Core.Models.SoldCode> InPeriod(
        BoxFlowDbContext db, int cabinetId, DateTime from, DateTime to)
    {
        var end = to.Date.AddDays(1);
        // Rows without an order date fall back to the load time for period membership.
        return db.SoldCodes.Where(s => s.CabinetId == cabinetId
            && (s.OrderDate != null ? s.OrderDate >= from.Date && s.OrderDate < end
                                    : s.LoadedAt >= from.Date && s.LoadedAt < end));
    }

    /// <summary>Обновить поля ЧЗ у строк: статус, ИНН владельца, группа товара.</summary>
    private async Task UpdateCzAsync(BoxFlow.Core.ChestnyZnak.CzConnection c, List<BoxFlow.Core.Models.SoldCode> rows, CancellationToken ct)
    {
        if (rows.Count == 0) return;
        var answer = await _cz.GetCisInfoAsync(c, rows.Select(r => r.Cis).Distinct().ToList(), ct);
        // CZ may return codes in another form, so keys are normalized to match the stored Cis.
        // Duplicate answers keep the first.
        var info = answer.GroupBy(i => BoxFlow.Core.ChestnyZnak.IntroduceDocument.Ki(i.Cis))
            .ToDictionary(g => g.Key, g => g.First());
        var at = DateTime.Now;
        foreach (var r in rows)
        {
            // The check time is set even for codes CZ did not return.
            r.CzStatusAt = at;
            var i = info.GetValueOrDefault(r.Cis);
            if (i is null)
            {
                // A code missing from the answer becomes NOT_FOUND, and its previous owner and
                // group are kept.
                r.CzStatus = BoxFlow.Core.ChestnyZnak.CzCisStatus.NotFound; continue;
            }
            r.CzStatus = i.Status;
            r.CzOwnerInn = i.OwnerInn;
            // A null group in the answer keeps the previously known group.
            r.CzProductGroup = i.ProductGroup ?? r.CzProductGroup;
        }
    }

    // ── 4. Вывод ─────────────────────────────────────────────────────────────

    /// <summary>МОД-ы участника из ЧЗ.</summary>
    public Task<IReadOnlyList<BoxFlow.Core.ChestnyZnak.CzMod>> ListModsAsync(
        BoxFlow.Core.ChestnyZnak.CzConnection c, CancellationToken ct = default) => _cz.GetModsAsync(c, ct);

    /// <summary>Зарегистрировать в ЧЗ МОД по адресу (ФИАС, КПП) и товарным группам.</summary>
    public Task AddModAsync(BoxFlow.Core.ChestnyZnak.CzConnection c, string fiasId, string? kpp,
        IReadOnlyCollection<string> productGroups, CancellationToken ct = default)
        => _cz.AddModAsync(c, fiasId, kpp, productGroups, ct);

    /// <summary>
    /// Вывод из оборота (LK_RECEIPT, дистанционная продажа). Коды перед подписью сверяются с ЧЗ заново: уходят
    /// только те, что по-прежнему к выводу. Документ — на день продажи и товарную группу, подписан УКЭП; цена — из
    /// заказа, первичный документ — чек WB, без чека — заказ; место деятельности — МОД. Коды привязываются к
    /// документу, документ сохраняется ожидающим — итог забирает PollAsync. Пустой список — отправлять нечего.
    /// </summary>
    public async Task<List<BoxFlow.Core.Models.MarkingDocument>> SubmitAsync(int cabinetId,
        BoxFlow.Core.ChestnyZnak.CzConnection c, string inn, IReadOnlyList<int> soldCodeIds,
        BoxFlow.Core.ChestnyZnak.CzMod mod, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var rows = await db.SoldCodes.Where(s => s.CabinetId == cabinetId && soldCodeIds.Contains(s.Id)
            && s.WithdrawnAt == null && s.WithdrawDocId == null).ToListAsync(ct);
        await UpdateCzAsync(c, rows, ct);
        await db.SaveChangesAsync(ct);

        var docs = new List<BoxFlow.Core.Models.MarkingDocument>();
        foreach (var g in rows.Where(r => Classify(r, inn) == SoldCodeState.ToWithdraw)
                     .GroupBy(r => (Day: r.SaleDate!.Value.Date, Group: r.CzProductGroup!)).OrderBy(g => g.Key.Day))
        {
            var products = g.Select(r => new BoxFlow.Core.ChestnyZnak.SoldProduct(r.Cis, r.Price, r.SaleDate!.Value,
                r.FiscalDocNumber, r.OrderId?.ToString() ?? r.Srid)).ToList();
            var json = BoxFlow.Core.ChestnyZnak.IntroduceDocument.Receipt(inn, g.Key.Day, mod.Kpp, mod.FiasId, products);
            var docId = await _cz.CreateDocumentAsync(c, g.Key.Group, "LK_RECEIPT", json, ct);
            // The document exists in ЧЗ now, so its record is saved regardless of cancellation.
            foreach (var r in g) r.WithdrawDocId = docId;
            var doc = new BoxFlow.Core.Models.MarkingDocument
            {
                CabinetId = cabinetId, DocId = docId, Type = "LK_RECEIPT", CodesCount = products.Count,
                ProductGroup = g.Key.Group, Status = BoxFlow.Core.Models.MarkingDocumentStatus.Pending,
                Sandbox = c.Sandbox, CreatedAt = DateTime.Now,
            };
            db.MarkingDocuments.Add(doc);
            await db.SaveChangesAsync(CancellationToken.None);
            docs.Add(doc);
        }
        return docs;
    }

    /// <summary>Заявки кабинета, поданные в ЧЗ, но по которым решения ещё нет — для опроса статусов.</summary>
    public async Task<List<BoxFlow.Core.Models.MarkingDocument>> ListPendingAsync(int cabinetId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.MarkingDocuments
            .Where(d => d.CabinetId == cabinetId && d.Type == "LK_RECEIPT"
                        && d.Status == BoxFlow.Core.Models.MarkingDocumentStatus.Pending)
            .OrderBy(d => d.Id).ToListAsync(ct);
    }

    /// <summary>Опрос статусов заявок в ЧЗ. Обновляет заявки и коды выведенных.</summary>
    public async Task<WithdrawPollResult> PollAsync(int cabinetId, BoxFlow.Core.ChestnyZnak.CzConnection c,
        CancellationToken ct = default)
    {
        // параллельный опрос (фоновый и ручной) дожидается предыдущего
        await _pollLock.WaitAsync(ct);
        try
        {
            var done = 0;
            var failed = new List<BoxFlow.Core.Models.MarkingDocument>();
            var pending = await ListPendingAsync(cabinetId, ct);
            // Only requests filed in the same environment (sandbox or production) as the
            // connection are polled. Requests from the other environment stay pending.
            foreach (var d in pending.Where(d => d.Sandbox == c.Sandbox))
            {
                // решения по заявке ещё нет — ждём следующего опроса
                var status = await _cz.GetDocumentAsync(c, d.DocId, ct);
                // A status that is in neither final list means CZ has not decided yet.
                if (!FinalOk.Contains(status.Status) && !FinalFail.Contains(status.Status)) continue;
                // Once a final status is known, the database work ignores cancellation so the
                // outcome is not lost halfway.
                await using var db = await _dbFactory.CreateDbContextAsync(CancellationToken.None);

                var rows = await db.SoldCodes.Where(s => s.WithdrawDocId == d.DocId).ToListAsync(CancellationToken.None);
                // The codes are re-read from CZ, so success is judged by the actual code status,
                // not the request status alone.
                await UpdateCzAsync(c, rows, ct);
                var at = DateTime.Now;
                foreach (var r in rows)
                {
                    // статус в ЧЗ у выведенного кода меняется на выбывший
                    if (Retired.Contains(r.CzStatus)) { r.WithdrawnAt = at; done++; }
                    else r.WithdrawDocId = null;
                }
                var doc = await db.MarkingDocuments.FirstAsync(x => x.Id == d.Id, CancellationToken.None);
                doc.CzStatus = status.Status;
                doc.Errors = string.Join("\n", status.Errors);
                doc.CompletedAt = at;
                // Success requires an OK status and every code retired. A request with no linked
                // codes and CHECKED_OK counts as success.
                doc.Status = (FinalOk.Contains(status.Status) && rows.All(r => r.WithdrawnAt is not null))
                    ? BoxFlow.Core.Models.MarkingDocumentStatus.Done
                    : BoxFlow.Core.Models.MarkingDocumentStatus.Failed;

                // An error without CZ messages, for example CHECKED_OK with some codes not
                // retired, gets a summary such as "выведено 3 из 5".
                if (doc.Status == BoxFlow.Core.Models.MarkingDocumentStatus.Failed && doc.Errors.Length == 0)
                    doc.Errors = $"ЧЗ: {status.Status}, выведено {rows.Count(r => r.WithdrawnAt is not null)} из {rows.Count}.";

                await db.SaveChangesAsync(CancellationToken.None);

                // The in-memory copy is updated so StillPending below counts only requests still
                // undecided.
                d.Status = doc.Status;
                d.Errors = doc.Errors;
                if (d.Status == BoxFlow.Core.Models.MarkingDocumentStatus.Failed) failed.Add(d);
            }
            // StillPending also counts pending requests of the other environment, which were not polled.
            return new WithdrawPollResult(done, failed, pending.Count(d => d.Status == BoxFlow.Core.Models.MarkingDocumentStatus.Pending));
        }
        finally
        {
            _pollLock.Release();
        }
    }
    /// <summary>
    /// There is one lock per service instance, so concurrent polls serialize only through the same
    /// instance.
    /// </summary>
    private readonly SemaphoreSlim _pollLock = new(1, 1);
}

/// <summary>
/// Состояние кода для вывода.
/// </summary>
public enum SoldCodeState
{
    /// <summary>Готов к выводу: в обороте у нас, группа товара известна.</summary>
    ToWithdraw,
    /// <summary>Уже выбыл в ЧЗ.</summary>
    WithdrawnSelf,
    /// <summary>Выведен — ЧЗ подтвердил вывод.</summary>
    Withdrawn,
    /// <summary>Вывод отправлен, ЧЗ проверяет.</summary>
    Submitted,
    /// <summary>Не в обороте по данным ЧЗ.</summary>
    NotInCirculation,
    /// <summary>Владелец в ЧЗ — другой участник.</summary>
    NotOurs,
    /// <summary>Возврат покупателем, не выводим.</summary>
    Returned,
    /// <summary>Ещё не проверен в ЧЗ.</summary>
    NotChecked,
    /// <summary>Нет даты продажи.</summary>
    NoSaleDate,
}
