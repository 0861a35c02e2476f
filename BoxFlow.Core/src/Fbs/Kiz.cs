using BoxFlow.Core.Fbo;

namespace BoxFlow.Core.Fbs;

/// <summary>
/// Код маркировки ЧЗ (КИЗ) со сканера или из файла. Канонический вид — 01 + GTIN + 21 + серийный
/// номер и хвост с разделителями GS (U+001D): он хранится в пуле, сверяется со сканом и уходит в WB.
/// </summary>
public static class Kiz
{
    public const char Gs = '\u001D';

    /// <summary>Как сканеры и выгрузки пишут GS, если не могут передать сам символ.</summary>
    private static readonly string[] GsSubstitutes = ["<GS>", "\u241D"];

    /// <summary>Канонический код или null, если текст — не код DataMatrix ЧЗ (например, обычный штрихкод).</summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = ScanInput.Normalize(raw);
        foreach (var substitute in GsSubstitutes)
            s = s.Replace(substitute, Gs.ToString(), StringComparison.OrdinalIgnoreCase);
        // A leading GS stands for FNC1 and is not part of the code.
        s = s.TrimStart(Gs);
        if (s.Length < 19 || !s.StartsWith("01", StringComparison.Ordinal)
            || !s[2..16].All(char.IsAsciiDigit) || s[16..18] != "21")
            return null;
        return s;
    }

    public static bool HasSeparators(string code) => code.Contains(Gs);
}
