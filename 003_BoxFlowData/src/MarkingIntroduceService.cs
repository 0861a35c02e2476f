using System.Text.Json;
using BoxFlow.Core.ChestnyZnak;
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

    /// <summary>По Chestny API определяет владельца всех GTIN штрихкода и при расхождении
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
            // The same INN keeps an Our GTIN as Our and makes any other kind Unknown. A GTIN
            // missing from the response gets a null INN, which is detected as NotOurs unless the
            // connection's INN is also null.
            var detected = inn == c.Inn ? (g.Kind == GtinKind.Our ? GtinKind.Our : GtinKind.Unknown)
                : GtinKind.NotOurs;
            // The kind is written only when it changes, so repeated detection does not rewrite the
            // same value.
            if (detected != g.Kind)
                await _gtins.SetKindAsync(cabinetId, barcode, g.Gtin, detected, ct);
        }
        return infos;
    }

    public async Task<List<MarkingDocument>> ListPendingAsync(int cabinetId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.MarkingDocuments.Where(d => d.CabinetId == cabinetId
            && d.Type == "LP_INTRODUCE_GOODS" && d.Status == MarkingDocumentStatus.Sent)
            .OrderBy(d => d.Id).ToListAsync(ct);
    }

    private static readonly string[] FinalOk = ["CHECKED_OK"];
    private static readonly string[] FinalFail = ["CHECKED_NOT_OK", "PARSE_ERROR", "PROCESSING_ERROR", "CANCELLED"];

    /// <summary>Тянет статусы незавершённых документов ввода своего контура (песочница/продакшн).
    /// Коды со статусом INTRODUCED отмечаются введёнными, остальные отвязываются от документа.
    /// Документ получает итоговый статус Completed или Failed. Под _pollLock.</summary>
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
                // A status that is neither final OK nor final failure leaves the document Sent, so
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
                    if (statuses.GetValueOrDefault(IntroduceDocument.Ki(m.Code)) == "INTRODUCED")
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
                // The document is Completed only if the registry reports the final OK status and
                // every one of its codes has AutoState "3". A document with no codes satisfies the
                // second condition.
                dbDoc.Status = FinalOk.Contains(info.Status) && codes.All(m => m.AutoState == "3")
                    ? MarkingDocumentStatus.Completed : MarkingDocumentStatus.Failed;
                // Ошибка без текста от ЧЗ — пишем, сколько кодов ввелось в оборот.
                if (dbDoc.Status == MarkingDocumentStatus.Failed && dbDoc.Errors.Length == 0)
                    dbDoc.Errors = $"ЧЗ: {info.Status}, в оборот ввелось {codes.Count(m => m.AutoState == "3")} из {codes.Count}.";
                await db.SaveChangesAsync(CancellationToken.None);
                // The result is copied onto the in-memory list item so the pending count returned
                // below excludes this document.
                doc.Status = dbDoc.Status;
                doc.Errors = dbDoc.Errors;
                if (doc.Status == MarkingDocumentStatus.Failed) failed.Add(doc);
            }
            // The pending count also includes Sent documents from the other contour, which this
            // pass skipped.
            return new IntroducePollResult(promoted, failed,
                pending.Count(d => d.Status == MarkingDocumentStatus.Sent));
        }
        finally { _pollLock.Release(); }
    }

    /// <summary>
    /// Only top-level string properties are kept. An empty string, null input or malformed JSON
    /// yields an empty dictionary instead of an exception.
    /// </summary>
    private static IReadOnlyDictionary<string, string?> ParseCharacteristics(string? json)
    {
        var dict = new Dictionary<string, string?>();
        try
        {
            if (!string.IsNullOrWhiteSpace(json))
            {
                using var doc = JsonDocument.Parse(json);
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) dict[p.Name] = p.Value.GetString();
            }
        }
        catch (System.Text.Json.JsonException) { }
        return dict;
    }
}
