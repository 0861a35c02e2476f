/*
 * Holds a fixed catalogue of two product groups and chooses one from a product name. Find looks a
 * group up by code, while GuessBySubject matches the name against shoe word stems and falls back
 * to clothes.
 */
namespace BoxFlow.Core.ChestnyZnak;

/// <summary>Товарная группа ЧЗ: код, читаемое имя и id макета этикетки.</summary>
public record CzProductGroup(string Code, string Name, int TemplateId)
{
    public static readonly CzProductGroup Clothes = new("lp", "Одежда (лёгкая промышленность)", 10);
    public static readonly CzProductGroup Shoes = new("shoes", "Обувь", 1);

    public static IReadOnlyList<CzProductGroup> All { get; } = [Clothes, Shoes];

    /// <summary>
    /// The match on Code is exact and case-sensitive, and any unknown code returns null.
    /// </summary>
    public static CzProductGroup? Find(string code) => All.FirstOrDefault(g => g.Code == code);

    /// <summary>Группа по названию номенклатуры: есть обувная подстрока — обувь, иначе одежда.</summary>
    public static CzProductGroup GuessBySubject(string subject)
    {
        foreach (var w in ShoeWords)
        {
            // The comparison uses the current culture and ignores case, so "Кроссовки" matches the
            // stem "кроссов".
            if (subject.Contains(w, StringComparison.CurrentCultureIgnoreCase))
                return Shoes;
        }

        // A subject with no shoe stem, including an empty one, is treated as clothes.
        return Clothes;
    }

    public override string ToString() => Name;

    /// <summary>
    /// The entries are stems, so one entry covers several word forms; for example, "сапог" matches
    /// "сапоги".
    /// </summary>
    private static readonly string[] ShoeWords =
    [
        "обув", "кроссов", "кед", "ботин", "ботил", "сапог", "сапож", "туфл",
        "босонож", "сандал", "сланц", "шлеп", "шлёп", "тапоч", "тапк", "мокасин",
        "лофер", "слипон", "сабо", "мюли", "эспадрил", "угги", "валенк", "галош",
        "бутс", "дутик",
    ];
}
