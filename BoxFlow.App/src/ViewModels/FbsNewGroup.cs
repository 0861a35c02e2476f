using BoxFlow.Core.Models;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BoxFlow.App.ViewModels;

/// <summary>Группа одинаковых новых заказов для склейки в сборке.</summary>
public partial class FbsNewGroup : ObservableObject
{
    public FbsNewGroup(List<FbsOrderView> orders)
    {
        Orders = orders;
        // The earliest order by CreatedAt becomes the source of all shared fields. When times are
        // equal, MinBy keeps the one earlier in the list.
        First = orders.MinBy(o => o.CreatedAt)!;
    }

    /// <summary>Ключ группы — артикул, размер и штрихкод, он же ключ склейки.</summary>
    public static string KeyOf(FbsOrderView o) => $"{o.Article}\u0001{o.TechSize}\u0001{o.Barcode}";

    public List<FbsOrderView> Orders { get; }
    private FbsOrderView First { get; }

    public string Key => KeyOf(First);
    public string Barcode => First.Barcode;
    public IEnumerable<long> OrderIds => Orders.Select(o => o.Id);
    public int Count => Orders.Count;
    public string CountText => $"{Count} шт.";
    public bool IsSeveral => Count > 1;
    public string Article => First.Article;
    public string TechSize => First.TechSize;
    public string Title => First.Title;
    public string PhotoUrl => First.PhotoUrl;
    public string Address => First.Address;
    public string OtherAddresses => First.OtherAddresses;
    public DateTime OldestAt => First.CreatedAt;
    /// <summary>
    /// A new row is built on every read, so the text reflects the clock at the moment a binding
    /// asks for it.
    /// </summary>
    public string Waiting => new FbsOrderRow(First).Waiting;
    public bool IsOld => new FbsOrderRow(First).IsOld;

    [ObservableProperty]
    private bool _isChecked;
}
