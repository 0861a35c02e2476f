using BoxFlow.Core.Fbo;

namespace BoxFlow.Core.Storage;

/// <summary>
/// Адреса хранения вида A-1-3 (стеллаж-полка-ячейка) и разбор скана
/// этикетки адреса.
/// </summary>
public static class AddressCode
{
    /// <summary>Префикс скана с этикетки адреса — отличает его от штрихкода товара.</summary>
    public const string ScanPrefix = "BFL";

    /// <summary>Код ячейки одной строкой.</summary>
    public static string Make(string rack, string shelf, string cell)
        => string.Join("-",
            new[] { rack, shelf, cell }
                .Select(p => p.Trim().ToUpperInvariant())
                .Where(p => p.Length > 0));

    /// <summary>Полезная нагрузка этикетки адреса.</summary>
    public static string ScanPayload(int addressId) => $"{ScanPrefix}{addressId}";

    /// <summary>Адрес по считанному коду, либо <c>null</c>, если код не адресный.</summary>
    public static int? TryParseScan(string raw)
    {
        // Upper-cased so a lower-case "bfl" prefix from the scanner still matches.
        var code = ScanInput.Normalize(raw).ToUpperInvariant();
        return code.StartsWith(ScanPrefix)
               && int.TryParse(code[ScanPrefix.Length..], out var id)
            ? id
            : null;
    }

    /// <summary>
    /// Empty or null addresses sort after all others; two empty ones are equal.
    /// </summary>
    private static int Compare(string a, string b)
    {
        var aEmpty = string.IsNullOrEmpty(a);
        var bEmpty = string.IsNullOrEmpty(b);
        if (aEmpty || bEmpty)
            return aEmpty != bEmpty ? aEmpty ? 1 : -1 : 0;
        var pa = a.Split('-');
        var pb = b.Split('-');
        // Compares segment by segment; the first difference decides the order.
        for (var i = 0; i < Math.Min(pa.Length, pb.Length); i++)
        {
            var cmp = ComparePart(pa[i], pb[i]);
            if (cmp != 0)
                return cmp;
        }

        // When the shared segments are equal, the shorter address comes first: "A-1" before
        // "A-1-3".
        return pa.Length.CompareTo(pb.Length);
    }

    private static int ComparePart(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            // Digit runs compare by value, so "9" comes before "10" and "A2" before "A10".
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int iStart = i, jStart = j;
                while (i < a.Length && char.IsDigit(a[i]))
                    i++;
                while (j < b.Length && char.IsDigit(b[j]))
                    j++;
                // Runs are parsed as long; a run longer than the long range makes this throw.
                var cmp = long.Parse(a[iStart..i]).CompareTo(long.Parse(b[jStart..j]));
                if (cmp != 0)
                    return cmp;
            }
            else
            {
                // Non-digits compare one character at a time, case-insensitively, in the current
                // culture.
                var cmp = string.Compare(a[i].ToString(), b[j].ToString(),
                    StringComparison.CurrentCultureIgnoreCase);
                if (cmp != 0)
                    return cmp;
                i++;
                j++;
            }
        }

        // The string with more left over sorts later, so "A" comes before "AB".
        return (a.Length - i).CompareTo(b.Length - j);
    }

    /// <summary>
    /// Порядок обхода маршрута: части адреса сравниваются с учётом чисел —
    /// сортировка строкой ставит «10» раньше «9». Пустые адреса идут последними.
    /// </summary>
    public static readonly IComparer<string> RouteOrder = Comparer<string>.Create(Compare);
}
