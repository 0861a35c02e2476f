/*
 * Loads one cabinet's marking codes, orders and print documents through the journal service once
 * the window appears. It keeps the full code list in _all and the filtered subset in _shown,
 * rebuilding _shown whenever a filter changes. Search text recognised as a code switches filtering
 * into scan mode and selects the matches, so they can be reprinted straight away. The status check
 * and the Excel export work on _shown, while reprint works on the printed rows of the grid
 * selection. Every outcome is reported in one status line, coloured as either an error or a
 * neutral message.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Fbs;
using BoxFlow.Core.Labels;
using BoxFlow.Data;

namespace BoxFlow.App.Views;

/// <summary>
/// «Коды ЧЗ»: все коды кабинета с маркировкой, статусы из ГИС МТ, печатные документы, заказы
/// (<see cref="MarkingJournalService"/>), выгрузка в Excel, проверка статусов в ЧЗ
/// и перепечатка уже напечатанных кодов одного кабинета. Подключение к ЧЗ может быть
/// не настроено — журнал работает и без него.
/// </summary>
public partial class MarkingJournalWindow : Window
{
    /// <summary>
    /// ApplyFilter's switch matches StatusFilter.SelectedIndex by position in this array, so
    /// reordering or inserting entries means changing the switch cases to match.
    /// </summary>
    private static readonly string[] Filters =
        ["Все коды", "Свободные", "Напечатаны, не в обороте", "В обороте",
         "Не проверены в ЧЗ", "В ЧЗ: эмитирован", "В ЧЗ: нанесён"];

    private readonly MarkingJournalService _journal;
    private readonly int _cabinetId;
    private readonly CzConnection? _connection;
    /// <summary>
    /// A null delegate means the window only views and exports, and the reprint button is
    /// collapsed. The delegate returns a status message and an error flag, and an empty message
    /// leaves the current status untouched.
    /// </summary>
    private readonly Func<IReadOnlyList<MarkingJournalRow>, (string Message, bool IsError)>? _reprint;
    /// <summary>
    /// _all is replaced on every reload and feeds the summary counts. _shown is what the grid shows
    /// and what the status check and the export act on.
    /// </summary>
    private List<MarkingJournalRow> _all = [];
    private List<MarkingJournalRow> _shown = [];

    private MarkingJournalWindow(
        MarkingJournalService journal, int cabinetId, string cabinetName,
        CzConnection? connection,
        Func<IReadOnlyList<MarkingJournalRow>, (string, bool)>? reprint)
    {
        InitializeComponent();
        _journal = journal;
        _cabinetId = cabinetId;
        _connection = connection;
        _reprint = reprint;

        ReprintButton.Visibility = reprint == null ? Visibility.Collapsed : Visibility.Visible;
        Header.Text = "Коды Честного знака — " + cabinetName;
        StatusFilter.ItemsSource = Filters;
        StatusFilter.SelectedIndex = 0;
        CheckButton.IsEnabled = connection != null;
        if (connection == null)
        {
            CheckButton.ToolTip = "Подключение к ЧЗ не настроено: «Настройки» → «Честный знак».";
        }

        // Loading waits for Loaded because a constructor cannot await. Until then, OnFilterChanged
        // ignores the change events raised by setting up the filter controls.
        Loaded += async (_, _) =>
        {
            Search.Focus();
            await ReloadAsync();
        };
    }

    /// <summary>
    /// Показать диалог поверх главного окна. <paramref name="journal"/> — сервис журнала маркировки;
    /// <paramref name="connection"/> — подключение к ЧЗ, если настроено; <paramref name="reprint"/> —
    /// перепечатка этикеток уже напечатанных кодов, возвращает строку статуса (без неё — только
    /// просмотр и выгрузка).
    /// </summary>
    public static void Open(
        MarkingJournalService journal, int cabinetId, string cabinetName,
        CzConnection? connection,
        Func<IReadOnlyList<MarkingJournalRow>, (string Message, bool IsError)>? reprint = null)
    {
        new MarkingJournalWindow(journal, cabinetId, cabinetName, connection, reprint)
        {
            Owner = Application.Current.MainWindow,
        }.ShowDialog();
    }

    private async Task ReloadAsync()
    {
        // These are three sequential round trips, and ApplyFilter runs only after all of them
        // finish, so the grid never mixes old and new data.
        _all = await _journal.ListCodesAsync(_cabinetId);
        Orders.ItemsSource = await _journal.ListOrdersAsync(_cabinetId);
        Documents.ItemsSource = await _journal.ListDocumentsAsync(_cabinetId);
        ApplyFilter();
    }

    private void OnFilterChanged(object sender, EventArgs e)
    {
        if (IsLoaded) ApplyFilter();
    }

    private void ApplyFilter()
    {
        string q = Search.Text.Trim();

        // Введён код ЧЗ (например, со сканера): ищется по нему среди всех кодов, без остальных фильтров.
        string? scan = Kiz.Normalize(q);
        // In this branch the text, date and status filters are all ignored, and only rows whose
        // GTIN and serial match the scanned code are kept.
        if (scan != null)
        {
            _shown = _all.Where(r => MarkingFile.MatchesScan(scan, r.Gtin, r.Serial)).ToList();
            Codes.ItemsSource = _shown;
            UpdateSummary();
            // Selecting the matches raises OnCodesSelectionChanged, which enables reprint without
            // a click. This allows a scan-then-reprint workflow.
            if (_shown.Count > 0) Codes.SelectAll();
            return;
        }

        DateTime? from = DateFrom.SelectedDate;
        // For example, picking 5 March gives an upper bound of 6 March 00:00. The strict <
        // comparison then keeps codes imported at any time on 5 March.
        DateTime? to = DateTo.SelectedDate?.AddDays(1); // день «по» включается целиком

        // Case 2 keeps printed codes that are not in circulation, and case 4 keeps codes with no
        // status from the service yet. Any other index, including 0, keeps every row that passes
        // the text and date checks.
        _shown = _all.Where(r =>
            r.Matches(q)
            && (from == null || r.ImportedAt >= from)
            && (to == null || r.ImportedAt < to)
            && StatusFilter.SelectedIndex switch
            {
                1 => r.PrintedAt == null,
                2 => r.PrintedAt != null && !r.IsIntroduced,
                3 => r.IsIntroduced,
                4 => r.CzStatus == null,
                5 => r.CzStatus == CzCisStatus.Emitted,
                6 => r.CzStatus == CzCisStatus.Applied,
                _ => true,
            }).ToList();
        Codes.ItemsSource = _shown;
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // The first four figures always count over _all, regardless of filters. Only the last one
        // reflects the current list.
        Summary.Text = $"Всего кодов: {_all.Count} · свободно: {_all.Count(r => r.PrintedAt == null)} "
            + $"· напечатано: {_all.Count(r => r.PrintedAt != null)} "
            + $"· в обороте: {_all.Count(r => r.IsIntroduced)} · в списке: {_shown.Count}";
    }

    /// <summary>
    /// Enter в поле поиска: если введён код ЧЗ, сообщает, есть ли он в кабинете
    /// и можно ли его перепечатать.
    /// </summary>
    private void OnSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;

        e.Handled = true;
        Search.SelectAll();
        // The messages read _shown, so they assume the filter has already run for the current
        // text.
        if (Kiz.Normalize(Search.Text.Trim()) is not null)
        {
            if (_shown.Count == 0)
            {
                Show("Этого кода ЧЗ нет в программе (в этом кабинете).", isError: true);
            }
            else if (_shown.All(r => r.PrintedAt == null))
            {
                Show("Код найден, но ещё не печатался — он свободен. Перепечатывать нечего.",
                    isError: true);
            }
            else
            {
                // If the code matches several rows, only the first printed one is described.
                MarkingJournalRow row = _shown.First(r => r.PrintedAt != null);
                Show($"Код найден: {(row.VendorCode + " " + row.Size).Trim()}"
                    + $"{(row.LabelNo is { } n ? $", этикетка № {n}" : "")}, {row.StatusText.ToLowerInvariant()}. "
                    + "Нажмите «Перепечатать».");
            }
        }
    }

    /// <summary>Выбранные в таблице коды, уже напечатанные (свободные не перепечатывают).</summary>
    private List<MarkingJournalRow> SelectedPrinted() =>
        Codes.SelectedItems.Cast<MarkingJournalRow>().Where(r => r.PrintedAt != null).ToList();

    private void OnCodesSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Free codes in the selection are silently ignored. Selecting only free rows therefore
        // disables the button.
        int count = SelectedPrinted().Count;
        ReprintButton.Content = count > 0 ? $"Перепечатать ({count})" : "Перепечатать";
        ReprintButton.IsEnabled = count > 0;
    }

    private void OnReprint(object sender, RoutedEventArgs e)
    {
        List<MarkingJournalRow> selected = SelectedPrinted();
        if (_reprint == null || selected.Count == 0)
        {
            return;
        }

        (string message, bool isError) = _reprint(selected);
        if (message.Length > 0)
        {
            Show(message, isError);
        }

        // Можно сразу сканировать следующий код.
        Search.Focus();
        Search.SelectAll();
    }

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        if (_connection == null || _shown.Count == 0)
        {
            return;
        }

        // Larger lists are refused outright rather than checked in parts. The user must narrow the
        // filter first.
        const int maxAtOnce = 10000;
        if (_shown.Count > maxAtOnce)
        {
            Show($"В списке {_shown.Count} кодов — за раз можно проверить {maxAtOnce}. "
                + "Сузьте список фильтром.", isError: true);
            return;
        }

        // The button stays disabled while the check runs so that runs cannot overlap. The finally
        // block re-enables it even after a failure.
        CheckButton.IsEnabled = false;
        var ids = _shown.Select(r => r.Id).ToList();
        Show($"Проверяю в Честном знаке {ids.Count} кодов… (КриптоПро может спросить PIN-код)");
        try
        {
            // A Progress created on the UI thread posts its callbacks back to that thread, so Show
            // can update the status text directly.
            var progress = new Progress<int>(n => Show($"Проверено {n} из {ids.Count}…"));
            int found = await _journal.RefreshStatusesAsync(_cabinetId, _connection, ids, progress);
            await ReloadAsync(); // статусы в списке, заказы, «не в обороте» — перечитать
            // For example, if 100 codes are sent and 97 come back, the text reads "97 из 100" and
            // is shown as an error.
            Show(found == ids.Count
                    ? $"Статусы обновлены: {found}."
                    : $"Статусы обновлены: {found} из {ids.Count}. Остальных кодов ЧЗ не знает "
                      + "(например, из песочницы или с ошибкой в коде).",
                isError: found < ids.Count);
        }
        catch (Exception ex) when (ex is CzApiException or CzSignException or MarkingException)
        {
            // Only these three exception types are turned into a status message. Any other
            // exception escapes this async void handler.
            Show(ex.Message, isError: true);
        }
        finally
        {
            CheckButton.IsEnabled = true;
        }
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        if (_shown.Count == 0)
        {
            Show("Список пуст — выгружать нечего.", isError: true);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Выгрузить коды ЧЗ",
            Filter = "Excel|*.xlsx",
            FileName = $"Коды ЧЗ {DateTime.Now:dd.MM.yyyy}.xlsx",
        };
        // ShowDialog returns a nullable bool, and cancelling or closing the dialog returns false,
        // so nothing is written.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // The export writes the whole filtered list, not just the selected rows.
            MarkingJournalService.Export(dialog.FileName, _shown);
            Show($"Выгружено кодов: {_shown.Count} → {System.IO.Path.GetFileName(dialog.FileName)}");
        }
        catch (MarkingException ex)
        {
            Show(ex.Message, isError: true);
        }
    }

    private void Show(string text, bool isError = false)
    {
        Status.Text = text;
        // The brush is looked up by resource key, and FindResource throws if neither key can be
        // found.
        Status.Foreground = (System.Windows.Media.Brush)FindResource(
            isError ? "ErrorBrush" : "MutedBrush");
    }
}
