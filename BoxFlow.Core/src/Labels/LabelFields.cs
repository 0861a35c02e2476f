using System.Text.RegularExpressions;

namespace BoxFlow.Core.Labels;

/// <summary>Поля этикетки: значения карточки и разбор шаблонов «{ключ}».</summary>
public static partial class LabelFields
{
    /// <summary>Характеристика состава и страна производства — ключи по
    /// имени характеристики карточки WB.</summary>
    public const string CompositionName = "Состав";
    /// <summary>
    /// Keys match characteristic names exactly as they come from the card, so renaming these
    /// strings changes which characteristic the "состав" and "страна" fields read.
    /// </summary>
    public const string CountryName = "Страна производства";

    /// <summary>Значение поля по ключу: канонической форме соответствуют
    /// поля карточки, остальное ищется среди характеристик по имени.</summary>
    public static string Value(string key, ProductLabelData d) =>
        key.Trim().ToLowerInvariant() switch
        {
            "артикул" => d.VendorCode,
            "размер" => d.Size,
            "цвет" => d.Color,
            "бренд" => d.Brand,
            "наименование" => d.Title,
            "предмет" => d.Subject,
            "штрихкод" => d.Barcode,
            "артикул_wb" => d.NmId.ToString(),
            "состав" => d.Characteristic(CompositionName),
            "страна" => d.Characteristic(CountryName),
            // Код для человека — (01)…(21)…, чтобы текстовая строка была считываема.
            "чз" => MarkingFile.HumanReadable(d.MarkingCode),
            "номер" => d.LabelNo?.ToString() ?? "",
            _ => d.Characteristic(key),
        };

    /// <summary>
    /// The key is any run of characters without braces, so nested or unclosed braces are left in
    /// the text unchanged instead of being treated as fields.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial Regex Placeholder();

    /// <summary>Все поля, доступные для вставки в шаблон, — для справки и
    /// палитры редактора.</summary>
    public static readonly IReadOnlyList<LabelField> All =
    [
        new("артикул", "Артикул продавца", "Артикул: {артикул}"),
        new("размер", "Размер", "Размер: {размер}"),
        new("цвет", "Цвет", "Цвет: {цвет}"),
        new("бренд", "Бренд", "{бренд}"),
        new("наименование", "Наименование", "{наименование}"),
        new("предмет", "Предмет (категория)", "{предмет}"),
        new("штрихкод", "Штрихкод (цифрами)", "{штрихкод}"),
        new("артикул_wb", "Артикул WB", "Арт. WB: {артикул_wb}"),
        new("состав", "Состав", "Состав: {состав}"),
        new("страна", "Страна производства", "Страна производства: {страна}"),
        new("чз", "Код ЧЗ (текстом)", "{чз}"),
        new("номер", "Номер этикетки (с ЧЗ)", "№ {номер}"),
    ];

    /// <summary>Подстановка значений карточки в шаблон: поля {ключ}.
    /// Неизвестные ключи ищутся среди характеристик карточки вживую.
    /// allEmpty — в шаблоне были поля, но все пустые: значения нет ни в
    /// кэше, ни в карточке и выгрузку нужно повторить.</summary>
    public static string Fill(string template, ProductLabelData data,
        out bool allEmpty)
    {
        // Counts cover every placeholder occurrence, so a key used twice counts twice toward both
        // totals.
        var fields = 0;
        var filled = 0;
        var text = Placeholder().Replace(template, m =>
        {
            // Value trims and lower-cases the key, so "{ Размер }" and "{размер}" fill the same
            // field; unknown keys fall through to a characteristic lookup.
            var value = Value(m.Groups[1].Value, data);
            fields++;
            if (value.Length > 0) filled++;
            return value;
        });
        // A template with no placeholders never reports allEmpty, since there was nothing to fill;
        // one non-empty field is enough to clear it.
        allEmpty = fields > 0 && filled == 0;
        return text;
    }

    /// <summary>Подстановка без признака «все пустые».</summary>
    public static string Fill(string template, ProductLabelData data)
        => Fill(template, data, out _);
}
