using System.Text.Json;
using System.Text.Json.Serialization;

namespace BoxFlow.Core.Labels;

/// <summary>Элемент макета этикетки: текст, штрихкод или прямоугольник.
/// Координаты и размеры — в миллиметрах, как на бумаге.</summary>
public class LabelElement
{
    /// <summary>
    /// Stored by enum name in JSON through JsonStringEnumConverter, so renaming an enum member
    /// breaks parsing of saved layouts.
    /// </summary>
    public LabelElementKind Kind { get; set; }

    /// <summary>Текст элемента (на штрихкодах — под штрихкодом):
    /// {ключ} подставляется из карточки.</summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// X and Y are the top-left corner in millimetres; Standard lays rows out top to bottom by
    /// increasing Y.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>Ширина.</summary>
    public double W { get; set; }
    /// <summary>Высота.</summary>
    public double H { get; set; }

    /// <summary>
    /// Bold and Italic apply to text; Standard sets Bold on the brand, article and size rows.
    /// </summary>
    public bool Bold { get; set; }
    public bool Italic { get; set; }

    /// <summary>Размер шрифта.</summary>
    public double FontSize { get; set; } = 8;

    /// <summary>
    /// Left when unset, as the default enum value; vertical alignment defaults to Center instead.
    /// </summary>
    public LabelAlign Align { get; set; }
    public LabelVAlign VAlign { get; set; } = LabelVAlign.Center;

    /// <summary>Перенос по словам.</summary>
    public bool Wrap { get; set; }

    /// <summary>Уменьшать шрифт, чтобы текст вместился в блок.</summary>
    public bool Shrink { get; set; } = true;

    /// <summary>Разворот текста, градусы.</summary>
    public int Rotation { get; set; }

    /// <summary>Формат штрихкода.</summary>
    public BarcodeFormat Format { get; set; }

    /// <summary>Цифры штрихкода под самим штрихкодом (Text — под ними).</summary>
    public bool ShowDigits { get; set; } = true;

    /// <summary>
    /// Filled draws the rectangle as a solid shape; otherwise only its outline of Thickness is
    /// drawn.
    /// </summary>
    public bool Filled { get; set; }

    /// <summary>Скругление углов прямоугольника, мм.</summary>
    public double CornerRadius { get; set; }

    /// <summary>Толщина линии прямоугольника, мм.</summary>
    public double Thickness { get; set; } = 0.3;

    /// <summary>Ключ иконки: знак или символ ухода (LabelIcons).</summary>
    public string Icon { get; set; } = "";

    /// <summary>Изображение (логотип): PNG в base64.</summary>
    public string ImageData { get; set; } = "";

    /// <summary>Копия элемента (вставка, дублирование).</summary>
    public LabelElement Clone() => (LabelElement)MemberwiseClone();
}

/// <summary>Макет элементов этикетки: сериализация в ElementsJson шаблона
/// (LabelTemplate) — ту же структуру разбирает рендерер при печати.</summary>
public static class LabelLayout
{
    /// <summary>Стандартные размеры в мм.</summary>
    public static readonly IReadOnlyList<(double W, double H)> StandardSizes =
    [
        (58, 40), (58, 30), (40, 30), (43, 25), (30, 20), (40, 25), (58, 60),
        (75, 50), (100, 70), (100, 100), (100, 150), (75, 120),
    ];

    /// <summary>
    /// Enums are written as names, not numbers; the client renderer parses the same payload, so
    /// both sides must agree on these names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Разбор ElementsJson; при сбое — пустой макет.</summary>
    public static List<LabelElement> Parse(string? json)
    {
        // Null, empty or whitespace JSON gives an empty layout without calling the serializer.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            // A JSON "null" deserializes to null and is also turned into an empty list.
            return JsonSerializer.Deserialize<List<LabelElement>>(json, Options) ?? [];
        }
        catch (JsonException)
        {
            // Only malformed JSON is swallowed; other exceptions still propagate to the caller.
            return [];
        }
    }

    /// <summary>
    /// ToList materializes lazy sequences so the JSON is always an array.
    /// </summary>
    public static string Serialize(IEnumerable<LabelElement> elements)
        => JsonSerializer.Serialize(elements.ToList(), Options);

    /// <summary>В макете есть элемент «код маркировки».</summary>
    public static bool HasMarking(string? elementsJson)
        => Parse(elementsJson).Any(e => e.Kind == LabelElementKind.Marking);

    /// <summary>Стандартный макет этикетки WB по размерам в мм: поля 5% от
    /// меньшей стороны, высота строки — девятая часть области между полями;
    /// наименование, бренд, штрихкод, артикул, цвет/размер.</summary>
    public static List<LabelElement> Standard(double w, double h)
    {
        // Worked example for 58x40: pad = 2.0, inner = 54.0, row = max(2.5, 36/9 = 4.0) = 4.0, fs
        // = round(clamp(8.8, 5, 12)) = 9.
        var pad = Math.Round(Math.Min(w, h) * 0.05, 1);
        var inner = w - 2 * pad;
        // Row height never drops below 2.5 mm, so on very small labels the rows can overrun the
        // height and the barcode height can go negative.
        var row = Math.Max(2.5, Math.Round((h - 2 * pad) / 9, 1));
        var fs = Math.Round(Math.Clamp(row * 2.2, 5, 12));
        var y = pad;
        List<LabelElement> elements =
        [
            new LabelElement
            {
                // The title takes 1.8 rows and wraps, leaving room for two-line names.
                Kind = LabelElementKind.Text, X = pad, Y = y, W = inner,
                H = row * 1.8, Text = "{наименование}", FontSize = fs,
                Align = LabelAlign.Center, Wrap = true,
            },
        ];
        y += row * 1.8;
        elements.Add(new LabelElement
        {
            Kind = LabelElementKind.Text, X = pad, Y = y, W = inner, H = row,
            Text = "{бренд}", FontSize = fs, Bold = true,
            Align = LabelAlign.Center,
        });
        // The 0.5 mm gap separates the brand text from the barcode bars; the barcode formula
        // subtracts the same gap below it.
        y += row + 0.5;
        // Штрихкод занимает место между брендом и нижними строками.
        var barcodeH = Math.Round(h - y - 2 * row - pad - 0.5, 1);
        elements.Add(new LabelElement
        {
            Kind = LabelElementKind.Barcode, X = pad, Y = y, W = inner,
            H = barcodeH, Text = "{штрихкод}", FontSize = fs,
        });
        y += barcodeH + 0.5;
        elements.Add(new LabelElement
        {
            Kind = LabelElementKind.Text, X = pad, Y = y, W = inner, H = row,
            Text = "Артикул: {артикул}", FontSize = fs, Bold = true,
        });
        y += row;
        elements.Add(new LabelElement
        {
            Kind = LabelElementKind.Text, X = pad, Y = y, W = inner / 2, H = row,
            Text = "Цвет: {цвет}", FontSize = fs,
        });
        // Colour and size share one row, each half of the inner width, with size right-aligned.
        elements.Add(new LabelElement
        {
            Kind = LabelElementKind.Text, X = pad + inner / 2, Y = y,
            W = inner / 2, H = row, Text = "Размер: {размер}", FontSize = fs,
            Bold = true, Align = LabelAlign.Right,
        });
        // Rounding runs only once positions are final, so accumulated error in y never shifts
        // later rows.
        foreach (var t in elements)
        {
            t.X = Math.Round(t.X, 1);
            t.Y = Math.Round(t.Y, 1);
            t.W = Math.Round(t.W, 1);
            t.H = Math.Round(t.H, 1);
        }
        return elements;
    }
}
