using System.Globalization;

namespace BoxFlow.Core.ChestnyZnak;

/// <summary>Разбор и проверка GTIN (14-значный формат GS1 + контрольная цифра).</summary>
public static class Gtin
{
    /// <summary>
    /// Нормализует введённый GTIN: убирает пробелы, дефисы и неразрывные пробелы, дополняет
    /// до 14 знаков ведущими нулями, проверяет контрольную цифру.
    /// Возвращает нормализованный GTIN или null, если ввод не похож на корректный GTIN-13/14.
    /// </summary>
    public static string? Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Only these three separators are removed. Any other character makes the digit check below
        // reject the input.
        var digits = new string(text.Where(c => c != ' ' && c != '-' && c != '\u00a0').ToArray());
        if (digits.Length is not (13 or 14) || !digits.All(char.IsAsciiDigit))
            return null;

        // A GTIN-13 gets one leading zero. The check-digit weights count from the right, so
        // padding does not change the result.
        var gtin14 = digits.PadLeft(14, '0');

        return HasValidCheckDigit(gtin14) ? gtin14 : null;
    }

    /// <summary>
    /// Нормализованный GTIN обязан начинаться с «0». Префиксы 20–28 после него — внутренние
    /// коды, такой штрихкод глобальным GTIN не считается.
    /// </summary>
    public static bool IsLikelyGtin(string? barcode)
    {
        var gtin = Normalize(barcode);
        if (gtin is null || !gtin.StartsWith('0'))
            return false;

        // Digits 1–2 are the first two digits of the GTIN-13. For example, 0250… gives 25 and is
        // rejected as an internal code.
        var globalCompany = int.Parse(gtin.AsSpan(1, 2), NumberStyles.Integer, CultureInfo.InvariantCulture);
        return globalCompany is < 20 or > 28;
    }

    /// <summary>
    /// Карточка товара идентифицируется по GTIN: GS1-код или внутренние артикулы EAN-8/12.
    /// </summary>
    public static bool IsCardGtin(string barcode)
    {
        // Separators are not stripped here. Padded EAN-8 and EAN-12 values are checked with the
        // same 14-digit weights.
        if (barcode.Length is not (8 or (>= 12 and <= 14)) ||
            !barcode.All(char.IsAsciiDigit) ||
            !HasValidCheckDigit(barcode.PadLeft(14, '0')))
        {
            return false;
        }

        // A 14-digit code not starting with "0" always fails here, because IsLikelyGtin requires a
        // leading zero.
        return barcode[0] == '0' || barcode.Length == 8 || barcode.Length == 12 || IsLikelyGtin(barcode);
    }

    private static bool HasValidCheckDigit(string gtin14)
    {
        var sum = 0;
        // Weights alternate 3,1 from index 0. For example, 0460000000000? gives 0·3+4·1+6·3 = 22,
        // so the check digit is (10−2)%10 = 8.
        for (var i = 0; i < 13; i++)
            sum += (gtin14[i] - '0') * (i % 2 == 0 ? 3 : 1);

        return (10 - sum % 10) % 10 == gtin14[13] - '0';
    }
}
