using BoxFlow.App.Services;
using BoxFlow.App.Views;
using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;
using BoxFlow.Data;

namespace BoxFlow.App.Labels;

/// <summary>
/// Печать этикеток товара: разбор шаблона под категории, код ЧЗ, печать с
/// фиксацией.
/// </summary>
public sealed class ProductLabelPrinting(MarkingService marking, GtinService gtins)
{
    /// <summary>Не больше этого за одно задание. Больше — частями.</summary>
    public const int MaxPerJob = 2000;

    private readonly MarkingService _marking = marking;
    private readonly GtinService _gtins = gtins;

    /// <summary>Результат печати заданием: сколько ушло, текст для окна и, если
    /// не хватило кодов ЧЗ, — по каким позициям не хватает.</summary>
    public record Outcome(int Printed, string Message, bool IsError,
        IReadOnlyList<MarkingShortage>? Shortages = null);

    /// <summary>
    /// Prints all items as one job, one print task per resolved template. Validation, code counting
    /// and confirmation all happen before any code is taken; codes are taken per group just before
    /// that group prints. Returns Printed=0 with an empty message and IsError=false when the user
    /// cancels.
    /// </summary>
    public async Task<Outcome> PrintAsync(int cabinetId,
        IReadOnlyList<LabelPrintItem> items, LabelResolver resolver,
        LabelTemplate? selected, bool byCategory, bool withMarking, string job)
    {
        if (selected is null)
            return new Outcome(0, "Выберите шаблон этикетки.", true);

        var total = items.Sum(i => i.Qty);
        if (total == 0)
            return new Outcome(0, "Нечего печатать.", true);
        if (total > MaxPerJob)
            return new Outcome(0,
                $"За раз можно напечатать не больше {MaxPerJob} этикеток, сейчас {total}. Разбейте на части.", true);

        // Каждая позиция уходит в свой шаблон — по категории и наличию ЧЗ.
        var resolved = items
            .Select(i => (item: i, res: resolver.Resolve(i.Data.Subject, selected, byCategory, withMarking)))
            .ToList();
        // Groups are keyed by template and sorted by width, height, then name so equal sizes print
        // back to back and roll changes are kept to a minimum.
        var groups = resolved
            .GroupBy(x => x.res.t)
            .Select(g => (t: g.Key, elements: LabelLayout.Parse(g.Key.ElementsJson),
                items: g.Select(x => x.item).ToList(), marking: withMarking && LabelResolver.HasMarking(g.Key)))
            .OrderBy(g => g.t.WidthMm).ThenBy(g => g.t.HeightMm).ThenBy(g => g.t.Name)
            .ToList();

        // Что не сходится с шаблоном — в окно списком. Проверяем
        // до разговора с ЧЗ и до записи кодов.
        var layoutErrors = groups
            .SelectMany(g =>
                g.items.SelectMany(i => g.elements.Where(e => e.Kind == LabelElementKind.Barcode)
                    .Select(e =>
                    {
                        // Every barcode element is checked against every item, so one bad template
                        // or item stops the job before any marking code is touched.
                        var p = ProductLabelView.BarcodeProblem(e, i.Data);
                        return p is null ? null : $"{Name(i.Data)} («{g.t.Name}»): {p}";
                    }))
                    .Concat(!g.marking
                        ? Enumerable.Empty<string?>()
                        : g.elements.Where(e => e.Kind == LabelElementKind.Marking)
                            .Select(e => { var p = ProductLabelView.MarkingProblem(e); return p is null ? null : $"«{g.t.Name}»: {p}"; })))
            .OfType<string>()
            .Distinct().ToList();
        // Only the first five distinct problems are listed; the rest are reported as a count.
        if (layoutErrors.Count > 0)
            return new Outcome(0, "Не напечатано — исправьте шаблон:\n" + string.Join("\n", layoutErrors.Take(5))
                + (layoutErrors.Count > 5 ? $"\n…и ещё {layoutErrors.Count - 5}" : ""), true);

        // Коды назначенного заказа выдаём детерминированно — перепечатка и повтор не
        // крадут другие. Позиции без заказов — из общего пула.
        var orderCodes = new Dictionary<long, MarkingCode>();
        var chosenGtin = new Dictionary<string, string>();   // штрихкод → GTIN для него

        // Сколько кодов нужно этикеткам без уже выданного кода.
        int OrderFreeNeed(LabelPrintItem i) =>
            i.OrderIds is null ? i.Qty : i.OrderIds.Count(id => !orderCodes.ContainsKey(id));

        var markingItems = groups.Where(g => g.marking).SelectMany(g => g.items).ToList();
        if (markingItems.Count > 0)
        {
            var orderIds = markingItems.Where(i => i.OrderIds is not null).SelectMany(i => i.OrderIds!).ToList();
            if (orderIds.Count > 0)
                orderCodes = await _marking.GetForOrdersAsync(orderIds);

            // Свободные коды считаем по штрихкоду и по GTIN: у одного штрихкода
            // их может быть несколько.
            var counts = await _marking.GetCountsAsync(cabinetId);
            var byGtin = await _marking.GetFreeByGtinAsync(cabinetId,
                markingItems.Select(i => i.Data.Barcode).Distinct().ToList());

            Dictionary<string, List<GtinInfo>>? allGtins = null;
            foreach (var g in markingItems.GroupBy(i => i.Data.Barcode))
            {
                // Items whose order codes are all already assigned need nothing from the pool, so
                // they must not trigger the GTIN question.
                if (g.Sum(OrderFreeNeed) == 0) continue;   // на эти этикетки ничего не брать
                // На одном штрихкоде несколько GTIN — спрашиваем, из какого брать,
                // до начала печати.
                if (!byGtin.TryGetValue(g.Key, out var freeByGtin) || freeByGtin.Count <= 1) continue;
                // Loaded lazily, only once a barcode with several GTINs is found, and reused for
                // later barcodes.
                allGtins ??= await _gtins.GetAllAsync(cabinetId);
                var kinds = allGtins.GetValueOrDefault(g.Key) ?? [];
                var options = freeByGtin.OrderByDescending(x => x.Value)
                    .Select(x => (code: x.Key,
                        title: $"{x.Key} — {kinds.FirstOrDefault(k => k.Gtin == x.Key)?.KindText ?? "вид не указан"}, свободно {x.Value}"))
                    .ToList();
                var chosen = GtinChoiceWindow.Ask(Name(g.First().Data), options);
                // Cancelling the GTIN choice ends the whole job before any code is taken, so
                // nothing needs releasing.
                if (chosen is null) return new Outcome(0, "", false);   // отменено: ничего не печаталось
                chosenGtin[g.Key] = chosen;
            }

            var shortages = markingItems.GroupBy(i => i.Data.Barcode).Select(g =>
                {
                    var data = g.First().Data;
                    var need = g.Sum(OrderFreeNeed);
                    // With a chosen GTIN only that GTIN's free count is compared, e.g. 10 free
                    // over two GTINs split 7/3 with 3 chosen gives Free=3, so Need=5 is a shortage
                    // even though the barcode total is 10.
                    var free = chosenGtin.TryGetValue(g.Key, out var chosen)
                        ? byGtin[g.Key][chosen]
                        : counts.GetValueOrDefault(g.Key)?.Free ?? 0;
                    return new MarkingShortage(data, need, free);
                })
                .Where(x => x.Need > x.Free)
                .ToList();
            if (shortages.Count > 0)
                return new Outcome(0,
                    "Не хватает кодов ЧЗ — закажите их в ЧЗ или загрузите файл для размера:\n"
                    + string.Join("\n", shortages.Take(8).Select(x =>
                        $"{Name(x.Data)}: нужно {x.Need}, свободно {x.Free}")),
                    true, shortages);
        }

        // Позиции, для которых нет шаблона с ЧЗ, — их этикетки выйдут без кода.
        var withoutMarking = withMarking
            ? resolved.Where(x => x.res.missingMarking)
                .Select(x => x.item.Data.Subject.Length > 0 ? x.item.Data.Subject : Name(x.item.Data))
                .Distinct().ToList()
            : [];

        // Подтверждение с итогом: какие шаблоны, сколько этикеток и с ЧЗ ли.
        var summary = string.Join("\n", groups.Select(g =>
            $"• «{g.t.Name}», {g.t.SizeText}: {g.items.Sum(i => i.Qty)} шт."
            + (g.marking ? " — с ЧЗ" : "")));
        var sizeVariants = groups.Select(g => g.t.SizeText).Distinct().Count();
        var skippedNote = withoutMarking.Count > 0
            ? "\n\nНет шаблона с ЧЗ для: " + string.Join(", ", withoutMarking.Take(5))
              + " — эти этикетки будут без кода ЧЗ."
            : "";
        // A single label from a single template with nothing skipped prints without asking.
        if (total > 1 || groups.Count > 1 || skippedNote.Length > 0)
        {
            var confirm = AppDialog.Show(
                $"Напечатать этикеток: {total}?\n{summary}{skippedNote}"
                + (sizeVariants > 1 ? "\n\nРазмеры разные — перед каждым размером программа попросит заправить нужный рулон." : ""),
                "Этикетки", System.Windows.MessageBoxButton.YesNo,
                skippedNote.Length > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes)
                return new Outcome(0, "", false);
        }

        var printed = 0;
        var usedCodes = 0;     // коды ЧЗ, ушедшие в печать
        string? lastSize = null;
        // Коды берём по группе — перед печатью её задания.
        {
            // Groups print in sorted order; a failure stops the loop, leaving earlier groups
            // printed and later ones untouched.
            foreach (var (t, elements, grp, marking) in groups)
            {
                // Смена рулона: другого размера — пауза и вопрос.
                if (lastSize is not null && lastSize != t.SizeText)
                {
                    var proceed = AppDialog.Show(
                        $"Дальше {grp.Sum(i => i.Qty)} шт. шаблоном «{t.Name}», размер {t.SizeText}.\n"
                        + $"Заправьте рулон этого размера и нажмите ОК.", "Смена рулона",
                        System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Information);
                    // Declining stops here; nothing has been taken for this group yet, so there is
                    // nothing to release.
                    if (proceed != System.Windows.MessageBoxResult.OK) break;
                }
                var labels = new List<ProductLabelData>();
                // Only codes taken for this group are kept here, so a failure releases just them
                // and not codes already printed in earlier groups.
                var taken = new List<MarkingCode>();
                try
                {
                    foreach (var i in grp)
                    {
                        if (!marking)
                        {
                            labels.AddRange(Enumerable.Repeat(i.Data, i.Qty));   // без кода ЧЗ
                            continue;
                        }
                        if (i.OrderIds is null)
                        {
                            var codes = await _marking.TakeAsync(cabinetId, i.Data.Barcode, i.Qty, null,
                                chosenGtin.GetValueOrDefault(i.Data.Barcode));
                            taken.AddRange(codes);
                            labels.AddRange(codes.Select(c => i.Data with { MarkingCode = c.Code, LabelNo = c.LabelNo }));
                            continue;
                        }
                        // Orders that already have a code reuse it, so a reprint by order gets the
                        // same code again; only orders without one draw from the pool.
                        var fresh = i.OrderIds.Where(id => !orderCodes.ContainsKey(id)).ToList();
                        if (fresh.Count > 0)
                        {
                            var codes = await _marking.TakeAsync(cabinetId, i.Data.Barcode, fresh.Count, fresh,
                                chosenGtin.GetValueOrDefault(i.Data.Barcode));
                            taken.AddRange(codes);
                            // Assumes TakeAsync returns codes in the same order as the fresh order
                            // ids and at least that many; codes[k] belongs to fresh[k].
                            for (var k = 0; k < fresh.Count; k++) orderCodes[fresh[k]] = codes[k];
                        }
                        // One label per order id, not per Qty, so for items with orders the label
                        // count follows OrderIds.Count.
                        labels.AddRange(i.OrderIds.Select(id => i.Data with
                        {
                            MarkingCode = orderCodes[id].Code,
                            LabelNo = orderCodes[id].LabelNo
                        }));
                    }
                }
                catch (MarkingException ex)
                {
                    // Не хватило кодов на группе — взятые в ней коды вернуть, эту группу
                    // не печатать и остановиться.
                    await _marking.ReleaseAsync(taken.Select(c => c.Id));
                    // Earlier groups are already on the printer, so their count is reported
                    // alongside the error.
                    return new Outcome(printed, (printed > 0 ? $"Напечатано {printed} из {total}. " : "") + ex.Message, true);
                }
                catch
                {
                    // Any other failure returns this group's codes too before it goes on up.
                    await _marking.ReleaseAsync(taken.Select(c => c.Id));
                    throw;
                }

                // Группа — одно задание печати под размер её шаблона.
                bool ok;
                // An exception from the printer still returns this group's codes before
                // rethrowing, so they go back to the pool.
                try
                {
                    ok = LabelPrinter.PrintSized(
                        dpi => labels.Select(d => ProductLabelView.Create(elements, t.WidthMm, t.HeightMm, d, dpi)).ToList(),
                        t.WidthMm, t.HeightMm, t.Rotate, AppSettings.Load(),
                        groups.Count > 1 ? job + " — " + t.Name : job);
                }
                catch
                {
                    await _marking.ReleaseAsync(taken.Select(c => c.Id));
                    throw;
                }
                // A false result, such as a cancelled print dialog, releases this group's codes
                // and stops without printing later groups.
                if (!ok)
                {
                    await _marking.ReleaseAsync(taken.Select(c => c.Id));
                    break;
                }
                // Counted only after a successful print, so printed never includes a group whose
                // codes were released.
                printed += labels.Count;      // уже ушедшее на принтер
                usedCodes += taken.Count;
                lastSize = t.SizeText;
            }
        }
        // Nothing printed, for example after a roll change was declined on the first switch, is
        // reported like a cancel: no message and no error.
        if (printed == 0) return new Outcome(0, "", false);

        var codesNote = usedCodes > 0 ? $" Кодов ЧЗ использовано: {usedCodes}." : "";
        var skipped = withoutMarking.Count > 0
            ? " Без кода ЧЗ (нет шаблона с ЧЗ): " + string.Join(", ", withoutMarking.Take(5)) + "."
            : "";
        // Fewer than total means a later group was stopped; this is shown as an error even though
        // some labels went out.
        if (printed < total)
            return new Outcome(printed,
                $"Напечатано {printed} из {total}: печать остановлена." + codesNote, true);
        return new Outcome(printed,
            (groups.Count == 1 ? $"Отправлено на печать: {total} шт. ({groups[0].t.Name})." : $"Отправлено на печать: {total} шт., шаблонов: {groups.Count}.")
            + codesNote + skipped, skipped.Length > 0);
    }

    /// <summary>
    /// Перепечатка с теми же кодами ЧЗ, что уже были напечатаны: коды заново не
    /// берутся. Если в шаблоне нет элемента «Честный знак», печать не идёт.
    /// </summary>
    public Outcome Reprint(ProductLabelData data,
        IReadOnlyList<(string code, int? labelNo)> codes, LabelTemplate template, string job)
    {
        // Reprint takes no new codes and releases none; each given code becomes one label with its
        // own label number.
        var elements = LabelLayout.Parse(template.ElementsJson);
        if (!elements.Any(e => e.Kind == LabelElementKind.Marking))
            return new Outcome(0, "В шаблоне «" + template.Name + "» нет элемента «Честный знак».", true);

        // A failed or cancelled print returns an empty, non-error outcome, same as a cancel in
        // PrintAsync.
        if (!LabelPrinter.PrintSized(
            dpi => codes.Select(c => ProductLabelView.Create(elements, template.WidthMm, template.HeightMm,
                data with { MarkingCode = c.code, LabelNo = c.labelNo }, dpi)).ToList(),
            template.WidthMm, template.HeightMm, template.Rotate, AppSettings.Load(), job))
            return new Outcome(0, "", false);

        return new Outcome(codes.Count,
            $"Перепечатано с теми же кодами ЧЗ: {codes.Count} шт. ({template.Name}).", false);
    }

    /// <summary>Короткое имя товара для сообщений: артикул и размер.</summary>
    private static string Name(ProductLabelData d) => $"{d.VendorCode} {d.Size}".Trim();

    /// <summary>Позиция, по которой кодов ЧЗ не хватает.</summary>
    public record MarkingShortage(ProductLabelData Data, int Need, int Free);
}
