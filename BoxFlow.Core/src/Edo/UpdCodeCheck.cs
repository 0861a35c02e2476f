using BoxFlow.Core.ChestnyZnak;

namespace BoxFlow.Core.Edo;

/// <summary>Замечание по коду маркировки в документе УПД. Line — номер строки документа, Index — позиция кода в строке с нуля.</summary>
public record UpdCodeIssue(int Line, int Index, string Code, string Problem);

/// <summary>Проверка кодов маркировки в строках УПД на типичные ошибки: неверный формат, дубли, чужой GTIN,
/// а при переданных данных ЧЗ — статус кода и владелец.</summary>
public static class UpdCodeCheck
{
    /// <summary>Собирает замечания по всем кодам документа. sellerInn пустой - чужой владелец не помечается.</summary>
    public static List<UpdCodeIssue> Check(
        IReadOnlyList<UpdLine> lines,
        string? sellerInn,
        IReadOnlyDictionary<string, CzCisInfo>? cz = null)
    {
        var issues = new List<UpdCodeIssue>();
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            // Ожидаемым GTIN строки считаем самый частый среди её кодов
            string? expected = line.Codes
                .Select(GtinOf)
                .Where(g => g != null)
                .GroupBy(g => g!)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault()?.Key;
            for (var i = 0; i < line.Codes.Count; i++)
            {
                var code = line.Codes[i];
                var gtin = GtinOf(code);
                string? problem = null;
                if (gtin == null)
                    problem = "Неверный формат кода";
                else if (seen.TryGetValue(code, out var prevLine))
                    problem = prevLine == line.Number ? "Повтор кода в этой строке" : $"Повтор кода из строки {prevLine}";
                else if (expected != null && gtin != expected)
                    problem = $"Чужой GTIN {gtin} (у строки {expected})";
                else if (cz != null)
                    problem = CzProblem(cz.GetValueOrDefault(code), sellerInn);
                // TryAdd keeps the first line a code was seen on, so later repeats name that first
                // line.
                seen.TryAdd(code, line.Number);
                if (problem != null)
                    issues.Add(new UpdCodeIssue(line.Number, i, code, problem));
            }
        }
        return issues;
    }

    /// <summary>GTIN по коду маркировки DataMatrix (01, 14 цифр, 21) или null, если код не такой</summary>
    public static string? GtinOf(string code)
    {
        // Index 16..18 follows "01" plus 14 digits; at least 19 characters ensures at least one
        // serial character after "21".
        if (code.Length < 19 || !code.StartsWith("01", StringComparison.Ordinal) || code[16..18] != "21")
            return null;
        var gtin = code.Substring(2, 14);
        return gtin.All(char.IsAsciiDigit) ? gtin : null;
    }

    private static string? CzProblem(CzCisInfo? info, string? sellerInn)
    {
        // A code missing from the registry data and one with an empty status are reported alike.
        if (info == null || string.IsNullOrEmpty(info.Status))
            return "Код не найден в ЧЗ";
        if (info.Status != CzCisStatus.Introduced)
            return "В ЧЗ: " + CzCisStatus.Name(info.Status);
        // The owner is compared only when both tax IDs are known; otherwise an introduced code
        // passes.
        if (!string.IsNullOrEmpty(info.OwnerInn) && !string.IsNullOrEmpty(sellerInn) && info.OwnerInn != sellerInn)
            return "Владелец в ЧЗ — другой ИНН (" + info.OwnerInn + ")";
        return null;
    }
}
