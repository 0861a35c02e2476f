/*
 * Lets the user pick printed own-production marking codes of one cabinet, put them into
 * circulation and then follow the sent document until Честный знак finishes. ReloadAsync rebuilds
 * the row list from the journal, ApplySearch narrows it for the grid, and UpdateSummary recounts
 * states over all rows. OnIntroduce runs prepare, the confirmation dialog and submit in that
 * order, reloading after the server steps, then hands off to WatchAsync. The polling loop is
 * shared with the Loaded handler, guarded by a flag and stopped by the token that closing the
 * window cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Data;

namespace BoxFlow.App.Views;

/// <summary>Ввод в оборот по списку напечатанных кодов.</summary>
public partial class IntroduceListWindow : Window
{
    private readonly MarkingJournalService _journal;
    private readonly MarkingIntroduceService _introduce;
    private readonly int _cabinetId;
    private readonly CzConnection _connection;
    /// <summary>
    /// Cancelled when the window closes; every poll and delay waits on its token.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Ids submitted from this window; they stay listed after becoming introduced, so the user sees
    /// the outcome.
    /// </summary>
    private readonly HashSet<int> _sentHere = new();
    private List<IntroduceListRow> _rows = new();
    /// <summary>
    /// True while a polling loop runs, so the Loaded handler and OnIntroduce never start a second
    /// one.
    /// </summary>
    private bool _watching;

    private IntroduceListWindow(MarkingJournalService journal,
                                MarkingIntroduceService introduce,
                                int cabinetId, string cabinetName,
                                CzConnection connection)
    {
        InitializeComponent();
        _journal = journal;
        _introduce = introduce;
        _cabinetId = cabinetId;
        _connection = connection;
        Header.Text = "Ввод в оборот — " + cabinetName;
        Loaded += async (_, _) =>
        {
            await ReloadAsync();
            // Codes left in the sent state by an earlier session resume polling as soon as the
            // window opens.
            if (_rows.Any(r => r.State == IntroduceState.Sent))
                await WatchAsync();
        };
        Closed += (_, _) => _closed.Cancel();
    }

    public static void Open(MarkingJournalService journal,
                            MarkingIntroduceService introduce,
                            int cabinetId, string cabinetName,
                            CzConnection connection)
        => new IntroduceListWindow(journal, introduce, cabinetId, cabinetName, connection)
        { Owner = Application.Current.MainWindow }.ShowDialog();

    // -- данные --

    private async Task ReloadAsync()
    {
        // Keeps printed own-production codes not yet introduced, plus those sent here, sorted by
        // vendor code, size, then print time.
        var rows = (await _journal.ListCodesAsync(_cabinetId))
            .Where(r => r.OwnProduction && r.PrintedAt != null
                        && (!r.IsIntroduced || _sentHere.Contains(r.Id)))
            .OrderBy(r => r.VendorCode).ThenBy(r => r.Size)
            .ThenBy(r => r.PrintedAt).ToList();
        var old = _rows.ToDictionary(r => r.Id);
        _rows = rows.Select(r =>
        {
            // Surviving rows keep their object across reloads.
            if (old.TryGetValue(r.Id, out var existing))
            {
                existing.Update(r);   // ViewModel для этой строки тот же — DataGrid после фильтра не теряет выбор
                return existing;
            }
            var view = new IntroduceListRow(r);
            // Only new rows get this handler, so reused rows are never subscribed twice and
            // ticking a box refreshes the counters.
            view.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(IntroduceListRow.IsChecked))
                    UpdateSummary();
            };
            return view;
        }).ToList();
        ApplySearch();
    }

    private void ApplySearch()
    {
        var query = Search.Text.Trim();
        // An empty query binds the full list; otherwise a filtered copy, with the vendor code
        // matched ignoring case and GTIN and serial as plain substrings.
        Codes.ItemsSource = query.Length == 0
            ? _rows
            : _rows.Where(r => r.VendorCode.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                               || r.Gtin.Contains(query)
                               || r.Serial.Contains(query)).ToList();
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Counts cover all rows, not only those the search shows; this also re-enables the button
        // that OnIntroduce disabled.
        var notIntroduced = _rows.Count(r => r.State == IntroduceState.NotIntroduced);
        var sent = _rows.Count(r => r.State == IntroduceState.Sent);
        var introduced = _rows.Count(r => r.State == IntroduceState.Introduced);
        var chosen = _rows.Count(r => r.IsChecked);
        Summary.Text = $"Напечатаны и не введены в оборот: {notIntroduced} · отправлены: {sent} · введены сейчас: {introduced} · отмечено: {chosen}";
        IntroduceButton.IsEnabled = _rows.Any(r => r.IsChecked);
    }

    private void OnSearchChanged(object sender, EventArgs e)
    {
        // Text changes raised before loading are ignored; the Loaded handler applies the search
        // after the first reload.
        if (IsLoaded)
            ApplySearch();
    }

    private void OnCheckAll(object sender, RoutedEventArgs e) => SetChecked(true);

    private void OnUncheckAll(object sender, RoutedEventArgs e) => SetChecked(false);

    /// <summary>Отмечает только видимые строки — так отфильтровал и нажал «все».</summary>
    private void SetChecked(bool value)
    {
        // ItemsSource holds only rows matching the search, so hidden rows keep their ticks; rows
        // that cannot be checked are skipped.
        foreach (IntroduceListRow row in Codes.ItemsSource!)
            if (row.CanCheck)
                row.IsChecked = value;
        UpdateSummary();
    }

    // -- ввод в оборот --

    private async void OnIntroduce(object sender, RoutedEventArgs e)
    {
        // Taken from all rows, so ticked rows hidden by the current search are still sent.
        var ids = _rows.Where(r => r.IsChecked && r.CanCheck).Select(r => r.Id).ToList();
        if (ids.Count == 0)
            return;
        IntroduceButton.IsEnabled = false;
        try
        {
            Show("Проверяю коды и карточки товаров в Честном знаке… (КриптоПро может спросить PIN-код)", false);
            var drafts = await _introduce.PrepareAsync(_cabinetId, _connection, ids);
            await ReloadAsync();
            if (drafts.Count == 0)
            {
                Show("Отмеченные коды уже в обороте или ЧЗ ещё не отметил их нанесёнными.", error: true);
                return;
            }
            var answer = IntroduceWindow.Ask(drafts, _connection.Inn, _connection.Sandbox);
            // A cancelled dialog or one returning no drafts clears the status and sends nothing.
            if (answer == null || answer.Value.Drafts.Count == 0)
            {
                Show("", false);
                return;
            }
            Show("Отправляю документ ввода в оборот… (КриптоПро может спросить PIN-код)", false);
            await _introduce.SubmitAsync(_cabinetId, _connection, answer.Value.Drafts, answer.Value.Date);
            // Only codes from the submitted drafts are remembered, keeping them visible after the
            // next reload.
            _sentHere.UnionWith(answer.Value.Drafts.SelectMany(d => d.Codes.Select(c => c.Id)));
            await ReloadAsync();
        }
        catch (Exception ex) when (ex is CzApiException or CzSignException or MarkingException)
        {
            // Only these marking and signing errors are shown here; the return skips polling.
            Show(ex.Message, error: true);
            return;
        }
        finally
        {
            // Runs on every exit, including the early returns, restoring the button from the
            // current ticks.
            UpdateSummary();
        }
        // Reached only after a successful submit.
        await WatchAsync();
    }

    /// <summary>Спрашивает про отправленный документ до конца; закрытие окна отменяет ожидание.</summary>
    private async Task WatchAsync()
    {
        if (_watching)
            return;
        _watching = true;
        var started = DateTime.Now;
        var failed = new List<string>();
        try
        {
            while (!_closed.IsCancellationRequested)
            {
                var result = await _introduce.PollAsync(_cabinetId, _connection, _closed.Token);
                // Errors gather across polls and are deduplicated only when reported.
                failed.AddRange(result.Failed.Select(d => d.Errors));
                await ReloadAsync();
                // Zero pending means processing is over; rejections take priority over the
                // introduced count in the message.
                if (result.StillPending == 0)
                {
                    var introduced = _rows.Count(r => r.State == IntroduceState.Introduced);
                    if (failed.Count > 0)
                        Show("Честный знак отклонил документ:\n" + string.Join("\n", failed.Distinct()), error: true);
                    else if (introduced > 0)
                        Show($"Готово: в обороте {introduced}.");
                    else
                        Show("", false);
                    return;
                }
                // After 15 minutes the loop gives up; the next opening resumes it through the
                // Loaded handler.
                if (DateTime.Now - started > TimeSpan.FromMinutes(15))
                {
                    Show("Честный знак ещё обрабатывает документ — результат появится при следующем открытии.");
                    return;
                }
                Show("Честный знак проверяет документ…");
                // Polls every 3 seconds during the first minute, then every 10; closing the window
                // cancels the delay and the resulting OperationCanceledException is swallowed
                // below.
                await Task.Delay(TimeSpan.FromSeconds(DateTime.Now - started < TimeSpan.FromMinutes(1) ? 3 : 10), _closed.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is CzApiException or CzSignException)
        {
            Show("Результат пока не получен: " + ex.Message, error: true);
        }
        finally
        {
            // Cleared on every exit so a later submit can start polling again.
            _watching = false;
        }
    }

    private void Show(string text, bool error = false)
    {
        Status.Text = text;
        Status.Foreground = (System.Windows.Media.Brush)FindResource(error ? "ErrorBrush" : "MutedBrush");
    }
}
