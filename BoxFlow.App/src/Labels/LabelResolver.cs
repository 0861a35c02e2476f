using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;

namespace BoxFlow.App.Labels;

/// <summary>
/// Правила выбора шаблонов печати этикеток с индексом шаблонов по категориям.
/// </summary>
public sealed class LabelResolver
{
    /// <summary>Набор шаблонов целиком, как передан в конструктор.</summary>
    public IReadOnlyList<LabelTemplate> Templates { get; }

    /// <summary>Группа -> шаблоны этой группы, в том порядке, как указаны в связях.</summary>
    private readonly Dictionary<string, List<LabelTemplate>> _bySubject;

    /// <param name="templates">Полный набор шаблонов.</param>
    /// <param name="links">Связи «шаблон <-> категория»; связи с неизвестными шаблонами пропускаются.</param>
    public LabelResolver(IReadOnlyList<LabelTemplate> templates, IEnumerable<LabelTemplateSubject> links)
    {
        Templates = templates;
        // ToDictionary throws on duplicate template Ids, so Ids must be unique.
        var byId = templates.ToDictionary(t => t.Id);
        // Subjects match case-insensitively under the current culture, and the key keeps the first
        // link's spelling. Each list follows link order, so a repeated link puts the same template
        // in the list twice.
        _bySubject = links
            .Where(l => byId.ContainsKey(l.TemplateId))
            .GroupBy(l => l.Subject, StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(g => g.Key,
                g => g.Select(l => byId[l.TemplateId]).ToList(),
                StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>Шаблон содержит элемент «маркировка».</summary>
    public static bool HasMarking(LabelTemplate t) => LabelLayout.HasMarking(t.ElementsJson);

    /// <summary>Категории: текущий индекс группа -> шаблоны.</summary>
    public IEnumerable<string> Subjects => _bySubject.Keys;

    /// <summary>Шаблоны выбранной категории в порядке связи (пусто — такой категории нет в индексе).</summary>
    public IReadOnlyList<LabelTemplate> ForSubject(string subject) =>
        _bySubject.TryGetValue(subject, out var s) ? s : Array.Empty<LabelTemplate>();

    /// <summary>
    /// Шаблон для выбранной категории и флагов <paramref name="byCategory"/>/<paramref name="withMarking"/>.
    /// <list type="bullet">
    /// <item>Категория учитывается только при <paramref name="byCategory"/> и непустой <paramref name="subject"/>.</item>
    /// <item>С «маркировкой»: первый в категории с «маркировкой», иначе выбранный
    /// (<paramref name="selected"/>), если он с «маркировкой».</item>
    /// <item>Иначе: первый в категории без «маркировки», иначе <paramref name="selected"/>.</item>
    /// </list>
    /// Второй элемент — true, если «маркировка» запрошена, но шаблон с ней не найден.
    /// </summary>
    public (LabelTemplate? t, bool missingMarking) Resolve(string subject, LabelTemplate? selected, bool byCategory, bool withMarking)
    {
        // An empty subject skips the index entirely. A null subject throws here when byCategory is
        // true.
        var items = byCategory && subject.Length > 0 ? ForSubject(subject) : Array.Empty<LabelTemplate>();
        if (withMarking)
        {
            var m = items.FirstOrDefault(HasMarking);
            if (m is not null) return (m, false);
            // A selected template without marking is not returned here; it can still be returned
            // as the unmarked fallback below.
            if (selected is not null && HasMarking(selected)) return (selected, false);
        }
        // The flag echoes withMarking: with marking on, reaching here means no marked template was
        // found, so this returns true. The fallback never has marking in that case. With marking
        // off, selected is returned even if it has marking.
        return (items.FirstOrDefault(t => !HasMarking(t)) ?? selected, withMarking);
    }
}
