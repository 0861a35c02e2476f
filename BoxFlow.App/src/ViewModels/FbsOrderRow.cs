/*
 * Wraps one FbsOrderView for the FBS assembly list and turns its fields into display text:
 * fallbacks for empty address and size, price in rubles, age since creation, marking state and a
 * readable WB status. Computed properties read the view on every access, so time-based texts
 * change only when bindings re-read them. FbsNewGroup reuses Waiting and IsOld through throwaway
 * rows.
 */
using BoxFlow.Core.Models;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BoxFlow.App.ViewModels;

/// <summary>Строка сборки FBS. Сборка → ОТК: чек-бокс, фото, размер, артикул, ячейка, штрихкод, склад, склейка.</summary>
public partial class FbsOrderRow : ObservableObject
{
    public FbsOrderRow(FbsOrderView view)
    {
        View = view;
    }

    public FbsOrderView View { get; }

    public long Id => View.Id;
    public string Article => View.Article;
    public string TechSize => View.TechSize;
    public string Address => View.Address;
    public string OtherAddresses => View.OtherAddresses;
    /// <summary>
    /// An empty address shows a placeholder instead of a blank cell.
    /// </summary>
    public string AddressText => View.Address.Length > 0 ? View.Address : "место не указано";
    public string SizeText => View.TechSize.Length > 0 ? View.TechSize : "—";
    public string Title => View.Title;
    public string PhotoUrl => View.PhotoUrl;
    public string Barcode => View.Barcode;
    public string WarehouseName => View.WarehouseName;
    public string Cargo => FbsService.CargoTypeName(View.CargoType);
    public string Created => View.CreatedAt.ToString("dd.MM HH:mm");
    public bool IsCollected => View.IsCollected;
    public string StickerNumber => View.StickerNumber;
    public string Comment => View.Comment;
    /// <summary>
    /// Price is stored in hundredths of a ruble. For example, 123456 becomes 1234.56, and N0 rounds
    /// it to 1,235, with the group separator taken from the current culture.
    /// </summary>
    public string Price => $"{View.Price / 100m:N0} ₽";

    /// <summary>Как долго заказ висит: мин / ч / дн.</summary>
    public string Waiting
    {
        get
        {
            // Age is measured against local time, with CreatedAt taken as it is.
            var age = DateTime.Now - View.CreatedAt;
            if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} мин";
            // Casts truncate the value. For example, 90 minutes gives "1 ч", 30 hours gives "1 д 6
            // ч", and 45 minutes gives "45 мин".
            return age.TotalDays < 1 ? $"{(int)age.TotalHours} ч" : $"{(int)age.TotalDays} д {age.Hours} ч";
        }
    }

    /// <summary>Висит больше суток — красным.</summary>
    public bool IsOld => DateTime.Now - View.CreatedAt > TimeSpan.FromHours(24);

    /// <summary>Маркировка по таблице кодов маркировки (sgtin), как на главном экране.</summary>
    public string Kiz => View.Sgtin switch
    {
        not null => "ЧЗ ✓",
        _ when View.NeedsSgtin => "ЧЗ нужен",
        _ when View.AllowsSgtin => "ЧЗ",
        _ => ""
    };

    /// <summary>
    /// Empty until the order has a collection time.
    /// </summary>
    public string CollectedTip => View.CollectedAt is { } t ? $"Собрано в {t:HH:mm}" : "";

    /// <summary>Статус заказа из ответа WB — чтобы у отменённого/возвращаемого заказа не торчало «Собран».</summary>
    public string WbStatusText => View.Status == FbsOrderStatus.Cancelled
        ? (View.IsCollected ? "Отменён (был собран!)" : "Отменён") + (View.WbStatus.Length > 0 ? " · " + WbStatusName(View.WbStatus) : "")
        : WbStatusName(View.WbStatus);

    /// <summary>
    /// The two carrier codes share one label. Any unknown code is shown unchanged rather than
    /// hidden.
    /// </summary>
    public static string WbStatusName(string status) => status switch
    {
        "waiting" => "В работе у WB",
        "sorted" => "Отсортирован",
        "sold" => "Получен покупателем",
        "canceled" => "Отменён",
        "canceled_by_client" => "Отменён покупателем",
        "declined_by_client" => "Отказ при получении",
        "defect" => "Брак",
        "ready_for_pickup" => "Ждёт в ПВЗ",
        "accepted_by_carrier" or "sent_to_carrier" => "У перевозчика",
        "" => "",
        _ => status
    };

    /// <summary>
    /// The toolkit generates an IsChecked property that raises change notifications for the row
    /// checkbox.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;
}
