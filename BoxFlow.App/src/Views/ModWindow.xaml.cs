/*
 * Runs a modal dialog that registers an address as a place of activity. The user types an address,
 * and a delayed FIAS search fills the results list. Add turns the chosen address into a FIAS id
 * and passes it, with the checked product-group codes, to the injected add callback. It then polls
 * the injected list callback until an entry with that id appears. Ask builds the window, shows it
 * and returns Result, which stays null unless polling found the entry. The _busy flag, set through
 * SetBusy, locks the controls and blocks closing while a request runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Fias;

namespace BoxFlow.App.Views;

/// <summary>
/// Подключение к управлению Честного знака удалённой точкой (завод, маркировочная фабрика,
/// укупорочный цех): делегирование «Место деятельности → Производитель/Импортёр», пока у человека
/// нет прямого доступа к API. Адрес — через ФИАС: без него Честный знак не примет место
/// деятельности, так что брать его из головы ненадёжно.
/// </summary>
public partial class ModWindow : Window
{
    /// <summary>
    /// Set only when polling finds the new entry, so a cancelled, failed or timed-out dialog makes
    /// Ask return null.
    /// </summary>
    public CzMod Result { get; private set; }

    private readonly FiasClient _fias;
    /// <summary>
    /// Receives the FIAS id and the checked group codes; whether the address was accepted is judged
    /// only by polling _list afterwards.
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>, Task> _add;
    private readonly Func<Task<IReadOnlyList<CzMod>>> _list;
    /// <summary>
    /// Upper bound for polling in OnAdd; with a 5-second pause per round this allows about 36
    /// rounds, plus the time each list call takes.
    /// </summary>
    private static readonly TimeSpan WaitLimit = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Token source of the latest search; each text change cancels the previous one so only the
    /// newest text can fill the results.
    /// </summary>
    private CancellationTokenSource _search;
    /// <summary>
    /// True while OnAdd is calling the services; the Closing handler cancels any close attempt
    /// while it is set.
    /// </summary>
    private bool _busy;

    private ModWindow(IReadOnlyCollection<string> neededGroups, string reason,
        FiasClient fias, Func<string, IReadOnlyList<string>, Task> add, Func<Task<IReadOnlyList<CzMod>>> list)
    {
        InitializeComponent();
        _fias = fias;
        _add = add;
        _list = list;

        // A given reason is put before the text already in Intro, separated by a blank line.
        if (reason != null) Intro.Text = reason + "\n\n" + Intro.Text;

        // Проверенные коды присылают сразу — добавить их = максимум галочек.
        IReadOnlyCollection<string> needed = neededGroups.Count > 0
            ? neededGroups
            : [CzProductGroup.Shoes.Code];   // ничего не проверялось — старый сценарий

        // Every known group is listed, plus any needed code missing from that list, each once
        // ignoring case; a code unknown to Find is shown under its raw code.
        var shown = CzProductGroup.All.Select(g => g.Code).Concat(needed).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var code in shown)
        {
            var on = needed.Contains(code, StringComparer.OrdinalIgnoreCase);
            Groups.Children.Add(new CheckBox
            {
                Content = CzProductGroup.Find(code)?.Name ?? code,
                Tag = code,
                IsChecked = on,
                IsEnabled = !on,          // уже была — снять её отсюда нельзя, список будет неполным
                Margin = new Thickness(0, 4, 18, 4),
                FontSize = 14,
                ToolTip = on ? "Есть среди кодов к выводу — обязательно." : null,
            });
        }

        Loaded += (_, _) => AddressBox.Focus();
        Closing += (_, e) => e.Cancel = _busy;
    }

    public static CzMod Ask(IReadOnlyCollection<string> neededGroups, string reason,
        FiasClient fias, Func<string, IReadOnlyList<string>, Task> add, Func<Task<IReadOnlyList<CzMod>>> list)
    {
        // ShowDialog blocks until the window closes, so Result is read only after the dialog has
        // ended.
        var window = new ModWindow(neededGroups, reason, fias, add, list) { Owner = Application.Current.MainWindow };
        window.ShowDialog();
        return window.Result;
    }

    private async void OnAddressChanged(object sender, TextChangedEventArgs e)
    {
        _search?.Cancel();
        var cts = _search = new CancellationTokenSource();

        var text = AddressBox.Text.Trim();
        // Under three characters the list is cleared and no search starts; the earlier search was
        // already cancelled above.
        if (text.Length < 3)
        {
            Results.ItemsSource = null;
            return;
        }
        try
        {
            // A newer keystroke cancels this delay, and the resulting OperationCanceledException
            // is swallowed below, so the older search ends silently.
            await Task.Delay(500, cts.Token);    // не дёргать ФИАС на каждую букву
            SearchHint.Text = "Ищу…";
            var found = await _fias.SearchAsync(text, cts.Token);
            // The search may finish after a newer keystroke cancelled it; stale results must not
            // overwrite the list for newer text.
            if (cts.IsCancellationRequested) return;

            Results.ItemsSource = found;
            SearchHint.Text = found.Count == 0
                ? "Ничего не найдено. Попробуйте короче: город, улица, номер дома (например: Москва Варшавское 125 с 18)."
                : "Выберите адрес из списка. Нужен дом или строение — не улица.";
        }
        catch (OperationCanceledException) { }
        catch (FiasException ex)
        {
            // Errors from a superseded search are not shown, so they cannot hide the hint of the
            // current one.
            if (!cts.IsCancellationRequested) SearchHint.Text = ex.Message;
        }
    }

    /// <summary>
    /// Add is enabled only for a selected FIAS address and only while no request is running.
    /// </summary>
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        => AddButton.IsEnabled = Results.SelectedItem is FiasAddress && !_busy;

    private async void OnAdd(object sender, RoutedEventArgs e)
    {
        // Guard in case the button fires without a FIAS address selected.
        if (Results.SelectedItem is not FiasAddress address) return;

        var groups = Groups.Children.OfType<CheckBox>()
            .Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
        if (groups.Count == 0)
        {
            ShowStatus("Отметьте хотя бы одну товарную группу.", error: true);
            return;
        }

        SetBusy(true);
        try
        {
            ShowStatus("Получаю код адреса в ФИАС…");
            // The search result carries only an object id, while the add callback needs the GUID,
            // so it is fetched first.
            var fiasId = await _fias.GetGuidAsync(address.ObjectId);

            ShowStatus("Добавляю место деятельности в Честный знак…");
            await _add(fiasId, groups);

            // Ждём, пока Честный знак подтянет признаки адреса — без них выбор способа всё равно
            // пришлось бы делать вслепую.
            var started = DateTime.Now;
            // Each round reloads the list and looks for an entry whose FiasId matches ignoring
            // case; for example, after 12 seconds the status shows 12 and the loop waits another
            // five seconds.
            while (DateTime.Now - started < WaitLimit)
            {
                var ready = (await _list()).FirstOrDefault(m =>
                    string.Equals(m.FiasId, fiasId, StringComparison.OrdinalIgnoreCase));
                if (ready != null)
                {
                    Result = ready;
                    // Busy must be cleared before setting DialogResult, which closes the window;
                    // otherwise the Closing handler would cancel that close.
                    SetBusy(false);
                    DialogResult = true;
                    return;
                }
                ShowStatus($"Честный знак проверяет адрес… {(int)(DateTime.Now - started).TotalSeconds} с");
                await Task.Delay(TimeSpan.FromSeconds(5));
            }

            // The time limit passed without the entry appearing; Result stays null, so Ask will
            // return null.
            SetBusy(false);
            ShowStatus("Честный знак принял адрес, но ещё проверяет его. Закройте окно и нажмите "
                + "«Вывести из оборота» через несколько минут — программа найдёт место деятельности сама.");
            // The add itself succeeded, so Add and the address list stay off to avoid registering
            // the same address twice.
            CancelButton.Content = "Закрыть";
            AddButton.IsEnabled = Results.IsEnabled = false;
        }
        catch (Exception ex) when (ex is FiasException or CzApiException or CzSignException or HttpRequestException)
        {
            // Only these four exception kinds are handled here; unlocking the controls lets the
            // user retry or pick another address.
            SetBusy(false);
            ShowStatus(ex.Message, error: true);
        }
    }

    /// <summary>
    /// Locks or unlocks all inputs together; Add comes back only if a FIAS address is still
    /// selected, the same rule as OnSelectionChanged.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        Groups.IsEnabled = AddressBox.IsEnabled = Results.IsEnabled = CancelButton.IsEnabled = !busy;
        AddButton.IsEnabled = !busy && Results.SelectedItem is FiasAddress;
    }

    private void ShowStatus(string text, bool error = false)
    {
        StatusText.Text = text;
        // The brush is looked up by resource key, and FindResource throws if the key cannot be
        // resolved.
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(error ? "ErrorBrush" : "MutedBrush");
        StatusText.Visibility = Visibility.Visible;
    }
}
