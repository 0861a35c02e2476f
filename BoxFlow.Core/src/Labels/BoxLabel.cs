using System.Linq;
using QRCoder;

namespace BoxFlow.Core.Labels;

/// <summary>Модель этикетки короба.</summary>
/// <param name="Title">Заголовок: «МИКС 3/12» или «ЦЕЛЫЙ · МИКС-2».</param>
/// <param name="IsMix">Микс — подсвечивается оранжевым.</param>
/// <param name="QrPayload">Текст QR-кода.</param>
/// <param name="BoxBarcode">Штрихкод короба под QR.</param>
/// <param name="BigDigits">Которые цифры крупно (последние 4). "" — не печатать.</param>
/// <param name="Counter">Счётчик «02/12» — только для целых. "" — не печатать.</param>
public record BoxLabel(string Title, bool IsMix, string QrPayload,
    string BoxBarcode, string BigDigits, string Counter);

/// <summary>Правила, общие для всех типов этикеток.</summary>
public static class BoxLabelRules
{
    /// <summary>
    /// Сколько цифр с конца штрихкода печатать крупно: не короче <paramref name="minimum"/>,
    /// но увеличиваем, пока последние N цифр не станут уникальными среди переданных
    /// штрихкодов — иначе сканер будет подставлять чужие короба.
    /// </summary>
    public static int SuffixLength(IReadOnlyCollection<string> boxBarcodes, int minimum = 4)
    {
        // With no barcodes there is nothing to disambiguate, so the minimum length is returned
        // unchanged.
        if (boxBarcodes.Count == 0)
            return minimum;
        var max = boxBarcodes.Max(b => b.Length);
        // Lengths below the longest barcode are tried in turn. For example, "1230001" and
        // "4560001" first become distinct at length 5 ("30001" vs "60001").
        for (var len = minimum; len < max; len++)
        {
            var suffixes = boxBarcodes.Select(b => Suffix(b, len)).Distinct().Count();
            if (suffixes == boxBarcodes.Count)
                return len;
        }
        // If no shorter suffix is unique, the longest full length is returned. Duplicate barcodes
        // never become distinct, so they always end up here.
        return max;
    }

    /// <summary>
    /// Codes that are not longer than the requested length are returned whole rather than padded.
    /// </summary>
    public static string Suffix(string code, int length)
        => code.Length > length ? code[^length..] : code;
}
