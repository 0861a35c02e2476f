/*
 * Shows the GTINs linked to one barcode in one cabinet as a modal dialog, and lets the user edit
 * them there. Open creates the window with the main window as its owner. When the window has
 * loaded, ReloadAsync fetches all of the cabinet's GTINs from GtinService, takes this barcode's
 * entries, wraps each in a GtinRow and binds the list. A change of kind, a removal or an addition
 * goes straight to the service, and removal and addition then rebuild the list. The _loading flag
 * stops selection events raised by that rebuild from being saved as edits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Data;

namespace BoxFlow.App.Views;

/// <summary>
/// Одна комбинация штрихкода: GTIN, её источник и выбор типа КИ.
/// IsManual — GTIN добавлен вручную (можно удалить; авто-определённый — нет).
/// </summary>
public class GtinRow
{
    public GtinRow(GtinInfo info)
    {
        Gtin = info.Gtin;
        SourceText = info.SourceText;
        IsManual = info.Source == GtinSource.Manual;
        // First throws if info.Kind has no matching item, but All is built from every GtinKind
        // value, so each defined kind is found.
        Kind = GtinKindItem.All.First(k => k.Kind == info.Kind);
    }

    public string Gtin { get; }
    public string SourceText { get; }
    public bool IsManual { get; }

    /// <summary>Варианты типа КИ для выбора.</summary>
    public IReadOnlyList<GtinKindItem> Kinds => GtinKindItem.All;
    public GtinKindItem Kind { get; set; }
}

public record GtinKindItem(GtinKind Kind, string Name)
{
    /// <summary>
    /// Built once from every GtinKind value in declaration order, and shared by each row's combo
    /// box and by the add panel.
    /// </summary>
    public static IReadOnlyList<GtinKindItem> All { get; } =
        Enum.GetValues<GtinKind>().Select(k => new GtinKindItem(k, GtinInfo.KindName(k))).ToList();
}

/// <summary>
/// Список GTIN-ов для штрихкода и панель добавления/удаления вручную + выбора типа
/// КИ. Автоматически определённые GTIN-ы не удаляются, удалить можно только ручные.
/// Тип у каждого GTIN свой.
/// </summary>
public partial class GtinWindow : Window
{
    private readonly GtinService _service;
    private readonly int _cabinetId;
    private readonly string _barcode;
    private bool _loading;

    private GtinWindow(GtinService service, int cabinetId, string barcode, string caption)
    {
        InitializeComponent();
        _service = service;
        _cabinetId = cabinetId;
        _barcode = barcode;
        Caption.Text = caption;
        NewKind.ItemsSource = GtinKindItem.All;
        // Pre-selecting the first kind keeps SelectedItem non-null, which OnAdd depends on.
        NewKind.SelectedIndex = 0;
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>Открыть окно модально.</summary>
    public static void Open(GtinService service, int cabinetId, string barcode, string caption)
    {
        var window = new GtinWindow(service, cabinetId, barcode, caption)
        {
            Owner = Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    private async Task ReloadAsync()
    {
        _loading = true;
        var all = await _service.GetAllAsync(_cabinetId);
        // A barcode with no entry in the dictionary gives an empty list, and the Empty placeholder
        // is then shown.
        var rows = (all.GetValueOrDefault(_barcode) ?? []).Select(g => new GtinRow(g)).ToList();
        GtinList.ItemsSource = rows;
        Empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // _loading is cleared at Background priority, so it stays set until the bindings have
        // pushed the initial selections into the new combo boxes. Those SelectionChanged events
        // are then skipped in OnKindChanged.
        await Dispatcher.InvokeAsync(() => _loading = false, DispatcherPriority.Background);
    }

    private async void OnKindChanged(object sender, SelectionChangedEventArgs e)
    {
        // Пропускаем программные изменения (перезагрузка списка) и события без
        // выбранного варианта, чтобы не ловить бесполезный save.
        if (_loading || sender is not ComboBox combo || combo.DataContext is not GtinRow row || e.AddedItems.Count == 0)
            return;
        // A kind is saved as soon as it is picked, and the list is not reloaded because the row
        // already shows the new value.
        await _service.SetKindAsync(_cabinetId, _barcode, row.Gtin, ((GtinKindItem)e.AddedItems[0]!).Kind);
    }

    private async void OnRemove(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: GtinRow row }) return;
        await _service.RemoveManualAsync(_cabinetId, _barcode, row.Gtin);
        // The list is rebuilt from the service, so the removed row and the Empty state stay in
        // step with what was saved.
        await ReloadAsync();
    }

    private async void OnAdd(object sender, RoutedEventArgs e)
    {
        Error.Text = "";
        try
        {
            var kind = ((GtinKindItem)NewKind.SelectedItem!).Kind;
            // The GTIN text goes to the service unchecked here, and any validation failure is
            // expected to come back as a MarkingException.
            await _service.AddManualAsync(_cabinetId, _barcode, NewGtin.Text, kind);
            // The input is cleared only after a successful add. On a MarkingException the typed
            // text stays so it can be corrected.
            NewGtin.Clear();
            await ReloadAsync();
        }
        catch (MarkingException ex)
        {
            // Only MarkingException is caught and shown here.
            Error.Text = ex.Message;
        }
    }

    /// <summary>
    /// Setting DialogResult closes the dialog. Nothing is saved at this point because each action
    /// was already saved when it happened.
    /// </summary>
    private void OnDone(object sender, RoutedEventArgs e) => DialogResult = true;
}
