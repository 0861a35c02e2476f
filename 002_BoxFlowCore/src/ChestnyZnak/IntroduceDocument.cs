namespace BoxFlow.Core.ChestnyZnak;

/// <summary>Документы ввода в оборот и коды в том виде, в каком их принимает ЧЗ.</summary>
public static class IntroduceDocument
{
    /// <summary>Длина КИ без разделителей: 01 + GTIN (14) + 21 + серийный номер (13).</summary>
    private const int KiLength = 31;

    /// <summary>
    /// Код идентификации (КИ): 01 + GTIN + 21 + серийный номер, без GS и криптохвоста (91/92/93).
    /// Повторный вызов ничего не меняет.
    /// </summary>
    public static string Ki(string code)
    {
        var s = code.Trim().TrimStart('\u001D');
        var gs = s.IndexOf('\u001D', Math.Min(18, s.Length));
        if (gs >= 0)
            return s[..gs];
        // Without separators the serial has no end mark; the tail starts with 91 or 93 right
        // after the 13-character serial.
        return s.Length > KiLength && s.StartsWith("01") && (s[KiLength..].StartsWith("91") || s[KiLength..].StartsWith("93"))
            ? s[..KiLength]
            : s;
    }

    /// <summary>Код ТН ВЭД — ровно 10 цифр (пробелы и точки отбрасываются), иначе null.</summary>
    public static string? NormalizeTnVed(string? text)
    {
        if (text is null) return null;
        var digits = new string(text.Where(c => c is not (' ' or '.' or '\u00a0')).ToArray());
        return digits.Length == 10 && digits.All(char.IsAsciiDigit) ? digits : null;
    }
}
