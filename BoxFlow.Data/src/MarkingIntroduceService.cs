using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

/// <summary>Вывод кодов маркировки в оборот (LP_INTRODUCE_GOODS): определение владельца GTIN
/// и опрос статусов отправленных документов в ЧЗ.</summary>
public class MarkingIntroduceService
{
    private readonly IDbContextFactory<BoxFlowDbContext> _dbFactory;
    private readonly ICzDocuments _cz;
    private readonly GtinService _gtins;
    /// <summary>Сериализует PollAsync: параллельные опросы не должны одновременно
    /// обрабатывать один и тот же документ.</summary>
    private readonly SemaphoreSlim _pollLock = new(1, 1);

    public MarkingIntroduceService(IDbContextFactory<BoxFlowDbContext> dbFactory,
        ICzDocuments cz, GtinService gtins)
    {
        _dbFactory = dbFactory; _cz = cz; _gtins = gtins;
    }

    /// <summary>По API Честного знака определяет владельца всех GTIN штрихкода и при расхождении
    /// обновляет сохранённый тип GTIN.</summary>
    public async Task<IReadOnlyList<CzProductInfo>> DetectGtinsAsync(
        int cabinetId, CzConnection c, string barcode, IReadOnlyList<GtinInfo> gtins,
        CancellationToken ct = default)
    {
        if (gtins.Count == 0) return Array.Empty<CzProductInfo>();
        var infos = await _cz.GetProductInfoAsync(c, gtins.Select(g => g.Gtin).ToList(), ct);
        foreach (var g in gtins)
        {
            var inn = infos.FirstOrDefault(i => i.Gtin == g.Gtin)?.Inn;
            // Our INN makes an Unknown or NotOurs GTIN Our and keeps the kind the user chose
            // (Our, Import, Bought). A GTIN missing from the response gets a null INN, which is
            // detected as NotOurs unless the connection's INN is also null.
            var detected = inn == c.Inn ? (g.Kind is GtinKind.Unknown or GtinKind.NotOurs ? GtinKind.Our : g.Kind)
                : GtinKind.NotOurs;
            // The kind is written only when it changes, so repeated detection does not rewrite the
            // same value.
            if (detected != g.Kind)
                await _gtins.SetKindAsync(cabinetId, barcode, g.Gtin, detected, ct);
        }
        return infos;
    }

    /// <summary>
    /// Черновики ввода в оборот — по одному на GTIN выбранных кодов. Коды сверяются с ЧЗ: к вводу идут
    /// нанесённые (APPLIED), уже введённые отмечаются в базе, остальные только считаются. ТН ВЭД и документ
    /// соответствия — из ЧЗ, иначе из характеристик карточки. Пустой список — отправлять нечего.
    /// </summary>
    public async Task<IReadOnlyList<IntroduceDraft>> PrepareAsync(int cabinetId, CzConnection c,
        IReadOnlyCollection<int> codeIds, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var codes = await db.MarkingCodes.Where(m => m.CabinetId == cabinetId && codeIds.Contains(m.Id)).ToListAsync(ct);
        if (codes.Count == 0) return [];
        var statuses = (await _cz.GetCisInfoAsync(c, codes.Select(m => IntroduceDocument.Ki(m.Code)).ToList(), ct))
            .GroupBy(s => s.Cis).ToDictionary(g => g.Key, g => g.First());
        var infos = (await _cz.GetProductInfoAsync(c, codes.Select(m => m.Gtin).Distinct().ToList(), ct))
            .GroupBy(i => i.Gtin).ToDictionary(g => g.Key, g => g.First());
        var barcodes = codes.Select(m => m.Barcode).Distinct().ToList();
        var cards = await db.ProductBarcodes.Where(b => b.CabinetId == cabinetId && barcodes.Contains(b.Barcode))
            .Select(b => new { b.Barcode, b.TechSize, b.Product!.VendorCode, b.Product.SubjectName, b.Product.CharacteristicsJson })
            .ToDictionaryAsync(b => b.Barcode, ct);

        var now = DateTime.Now;
        var drafts = new List<IntroduceDraft>();
        foreach (var byGtin in codes.GroupBy(m => m.Gtin))
        {
            var ready = new List<(int Id, string Code)>();
            int notApplied = 0, introduced = 0;
            string? group = null;
            foreach (var m in byGtin)
            {
                var cis = statuses.GetValueOrDefault(IntroduceDocument.Ki(m.Code));
                if (cis is not null)
                {
                    (m.CzStatus, m.CzStatusAt) = (cis.Status, now);
                    group ??= cis.ProductGroup;
                }
                if (cis?.Status == CzCisStatus.Introduced)
                {
                    m.IntroducedAt ??= now;
                    introduced++;
                }
                else if (cis?.Status == CzCisStatus.Applied) ready.Add((m.Id, m.Code));
                else notApplied++;
            }
            var info = infos.GetValueOrDefault(byGtin.Key);
            var card = cards.GetValueOrDefault(byGtin.First().Barcode);
            var subject = card?.SubjectName ?? "";
            var draft = new IntroduceDraft
            {
                Gtin = byGtin.Key,
                Caption = card is null ? byGtin.First().Barcode : (card.VendorCode + " " + card.TechSize).Trim(),
                Subject = subject,
                Name = info?.Name ?? "",
                ProductGroup = info?.ProductGroup ?? group ?? CzProductGroup.GuessBySubject(subject).Code,
                Codes = ready,
                IsOwn = info?.Inn == c.Inn,
                NotApplied = notApplied,
                AlreadyIntroduced = introduced,
            };
            var chars = ProductCharacteristics.Parse(card?.CharacteristicsJson);
            if (IntroduceDocument.NormalizeTnVed(info?.TnVed10) is { } tnVed)
                (draft.TnVed, draft.TnVedSource) = (tnVed, "Честный знак");
            else if (IntroduceDocument.NormalizeTnVed(chars.FirstOrDefault(p => p.Key.Replace(" ", "")
                         .Contains("ТНВЭД", StringComparison.OrdinalIgnoreCase)).Value) is { } cardTnVed)
                (draft.TnVed, draft.TnVedSource) = (cardTnVed, "карточка WB");
            if (info?.CertDocs.FirstOrDefault(d => d.Active && d.Date is not null) is { } doc)
                (draft.Permit, draft.PermitSource) = (new CzPermit(doc.Type, doc.Number, doc.Date!.Value), "Честный знак");
            else if (CardPermit(chars) is { } permit)
                (draft.Permit, draft.PermitSource) = (permit, "карточка WB");
            if (info?.Inn is { } owner && !draft.IsOwn)
                draft.Problems.Add($"GTIN в Честном знаке записан на ИНН {owner}, не на ваш — вводит в оборот его владелец.");
            drafts.Add(draft);
        }
        await db.SaveChangesAsync(ct);
        return drafts.Any(d => d.Codes.Count > 0) ? drafts : [];
    }

    /// <summary>Документ соответствия из характеристик карточки WB: номер декларации или сертификата и дата регистрации.</summary>
    private static CzPermit? CardPermit(IReadOnlyDictionary<string, string> chars)
    {
        var (type, number) = chars.GetValueOrDefault("Номер декларации соответствия") is { Length: > 0 } d
            ? ("CONFORMITY_DECLARATION", d)
            : ("CONFORMITY_CERTIFICATE", chars.GetValueOrDefault("Номер сертификата соответствия") ?? "");
        return number.Length > 0 && DateTime.TryParseExact(chars.GetValueOrDefault("Дата регистрации сертификата/декларации"),
            ["dd.MM.yyyy", "yyyy-MM-dd"], null, System.Globalization.DateTimeStyles.None, out var date)
            ? new CzPermit(type, number, date) : null;
    }

    /// <summary>
    /// Отправляет черновики: по документу LP_INTRODUCE_GOODS на товарную группу, подписанному УКЭП. Документ
    /// сохраняется ожидающим, его коды привязываются к нему — итог забирает PollAsync.
    /// </summary>
    public async Task SubmitAsync(int cabinetId, CzConnection c, IReadOnlyList<IntroduceDraft> drafts,
        DateTime productionDate, CancellationToken ct = default)
    {
        foreach (var group in drafts.Where(d => d.Codes.Count > 0).GroupBy(d => d.ProductGroup))
        {
            var products = group.SelectMany(d => d.Codes.Select(x => (x.Code, d.TnVed, d.Permit))).ToList();
            var json = IntroduceDocument.Introduce(c.Inn, productionDate, products);
            var docId = await _cz.CreateDocumentAsync(c, group.Key, "LP_INTRODUCE_GOODS", json, ct);
            // The document exists in ЧЗ now, so its record is saved regardless of cancellation.
            await using var db = await _dbFactory.CreateDbContextAsync(CancellationToken.None);
            var ids = group.SelectMany(d => d.Codes.Select(x => x.Id)).ToList();
            foreach (var m in await db.MarkingCodes.Where(m => m.CabinetId == cabinetId && ids.Contains(m.Id)).ToListAsync(CancellationToken.None))
                m.IntroduceDocId = docId;
            db.MarkingDocuments.Add(new MarkingDocument
            {
                CabinetId = cabinetId, DocId = docId, Type = "LP_INTRODUCE_GOODS", CodesCount = products.Count,
                ProductGroup = group.Key, Status = MarkingDocumentStatus.Pending, Sandbox = c.Sandbox, CreatedAt = DateTime.Now,
            });
            await db.SaveChangesAsync(CancellationToken.None);
        }
    }

    public async Task<List<MarkingDocument>> ListPendingAsync(int cabinetId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.MarkingDocuments.Where(d => d.CabinetId == cabinetId
            && d.Type == "LP_INTRODUCE_GOODS" && d.Status == MarkingDocumentStatus.Pending)
            .OrderBy(d => d.Id).ToListAsync(ct);
    }

    private static readonly string[] FinalOk = ["CHECKED_OK"];
    private static readonly string[] FinalFail = ["CHECKED_NOT_OK", "PARSE_ERROR", "PROCESSING_ERROR", "CANCELLED"];

    /// <summary>Тянет статусы незавершённых документов ввода своего контура (песочница/продакшн).
    /// Коды со статусом INTRODUCED отмечаются введёнными, остальные отвязываются от документа.
    /// Документ получает итоговый статус Done или Failed. Под _pollLock.</summary>
    /// <returns>promoted — сколько кодов введено за проход;
    /// failed — документы с финальной ошибкой ЧЗ;
    /// последним — сколько документов осталось в ожидании</returns>
    public async Task<IntroducePollResult> PollAsync(
        int cabinetId, CzConnection c, CancellationToken ct = default)
    {
        await _pollLock.WaitAsync(ct);
        try
        {
            int promoted = 0;
            var pending = await ListPendingAsync(cabinetId, ct);
            var failed = new List<MarkingDocument>();
            // Only documents from the connection's own contour are polled. Sandbox documents never
            // go to a production connection, and production documents never go to a sandbox one.
            foreach (var doc in pending.Where(d => d.Sandbox == c.Sandbox))
            {
                var info = await _cz.GetDocumentAsync(c, doc.DocId, ct);
                // A status that is neither final OK nor final failure leaves the document Pending, so
                // the next pass picks it up again.
                if (!FinalOk.Contains(info.Status) && !FinalFail.Contains(info.Status)) continue;
                // Once a final status is known, the database steps ignore cancellation, so codes
                // and the document are updated together instead of being left half-written.
                await using var db = await _dbFactory.CreateDbContextAsync(CancellationToken.None);
                var codes = await db.MarkingCodes.Where(m => m.IntroduceDocId == doc.DocId).ToListAsync(CancellationToken.None);
                var statuses = (await _cz.GetCisInfoAsync(c, codes.Select(m => IntroduceDocument.Ki(m.Code)).ToList(), ct))
                    .GroupBy(s => s.Cis).ToDictionary(g => g.Key, g => g.First().Status);
                var now = DateTime.Now;
                foreach (var m in codes)
                {
                    // Codes with no entry in the response keep their previous registry status.
                    if (statuses.GetValueOrDefault(IntroduceDocument.Ki(m.Code)) is { } st)
                    {
                        m.CzStatus = st;
                        m.CzStatusAt = now;
                    }
                    if (statuses.GetValueOrDefault(IntroduceDocument.Ki(m.Code)) == CzCisStatus.Introduced)
                    {
                        m.IntroducedAt = now;
                        promoted++;
                    }
                    else m.IntroduceDocId = null;   // выпавшие из документа → обратно в дроп
                }
                var dbDoc = await db.MarkingDocuments.FirstAsync(d => d.Id == doc.Id, CancellationToken.None);
                dbDoc.CzStatus = info.Status;
                dbDoc.Errors = string.Join("\n", info.Errors);
                dbDoc.CompletedAt = now;
                // The document is Done only if the registry reports the final OK status and every
                // one of its codes is introduced. A document with no codes satisfies the second
                // condition.
                dbDoc.Status = FinalOk.Contains(info.Status) && codes.All(m => m.IntroducedAt != null)
                    ? MarkingDocumentStatus.Done : MarkingDocumentStatus.Failed;
                // Ошибка без текста от ЧЗ — пишем, сколько кодов ввелось в оборот.
                if (dbDoc.Status == MarkingDocumentStatus.Failed && dbDoc.Errors.Length == 0)
                    dbDoc.Errors = $"ЧЗ: {info.Status}, в оборот ввелось {codes.Count(m => m.IntroducedAt != null)} из {codes.Count}.";
                await db.SaveChangesAsync(CancellationToken.None);
                // The result is copied onto the in-memory list item so the pending count returned
                // below excludes this document.
                doc.Status = dbDoc.Status;
                doc.Errors = dbDoc.Errors;
                if (doc.Status == MarkingDocumentStatus.Failed) failed.Add(doc);
            }
            // The pending count also includes Pending documents from the other contour, which this
            // pass skipped.
            return new IntroducePollResult(promoted, failed,
                pending.Count(d => d.Status == MarkingDocumentStatus.Pending));
        }
        finally { _pollLock.Release(); }
    }
}
