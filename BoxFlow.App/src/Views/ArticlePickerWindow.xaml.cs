/*
 * A product picker dialog: each edit of the search box restarts a 250 ms timer, and its tick runs
 * the injected search delegate and fills the product list. Choosing a product builds one SizeRow
 * per size, and any change on a row recomputes the total and enables or disables the add button.
 * On add, rows with a positive quantity are copied into Result as barcode and quantity pairs, and
 * DialogResult reports whether any were collected. The box title passed in only sets the captions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BoxFlow.App.Views;

/// <summary>
/// Окно добавления товара по артикулу. Пользователь ищет товар (по артикулу
/// продавца, артикулу WB, штрихкоду или названию), выбирает его и задаёт
/// количество по каждому размеру.
/// Возвращает список пар «штрихкод → количество» — его подставляет та вкладка,
/// из которой было открыто окно.
/// </summary>
public partial class ArticlePickerWindow : Window
{
    /// <summary>Строка размера в правой колонке. Сам отвечает за свой текст и значение.</summary>
    public partial class SizeRow : ObservableObject
    {
        public SizeRow(string techSize, string barcode)
        {
            // An empty tech size gets its own caption, otherwise it is prefixed; for example "42"
            // becomes "Размер 42".
            SizeTitle = techSize.Length == 0 ? "Без размера" : $"Размер {techSize}";
            Barcode = barcode;
        }

        public string SizeTitle { get; }
        public string Barcode { get; }

        /// <summary>Сколько добавить. Пустое = строка не нужна.</summary>
        [ObservableProperty]
        private int? _quantity;
    }

    /// <summary>
    /// Debounce timer: since every text change restarts it, a search runs only once typing pauses
    /// for 250 ms.
    /// </summary>
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly Func<string, Task<List<ProductChoice>>> _search;
    private List<SizeRow> _sizes = [];

    /// <summary>Что добавить: пары «штрихкод → количество».</summary>
    public List<(string Barcode, int Quantity)> Result { get; } = [];

    public ArticlePickerWindow(string boxTitle, Func<string, Task<List<ProductChoice>>> search)
    {
        InitializeComponent();
        _search = search;

        Title = $"Добавить по артикулу — {boxTitle}";
        Header.Text = $"Добавить в {boxTitle.ToLower()}";
        AddButton.Content = $"Добавить в {boxTitle.ToLower()}";
        EmptyText.Text = "Начните вводить артикул";

        _debounce.Tick += async (_, _) =>
        {
            // The timer is stopped before awaiting, so it does not tick again while a slow search
            // is still running; the next text change starts it afresh.
            _debounce.Stop();
            await RunSearchAsync();
        };
        Loaded += (_, _) => SearchBox.Focus();
        UpdateTotal();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        _debounce.Stop();
        _debounce.Start();
    }

    // ↓ из поиска переходит в список товаров.
    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        // Tab as well as Down moves focus into the list, but only when it has items; a selection
        // of -1 is raised to 0 so the first item gets focus.
        if (e.Key is Key.Down or Key.Tab && ProductsList.Items.Count > 0)
        {
            // ContainerFromIndex can return null when the item has no generated container, and the
            // cast with ?. then skips the focus silently.
            ProductsList.SelectedIndex = Math.Max(ProductsList.SelectedIndex, 0);
            (ProductsList.ItemContainerGenerator.ContainerFromIndex(ProductsList.SelectedIndex)
                as ListBoxItem)?.Focus();
            // Marking the key as handled suppresses the default Down or Tab navigation.
            e.Handled = true;
        }
    }

    private async Task RunSearchAsync()
    {
        var text = SearchBox.Text;
        // The text is captured before the await so it can be compared with the box afterwards.
        var found = await _search(text);
        // Text typed meanwhile has its own search coming; this older answer is dropped.
        if (text != SearchBox.Text) return;
        ProductsList.ItemsSource = found;
        FoundText.Text = found.Count > 0 ? $"НАЙДЕНО: {found.Count}" : string.Empty;
        // A blank input after trimming shows the prompt, an empty result shows the hint, and
        // otherwise the placeholder is hidden.
        EmptyText.Text = SearchBox.Text.Trim().Length == 0
            ? "Начните вводить артикул"
            : found.Count == 0
                ? "Ничего не найдено. Если товар новый, обновите номенклатуру из WB."
                : string.Empty;

        // A single hit is selected automatically, which raises OnProductSelected and shows its
        // sizes at once.
        if (found.Count == 1) ProductsList.SelectedIndex = 0;
    }

    private void OnProductSelected(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, for example after ItemsSource is replaced, returns early and leaves
        // the previous product's sizes on screen.
        if (ProductsList.SelectedItem is not ProductChoice product) return;

        ProductVendor.Text = product.VendorCode;
        ProductName.Text = $"nmID {product.NmId} · {product.Title}";

        SizesPanel.Visibility = Visibility.Visible;
        NoProductText.Visibility = Visibility.Collapsed;

        // New rows replace the previous product's rows, so quantities typed for another product
        // are discarded.
        _sizes = [.. product.Sizes.Select(s => new SizeRow(s.TechSize, s.Barcode))];
        // Any property change on a row, including Quantity through the generated setter,
        // recomputes the total.
        foreach (var size in _sizes) size.PropertyChanged += (_, _) => UpdateTotal();
        SizesList.ItemsSource = _sizes;
        UpdateTotal();
    }

    /// <summary>Раскидать одно количество по всем размерам.</summary>
    private void OnFillAll(object sender, RoutedEventArgs e)
    {
        // Text that is not a number, or is negative, is ignored, and 0 clears every row to null.
        // For example "3" sets each size to 3, so three sizes give a total of 9.
        if (!int.TryParse(AllBox.Text.Trim(), out var quantity) || quantity < 0) return;
        foreach (var size in _sizes) size.Quantity = quantity == 0 ? null : quantity;
    }

    private void OnAllKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter in the box does the same as the fill button.
        OnFillAll(sender, e);
        e.Handled = true;
    }

    /// <summary>Выделить введённое — чтобы сразу перепечатать число.</summary>
    private void OnQtyFocus(object sender, KeyboardFocusChangedEventArgs e)
        => ((TextBox)sender).SelectAll();

    private void UpdateTotal()
    {
        // Empty quantities count as zero; for example rows of 2, empty and 5 give 7.
        var total = _sizes.Sum(s => s.Quantity ?? 0);
        TotalText.Text = $"Итого: {total} шт.";
        TotalBadge.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Add stays disabled until the total is positive, so OnAdd normally has at least one pair
        // to return.
        AddButton.IsEnabled = total > 0;
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        // Rows that are null or zero are skipped, so only positive quantities reach Result.
        Result.AddRange(_sizes
            .Where(s => s.Quantity is > 0)
            .Select(s => (s.Barcode, s.Quantity!.Value)));
        // Setting DialogResult closes the modal window, with true only when something was
        // collected.
        DialogResult = Result.Count > 0;
    }
}
