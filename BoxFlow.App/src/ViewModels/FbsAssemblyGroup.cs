using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BoxFlow.App.ViewModels;

/// <summary>Склейка одинаковых заказов: развёрнута — по строке на заказ,
/// свёрнута — одной строкой «N из M». Её можно собрать целиком без разворачивания.</summary>
public partial class FbsAssemblyGroup : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;

    public FbsAssemblyGroup(string key, List<FbsOrderRow> orders)
    {
        Key = key;
        // Uncollected orders first, oldest first among them, so First is the oldest pending order
        // while any remain.
        Orders = orders.OrderBy(o => o.IsCollected).ThenBy(o => o.View.CreatedAt).ToList();
        // Left is fixed at construction; collecting a row later does not update it or the counts
        // built on it.
        Left = Orders.Where(o => !o.IsCollected).ToList();
    }

    public string Key { get; }
    public List<FbsOrderRow> Orders { get; }

    /// <summary>Заказы, ещё ждущие сборки.</summary>
    public List<FbsOrderRow> Left { get; }

    /// <summary>
    /// Throws on an empty group; callers must pass at least one order.
    /// </summary>
    private FbsOrderRow First => Orders[0];

    public string Article => First.Article;
    public string TechSize => First.TechSize;
    public string Title => First.Title;
    public string PhotoUrl => First.PhotoUrl;
    public string Barcode => First.Barcode;
    public string Address => First.Address;
    public string OtherAddresses => First.OtherAddresses;

    /// <summary>Самый ранний заказ — от него идёт время ожидания.</summary>
    public DateTime OldestAt => Orders.Min(o => o.View.CreatedAt);

    /// <summary>Всего заказов в группе / уже собрано.</summary>
    public int Total => Orders.Count;
    public int Collected => Total - Left.Count;
    public bool AllCollected => Left.Count == 0;

    public bool HasSeveral => Total > 1;
    /// <summary>«1 из 2»</summary>
    public string CollectedText => $"{Collected} из {Total}";
    /// <summary>
    /// Russian plural: 2–4 take "стикера", 5 and up "стикеров"; a single order shows its own
    /// sticker number.
    /// </summary>
    public string StickerText => Total == 1 ? First.StickerNumber : $"{Total} {(Total >= 2 && Total <= 4 ? "стикера" : "стикеров")}";

    /// <summary>Маркировка на всю группу: на единичном — обычная, на нескольких однотипных — сводная «10/25» (с кодом/нужно).</summary>
    public string Kiz
    {
        get
        {
            if (Total == 1) return First.Kiz;
            // For groups, every order that allows a code counts as needing one, unlike the
            // single-row NeedsSgtin rule.
            var needs = Orders.Count(o => o.View.AllowsSgtin);
            if (needs == 0) return "";
            var have = Orders.Count(o => o.View.Sgtin != null);
            // Example: 10 of 25 coded gives "ЧЗ 10/25"; all coded gives "ЧЗ ✓".
            return have == needs ? "ЧЗ ✓" : $"ЧЗ {have}/{needs}";
        }
    }

    public bool CanCollect => Left.Count > 0;
    /// <summary>
    /// Collecting "all" is offered only with two or more left; one is handled by the plain collect
    /// action.
    /// </summary>
    public bool CanCollectAll => Left.Count > 1;
    public string CollectAllText => $"Собрать все {Left.Count}";
}
