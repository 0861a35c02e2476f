using BoxFlow.Core.Fbs;

namespace BoxFlow.Core.Labels;

/// <summary>Распознанный код маркировки DataMatrix ЧЗ.</summary>
public record ParsedMarkingCode(string Code, string Gtin, string Serial);

/// <summary>Результат разбора файла кодов маркировки.</summary>
public record MarkingFileResult(
    List<ParsedMarkingCode> Codes, int Invalid, int DuplicatesInFile);

/// <summary>Разбор файла кодов маркировки: коды лежат построчно, пробелы,
/// BOM и кавычки по краям строки отбрасываются.</summary>
public static class MarkingFile
{
    /// <summary>Разбор текста файла: строка, не являющаяся кодом маркировки,
    /// учитывается как некорректная и не попадает в результат; повторы
    /// внутри файла отсекаются и учитываются отдельно.</summary>
    public static MarkingFileResult Parse(string text)
    {
        var codes = new List<ParsedMarkingCode>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var invalid = 0;
        var duplicates = 0;
        // Splitting on LF only; a trailing CR from CRLF files is trimmed per line below.
        foreach (var raw in text.Split('\n'))
        {
            // Quotes are stripped only at the ends, which handles codes exported as quoted CSV
            // cells.
            var line = raw.Trim('\r', '\n', ' ', '\t', '\uFEFF', '"');
            if (line.Length == 0) continue;
            var code = ParseCode(line);
            if (code is null)
            {
                invalid++;
                continue;
            }
            // Duplicates are detected on the normalized code with ordinal comparison, so the first
            // occurrence is kept and later ones are only counted.
            if (!seen.Add(code.Code))
            {
                duplicates++;
                continue;
            }
            codes.Add(code);
        }
        return new MarkingFileResult(codes, invalid, duplicates);
    }

    /// <summary>Код маркировки в нормализованном виде или null, если строка не
    /// из них: нужны разделители GS. GTIN и серийный номер выделяются
    /// позиционно: (01) — 14 символов с позиции 2, (21) — с позиции 18 до
    /// разделителя.</summary>
    public static ParsedMarkingCode? ParseCode(string? line)
    {
        // Normalization and the GS check come first; a code without GS separators is rejected, as
        // the serial end cannot be found.
        var normalized = Kiz.Normalize(line);
        if (normalized is null || !Kiz.HasSeparators(normalized)
            || normalized.Length < 25)
            return null;
        // The layout assumed is "01" + 14-digit GTIN + "21" + serial, so positions 0–1 and 16–17
        // hold the tags; they are not checked here.
        var gtin = normalized.Substring(2, 14);
        var end = normalized.IndexOf(Kiz.Gs, 18);
        // A GS right at position 18 or no GS after it both give an empty serial, and the line is
        // rejected.
        var serial = end > 18 ? normalized.Substring(18, end - 18) : "";
        return serial.Length > 0 ? new ParsedMarkingCode(normalized, gtin, serial) : null;
    }

    /// <summary>Совпадает ли скан с кодом: тот же (01) и (21), после
    /// серийного номера — конец строки, разделитель GS или теги 91/93.</summary>
    public static bool MatchesScan(string scan, string gtin, string serial)
    {
        // Without a full GTIN or serial nothing can match, even an empty scan.
        if (gtin.Length != 14 || serial.Length == 0) return false;
        // The scan is compared positionally, so it must use the same tag layout as the parsed
        // code.
        if (scan.Length < 18 + serial.Length ||
            string.CompareOrdinal(scan, 2, gtin, 0, 14) != 0 ||
            string.CompareOrdinal(scan, 18, serial, 0, serial.Length) != 0)
            return false;
        // Хвост — разделитель или теги 91/93: иначе серийный номер длиннее.
        var rest = scan[(18 + serial.Length)..];
        // Any other character right after the serial means the scanned serial is longer, so a
        // prefix match is refused.
        return rest.Length == 0 || rest[0] == Kiz.Gs
            || rest.StartsWith("91") || rest.StartsWith("93");
    }

    /// <summary>Код маркировки для человека — (01)…(21)…. Пустая строка,
    /// если код иной структуры.</summary>
    public static string HumanReadable(string code)
    {
        // Returning an empty string lets templates print nothing instead of a malformed code.
        var m = ParseCode(code);
        return m is null ? "" : "(01)" + m.Gtin + "(21)" + m.Serial;
    }
}
