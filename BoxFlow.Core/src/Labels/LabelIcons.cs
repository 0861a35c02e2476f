namespace BoxFlow.Core.Labels;

/// <summary>Иконки для этикетки: знак или символ ухода за изделием.</summary>
/// <param name="Id">Ключ иконки в макете (LabelElement.Icon).</param>
/// <param name="Title">Подпись в палитре.</param>
/// <param name="Group">Группа в палитре.</param>
public record LabelIcon(string Id, string Title, string Group);

/// <summary>Каталог иконок палитры: обозначения соответствия и уход за изделием.</summary>
public static class LabelIcons
{
    /// <summary>Обозначения соответствия и работ — ГОСТ Р 51900, ППР № 2463,
    /// ТР ЕАЭС 025/2012.</summary>
    public const string Marks = "Знаки соответствия";
    /// <summary>Уход за изделием — ГОСТ ISO 3758.</summary>
    public const string Care = "Уход за изделием";

    /// <summary>Все иконки, доступные на этикетке.</summary>
    public static readonly IReadOnlyList<LabelIcon> All =
    [
        new("eac", "EAC — соответствие ЕАЭС", Marks),
        new("rst", "РСТ — соответствие ГОСТ Р", Marks),
        new("wash30", "Стирка при 30°", Care),
        new("wash40", "Стирка при 40°", Care),
        new("wash60", "Стирка при 60°", Care),
        new("washhand", "Ручная стирка", Care),
        new("nowash", "Не стирать", Care),
        new("bleach", "Можно отбеливать", Care),
        new("nobleach", "Не отбеливать", Care),
        new("tumble", "Машинная сушка", Care),
        new("notumble", "Не сушить в машине", Care),
        new("dryflat", "Сушить горизонтально", Care),
        new("iron1", "Гладить до 110°", Care),
        new("iron2", "Гладить до 150°", Care),
        new("iron3", "Гладить до 200°", Care),
        new("noiron", "Не гладить", Care),
        new("dryclean", "Химчистка", Care),
        new("nodryclean", "Не подвергать химчистке", Care),
    ];

    /// <summary>
    /// Ids are compared ordinally and case-sensitively; an unknown or renamed id returns null, so
    /// layouts storing old ids lose their icon rather than failing.
    /// </summary>
    public static LabelIcon? Find(string id) => All.FirstOrDefault(i => i.Id == id);
}
