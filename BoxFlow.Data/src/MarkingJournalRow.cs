using BoxFlow.Core.ChestnyZnak;

namespace BoxFlow.Data;

/// <summary>
/// Строка журнала кодов маркировки: лист печати + исходящий ввод в оборот.
/// </summary>
/// <param name="Id">Локальный id журнала.</param>
/// <param name="ImportedAt">Дата/время импорта кода.</param>
/// <param name="PrintedAt">Когда код был выведен на печать; null — не печатался.</param>
/// <param name="FbsOrderId">Заказ FBS, которому назначен код.</param>
/// <param name="IntroducedAt">Когда код введён в оборот; null — ещё нет.</param>
/// <param name="IntroduceDocId">ГИС МТ id документа ввода в оборот.</param>
/// <param name="CzStatus">Статус кода по версии ГИС МТ; null — статус не уточнялся.</param>
/// <param name="CzStatusAt">Когда посмотрели статус по ГИС МТ (null — не смотрели).</param>
/// <param name="LabelNo">Порядковый номер на этикетке — для поиска «артикул N».</param>
public record MarkingJournalRow(
    int Id,
    DateTime ImportedAt,
    string VendorCode,
    string Size,
    string Barcode,
    string Gtin,
    string Serial,
    string Code,
    string Source,
    DateTime? PrintedAt,
    long? FbsOrderId,
    DateTime? IntroducedAt,
    string? IntroduceDocId,
    string? CzStatus,
    DateTime? CzStatusAt,
    bool OwnProduction = true,
    int? LabelNo = null)
{
    /// <summary>
    /// At most five digits, so the parsed label number always fits in an int. Longer numeric
    /// queries, such as full barcodes or GTINs, fall through to substring search.
    /// </summary>
    public const int MaxLabelNoDigits = 5;

    /// <summary>На русском — человекочитаемый статус кода жизненного цикла.</summary>
    public string StatusText =>
        IntroducedAt is not null ? "В обороте"
        : IntroduceDocId is not null ? "Отправлен на ввод в оборот"
        : PrintedAt is null ? "Свободен"
        : FbsOrderId is { } order ? $"Напечатан (заказ {order})"
        : "Напечатан";

    /// <summary>На русском — текущий статус по версии ГИС МТ (null — не спрашивали).</summary>
    public string CzStatusText => CzCisStatus.Name(CzStatus);

    /// <summary>
    /// Код введён в оборот — по журналу или по статусу ГИС МТ.
    /// </summary>
    public bool IsIntroduced => IntroducedAt is not null || CzStatus == CzCisStatus.Introduced;

    /// <summary>Поиск по журналу: подстрока код/GTIN/серийник, либо «артикул N» — код с таким порядковым.</summary>
    public bool Matches(string q)
    {
        // An empty query matches every row.
        if (q.Length == 0) return true;
        var space = q.LastIndexOf(' ');
        // With no space, LastIndexOf gives -1, so the tail is the whole query.
        var tail = q[(space + 1)..];
        // A trailing number of 1 to 5 digits switches to label search: "shirt 12" needs LabelNo 12
        // and a vendor code containing "shirt". A query of only digits, such as "42", has an empty
        // article, which every vendor code contains.
        if (tail.Length is > 0 and <= MaxLabelNoDigits && tail.All(char.IsDigit))
        {
            var article = space < 0 ? "" : q[..space].Trim();
            return LabelNo == int.Parse(tail) && VendorCode.Contains(article, StringComparison.CurrentCultureIgnoreCase);
        }
        // Barcode, GTIN and serial are matched case-sensitively; only the vendor code ignores
        // case.
        return VendorCode.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || Barcode.Contains(q)
            || Gtin.Contains(q)
            || Serial.Contains(q, StringComparison.Ordinal);
    }
}
