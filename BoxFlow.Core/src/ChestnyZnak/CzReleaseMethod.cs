/*
 * Holds a fixed catalogue of methods for putting goods into circulation. Each method lists the
 * product group codes it allows as plain strings, which must equal CzProductGroup.Code values such
 * as "lp" and "shoes". For filters the catalogue by a group's code, and DefaultFor picks a
 * starting method from a GtinKind.
 */
namespace BoxFlow.Core.ChestnyZnak;

/// <summary>
/// Способ ввода в оборот и товарные группы, для которых он допустим.
/// </summary>
public record CzReleaseMethod(string Code, string Name, string Hint, bool AskProducerInn, params string[] Groups)
{
    public static readonly CzReleaseMethod Production = new("PRODUCTION", "Произведено в РФ", "свой товар", false, "lp", "shoes");
    public static readonly CzReleaseMethod Import = new("IMPORT", "Импорт", "ввезли сами", false, "lp", "shoes");
    /// <summary>
    /// Only "lp" is listed, so For(CzProductGroup.Shoes) leaves this method out. This method and
    /// Remark are the only ones that set AskProducerInn.
    /// </summary>
    public static readonly CzReleaseMethod Remains = new("REMAINS", "Маркировка остатков", "старые остатки без маркировки; срок зависит от волны оплаты в карточке", true, "lp");
    public static readonly CzReleaseMethod Remark = new("REMARK", "Перемаркировка", "код испорчен или утерян", true, "lp", "shoes");
    public static readonly CzReleaseMethod Commission = new("COMMISSION", "Принят на комиссию от физлица", "товар от частного лица", false, "lp", "shoes");

    /// <summary>
    /// This order sets the order of the results from For.
    /// </summary>
    public static IReadOnlyList<CzReleaseMethod> All { get; } = [Production, Import, Remains, Remark, Commission];

    /// <summary>
    /// The match on Code is exact and case-sensitive, and any unknown code returns null.
    /// </summary>
    public static CzReleaseMethod? Find(string code) => All.FirstOrDefault(m => m.Code == code);

    /// <summary>Способы, разрешённые для указанной товарной группы.</summary>
    public static IReadOnlyList<CzReleaseMethod> For(CzProductGroup group) =>
        All.Where(m => m.Groups.Contains(group.Code)).ToList();

    /// <summary>
    /// Every result here (Import, Remark or Production) allows both "lp" and "shoes", so the
    /// default is always in For(group) for both groups. Any GtinKind other than Import or Bought
    /// falls back to Production.
    /// </summary>
    public static CzReleaseMethod DefaultFor(GtinKind kind) => kind switch
    {
        GtinKind.Import => Import,
        GtinKind.Bought => Remark,
        _ => Production,
    };

    public override string ToString() => Name;
}
