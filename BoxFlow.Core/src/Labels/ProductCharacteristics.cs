using System.Text.Json;

namespace BoxFlow.Core.Labels;

/// <summary>Характеристики карточки WB: набор «имя: значение» для этикетки
/// и печатной формы. В базе — одна JSON-строка в CharacteristicsJson
/// карточки (Product).</summary>
public static class ProductCharacteristics
{
    /// <summary>
    /// Shared read-only instance for missing or bad data; the comparer makes name lookups
    /// case-insensitive.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Empty =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Значение элемента массива характеристик в текст: массив
    /// строк — через запятую, иное — как есть.</summary>
    public static string ToText(object? value) => value switch
    {
        JsonElement { ValueKind: JsonValueKind.Array } array =>
            string.Join(", ", array.EnumerateArray().Select(v => ToText(v))
                .Where(v => v.Length > 0)),
        JsonElement { ValueKind: JsonValueKind.String } text =>
            text.GetString()?.Trim() ?? "",
        JsonElement { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null } => "",
        JsonElement json => json.ToString(),
        null => "",
        _ => value.ToString()?.Trim() ?? "",
    };

    /// <summary>Характеристики в JSON-объект без пустых значений: пустая
    /// строка — если значений нет.</summary>
    public static string Serialize(IEnumerable<(string Name, string Value)> items)
    {
        // Later items with the same trimmed name overwrite earlier ones; names are trimmed but
        // values are stored as given.
        var values = new Dictionary<string, string>();
        foreach (var (name, value) in items)
            if (value.Length > 0) values[name.Trim()] = value;
        // An empty string instead of "{}" marks a card with no characteristics, and Parse maps it
        // back to Empty.
        return values.Count == 0 ? "" : JsonSerializer.Serialize(values);
    }

    /// <summary>Разбор JSON — как Serialize в обе стороны; при сбое и пустой
    /// строке — пустой словарь.</summary>
    public static IReadOnlyDictionary<string, string> Parse(string? json)
    {
        // Blank input yields the shared Empty instance without calling the serializer.
        if (string.IsNullOrWhiteSpace(json)) return Empty;
        try
        {
            // Non-string values in the JSON throw JsonException and make the whole object parse as
            // empty. Names that differ only in case keep the later value, as in Serialize.
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            return values is null
                ? Empty
                : values.GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught; the result is the same shared instance as for blank
            // input.
            return Empty;
        }
    }
}
