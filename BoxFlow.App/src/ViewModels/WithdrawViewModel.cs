/*
 * Finds the user's sold FBS marking codes that are still in circulation and withdraws them through
 * Chestny Znak (CZ). Orders come either from the WB API or from an Excel archive. LoadAsync then
 * checks them in CZ, and ReloadAsync pulls the rows for the active cabinet and period into _all,
 * from which Fill builds the visible Rows and the counters. Withdrawal picks a place of activity
 * with ChooseModAsync, asks for confirmation, submits signed documents and then polls with
 * WatchAsync until CZ finishes. The CZ connection is read afresh from AppSettings by Connection on
 * each use, and _reloads and _watching keep overlapping reloads and watchers apart.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BoxFlow.App.Services;
using BoxFlow.App.Views;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Fias;
using BoxFlow.Core.Models;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http;
using System.Security.Cryptography;

namespace BoxFlow.App.ViewModels;

public partial class WithdrawViewModel : ObservableObject
{
    private readonly CabinetService _cabinets;
    private readonly WithdrawService _withdraw;
    private readonly ICzSigner _signer;
    private readonly FiasClient _fias;
    /// <summary>
    /// Every row for the current cabinet and period, unfiltered. Rows is a filtered copy rebuilt by
    /// Fill, and all the counters are taken from this list.
    /// </summary>
    private List<SoldCodeRow> _all = new();
    /// <summary>
    /// Set while WatchAsync is polling, so a second call (for example from RefreshAsync after a
    /// cabinet switch) returns at once instead of polling in parallel.
    /// </summary>
    private bool _watching;
    /// <summary>
    /// INN per certificate thumbprint, compared case-insensitively, so Connection enumerates
    /// certificates once per thumbprint. An empty string is cached too when no certificate matches.
    /// </summary>
    private readonly Dictionary<string, string> _certInn = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Строки таблицы — с учётом фильтра «только к выводу».</summary>
    public ObservableCollection<SoldCodeRow> Rows { get; } = new();

    /// <summary>
    /// The period defaults to the seven days before today, up to today.
    /// </summary>
    [ObservableProperty] private DateTime _dateFrom = DateTime.Today.AddDays(-7);
    [ObservableProperty] private DateTime _dateTo = DateTime.Today;
    [ObservableProperty] private bool _onlyToWithdraw;
    [ObservableProperty] private bool _isError;
    /// <summary>
    /// Notifies CanWithdraw, so the withdraw button is disabled during any operation that sets
    /// IsBusy.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanWithdraw))] private bool _isBusy;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _status =
        "Загрузите проданные FBS-заказы из WB (последние месяцы и архив) или Excel-архив из кабинета — " +
        "программа найдёт ваши коды, которые ещё в обороте, и выведет их.";
    /// <summary>
    /// Set only in Fill. It drives both the button caption and CanWithdraw.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WithdrawText), nameof(CanWithdraw))]
    private int _toWithdrawCount;
    /// <summary>
    /// Lets ImportExcelAsync set both dates without each setter starting its own reload.
    /// </summary>
    private bool _suppressReload;
    /// <summary>
    /// Numbers each ReloadAsync call; a call applies its result only while it is still the latest.
    /// </summary>
    private int _reloads;

    /// <summary>
    /// For example, with 5 codes to withdraw the caption ends with "(5)"; with none it has no
    /// number.
    /// </summary>
    public string WithdrawText => ToWithdrawCount > 0 ? $"Вывести из оборота ({ToWithdrawCount})" : "Вывести из оборота";
    public bool CanWithdraw => ToWithdrawCount > 0 && !IsBusy;

    public WithdrawViewModel(CabinetService cabinets, WithdrawService withdraw, ICzSigner signer, FiasClient fias)
    {
        _fias = fias;
        _cabinets = cabinets;
        _withdraw = withdraw;
        _signer = signer;
        // A cabinet switch runs RefreshAsync, which reloads the table and resumes watching
        // documents still pending for that cabinet.
        _cabinets.ActiveChanged += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Changing either date reloads the table unless _suppressReload is set. The call is not
    /// awaited, so a reload can overlap with one already running; only the one started last
    /// decides _all.
    /// </summary>
    partial void OnDateFromChanged(DateTime value) { if (!_suppressReload) ReloadAsync(); }
    partial void OnDateToChanged(DateTime value) { if (!_suppressReload) ReloadAsync(); }
    /// <summary>
    /// Toggling the filter only rebuilds Rows from _all; nothing is fetched.
    /// </summary>
    partial void OnOnlyToWithdrawChanged(bool value) => Fill();

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await ReloadAsync();

        // Прошлая сессия могла закончиться посреди ожидания: пока Честный знак обрабатывает документ,
        // сервис считает его отправленным и не ждёт. Если такое осталось — слушаем снова.
        var cabinet = _cabinets.Active;
        // Watching resumes only if CZ is connected and at least one pending document was sent to
        // the same environment (sandbox or not) as the current connection. showProgress is false,
        // so the resumed watch changes the status only when codes were withdrawn or rejected.
        if (cabinet is not null
            && Connection(cabinet.Id) is { } cz
            && (await _withdraw.ListPendingAsync(cabinet.Id)).Any(d => d.Sandbox == cz.Sandbox))
            await WatchAsync(cabinet.Id, cz, showProgress: false);
    }

    [RelayCommand]
    private async Task LoadFromWbAsync()
    {
        // Loading from WB needs both an active cabinet and its API token.
        if (_cabinets.Active is not { } cabinet || _cabinets.ActiveToken is not { } token)
        {
            Fail("Выберите кабинет WB.");
            return;
        }

        // Only the date parts are compared, so a period that starts and ends on the same day
        // passes.
        if (DateFrom.Date > DateTo.Date)
        {
            Fail("Начало периода позже конца.");
            return;
        }

        // The lambda returns a summary that LoadAsync puts in front of its later status lines. The
        // note about orders without a code is added only when that count is above zero.
        await LoadAsync(cabinet.Id, "Загружаю проданные FBS-заказы из WB…", async () =>
        {
            var result = await _withdraw.LoadFbsFromWbAsync(cabinet.Id, token, DateFrom, DateTo);
            return $"Из WB: проданных FBS-заказов с кодом {result.Total}, новых {result.Added}." +
                   (result.WithoutCode > 0
                       ? $" Без кода маркировки в WB: {result.WithoutCode} (товар без маркировки или КИЗ не указали при сборке)."
                       : "");
        });
    }

    [RelayCommand]
    private async Task ImportExcelAsync()
    {
        if (_cabinets.Active is not { } cabinet)
        {
            Fail("Выберите кабинет WB.");
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Архив сборочных заданий FBS из кабинета WB",
            Filter = "Excel (*.xlsx)|*.xlsx",
        };
        // Cancelling the dialog leaves the status and the data unchanged.
        if (dialog.ShowDialog() != true) return;

        await LoadAsync(cabinet.Id, "Читаю файл…", async () =>
        {
            var result = await _withdraw.ImportFbsExcelAsync(cabinet.Id, dialog.FileName);
            // The period moves to the file's range only when both ends are known; otherwise the
            // current dates stay.
            if (result.From is { } wbFrom && result.To is { } wbTo)
            {
                // На период из файла переключаемся без лишней перезагрузки — сразу продолжим проверку.
                _suppressReload = true;
                // With the flag set, the check and the final reload in LoadAsync use the file's
                // period, and the two setters start no reloads of their own.
                DateFrom = wbFrom;
                DateTo = wbTo;
                _suppressReload = false;
            }
            return $"Из файла: строк с КИЗ {result.Total}, новых {result.Added}.";
        });
    }

    /// <summary>Загружает заказы и сразу проверяет коды в Честном знаке.</summary>
    private async Task LoadAsync(int cabinetId, string progress, Func<Task<string>> load)
    {
        // IsBusy is cleared in finally, so the screen is re-enabled even when the load throws.
        IsBusy = true;
        try
        {
            Ok(progress);
            var loaded = await load();

            // Without a CZ connection the orders are still loaded and shown but not checked, and
            // the final status becomes an error asking the user to connect CZ.
            if (Connection(cabinetId) is { } cz)
            {
                Ok(loaded + " Проверяю коды в Честном знаке…");
                await _withdraw.CheckInCzAsync(cabinetId, cz, DateFrom, DateTo);
            }

            // The reload comes before the message, so ToWithdrawCount already reflects the states
            // just checked.
            await ReloadAsync();
            if (Connection(cabinetId) is null)
                Fail(loaded + " Чтобы проверить и вывести коды, подключите Честный знак: «Настройки» → «Честный знак».");
            else
                Ok(loaded + (ToWithdrawCount > 0 ? $" К выводу из оборота: {ToWithdrawCount}." : " Выводить нечего."));
        }
        catch (Exception e) when (e is Core.Wb.WbApiException or CzApiException or CzSignException
            or HttpRequestException or FormatException or IOException)
        {
            // Only the listed exception types become a status message. The table is still reloaded
            // so it shows whatever is stored at that point.
            Fail(e.Message);
            await ReloadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CheckInCzAsync()
    {
        // With no active cabinet the command does nothing and leaves the status as it was.
        if (_cabinets.Active is not { } cabinet) return;
        if (Connection(cabinet.Id) is not { } cz)
        {
            Fail("Подключите Честный знак: «Настройки» → блок «Честный знак» → сертификат УКЭП.");
            return;
        }

        IsBusy = true;
        try
        {
            Ok("Проверяю коды в Честном знаке…");
            // The service checks the codes for the current period; its return value is shown as
            // the number of codes checked.
            var count = await _withdraw.CheckInCzAsync(cabinet.Id, cz, DateFrom, DateTo);
            await ReloadAsync();
            Ok($"Проверено кодов: {count}. К выводу из оборота: {ToWithdrawCount}.");
        }
        catch (Exception e) when (e is CzApiException or CzSignException)
        {
            Fail("Проверка в ЧЗ не прошла: " + e.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task WithdrawAsync()
    {
        if (_cabinets.Active is not { } cabinet) return;
        if (Connection(cabinet.Id) is not { } cz)
        {
            Fail("Подключите Честный знак: «Настройки» → блок «Честный знак» → сертификат УКЭП.");
            return;
        }
        // Connection leaves the INN empty when the certificate is not in the store or the store
        // cannot be read. The submission call needs the INN, so the command stops here.
        if (cz.Inn.Length == 0)
        {
            Fail("Не удалось узнать ИНН из сертификата. Откройте «Настройки» → «Честный знак» и нажмите «Сохранить и проверить».");
            return;
        }

        // Codes are taken from _all rather than Rows, so the OnlyToWithdraw filter never changes
        // what is sent.
        var rows = _all.Where(r => r.State == SoldCodeState.ToWithdraw).ToList();
        if (rows.Count == 0) return;

        // The distinct product groups, with nulls skipped and case ignored, decide which places of
        // activity fit in ChooseModAsync.
        var groups = rows.Select(r => r.ProductGroup).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var chosen = await ChooseModAsync(cabinet.Id, cz, groups);
        if (chosen is null) return;
        // Counts distinct sale dates, the least number of documents because each day goes into its
        // own document. For example, 10 codes sold on 3 dates means at least 3 documents.
        var days = rows.Select(r => r.SaleDate!.Value.Date).Distinct().Count();
        var noFiscal = rows.Count(r => r.FiscalDocNumber is null);

        // The dialog defaults to No, so nothing is sent unless the user explicitly confirms.
        var answer = AppDialog.Show(
            $"Вывести из оборота кодов: {rows.Count}?\n\n" +
            $"Причина — дистанционная продажа, цена — из заказа WB, " +
            $"сумма {rows.Sum(r => r.Price):N2} ₽.\n" +
            $"Место деятельности: {chosen.Address}." +
            (noFiscal > 0 ? $"\nБез чека WB: {noFiscal} — для них дата продажи = дата заказа, без первичного документа." : "") +
            $"\nДокументов в ЧЗ: не меньше {days} (продажи разных дней — разными документами), " +
            "каждый подписывается УКЭП.",
            "Вывод из оборота", MessageBoxButton.YesNo, MessageBoxImage.Question, defaultResult: MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            Ok("Подписываю и отправляю в Честный знак…");
            // Only row ids are passed. The service re-checks the codes, so the result can be empty
            // even though rows were found.
            var docs = await _withdraw.SubmitAsync(cabinet.Id, cz, cz.Inn, rows.Select(r => r.Id).ToList(), chosen);
            // The reload runs before the result is inspected, so the table shows the new states in
            // either branch.
            await ReloadAsync();

            if (docs.Count == 0)
            {
                Fail("Нечего отправлять: после перепроверки в ЧЗ коды уже не в обороте или не ваши.");
                return;
            }

            Ok($"Отправлено документов: {docs.Count}, кодов: {docs.Sum(d => d.CodesCount)}. Честный знак проверяет…");
        }
        catch (Exception e) when (e is CzApiException or CzSignException or MarkingException)
        {
            Fail("Не отправлено: " + e.Message);
            await ReloadAsync();
            // After a failure no watch starts here. Documents that are still pending are picked up
            // by RefreshAsync later.
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Watching starts after IsBusy is cleared, so the screen stays usable while polling
        // continues.
        await WatchAsync(cabinet.Id, cz, showProgress: true);
    }

    /// <summary>Выбор места деятельности для вывода из оборота.</summary>
    private async Task<CzMod?> ChooseModAsync(int cabinetId, CzConnection c, IReadOnlyCollection<string> groups)
    {
        // IsBusy covers only the request for places; the dialogs that follow run with the screen
        // enabled.
        IsBusy = true;
        IReadOnlyList<CzMod> all;
        try
        {
            Ok("Получаю места деятельности из Честного знака…");
            all = await _withdraw.ListModsAsync(c);
        }
        catch (Exception e) when (e is CzApiException or CzSignException or HttpRequestException)
        {
            Fail("Не удалось получить места деятельности из Честного знака: " + e.Message);
            return null;
        }
        finally
        {
            IsBusy = false;
        }

        // Подходят места без списка групп или зарегистрированные на все группы товаров.
        var fitting = all.Where(m => m.ProductGroups.Count == 0 || groups.All(
            g => m.ProductGroups.Contains(g, StringComparer.OrdinalIgnoreCase))).ToList();

        if (fitting.Count == 0)
        {
            // Group names use CzProductGroup's display name and fall back to the raw group code.
            var names = string.Join(", ", groups.Select(g => CzProductGroup.Find(g)?.Name ?? g));
            var reason = all.Count == 0
                ? "В Честном знаке у вас пока нет ни одного места деятельности, поэтому он отклоняет вывод из оборота."
                : $"Места деятельности в Честном знаке есть, но ни одно не зарегистрировано для групп: {names}.";

            // ModWindow gets callbacks to add a place through the service and to list places
            // again. A null result means no place was added.
            var added = ModWindow.Ask(groups, reason, _fias,
                (fias, g) => _withdraw.AddModAsync(c, fias, null, g),
                () => _withdraw.ListModsAsync(c));
            if (added is null)
            {
                Fail("Место деятельности не добавлено — документ не отправлен. Без него Честный знак отклоняет вывод из оборота.");
                return null;
            }
            // Только что добавленное место запоминаем для следующих выводов.
            SaveChosen(cabinetId, c, added);
            return added;
        }
        // A single fitting place is used without asking and is not saved.
        if (fitting.Count == 1) return fitting[0];

        // With several fitting places, the one whose FIAS id matches the id remembered on the
        // connection is reused. The ids are compared case-insensitively.
        var remembered = fitting.FirstOrDefault(m =>
            string.Equals(m.FiasId, c.WithdrawFiasId, StringComparison.OrdinalIgnoreCase));
        if (remembered is not null) return remembered;

        // Otherwise the user is asked about each place in turn. The first Yes is saved and used;
        // refusing every place cancels the withdrawal.
        foreach (var m in fitting)
        {
            if (AppDialog.Show("В Честном знаке несколько мест деятельности. Выводить из оборота с этого?\n\n" +
                               m.Address, "Место деятельности",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, defaultResult: MessageBoxResult.No) != MessageBoxResult.Yes)
                continue;
            SaveChosen(cabinetId, c, m);
            return m;
        }

        Fail("Место деятельности не выбрано — документ не отправлен.");
        return null;
    }

    /// <summary>Запоминает место деятельности на будущее.</summary>
    private void SaveChosen(int cabinetId, CzConnection c, CzMod m)
    {
        // Loads the settings fresh and writes back only WithdrawFiasId. If the cabinet has no
        // saved CZ entry, nothing is persisted.
        var settings = AppSettings.Load();
        if (settings.ChestnyZnak.GetValueOrDefault(cabinetId) is { } conn)
        {
            conn.WithdrawFiasId = m.FiasId;
            settings.Save();
        }
        // И в открытом подключении — иначе следующая пачка пойдёт с прежним местом без вопросов.
        c.WithdrawFiasId = m.FiasId;
    }

    /// <summary>
    /// Ждать ответа в открытом окне, но это не обязательно: можно закрыть и вернуться — на выбранном
    /// кабинете статус донайдётся снова.
    /// </summary>
    private async Task WatchAsync(int cabinetId, CzConnection c, bool showProgress)
    {
        // Only one watch runs at a time; a second call returns at once.
        if (_watching) return;
        _watching = true;
        try
        {
            // The start time drives both the 15-minute limit and the polling interval.
            var started = DateTime.Now;
            var withdrawn = 0;
            var failed = new List<MarkingDocument>();

            while (true)
            {
                WithdrawPollResult r;
                try
                {
                    r = await _withdraw.PollAsync(cabinetId, c);
                }
                catch (Exception e) when (e is CzApiException or CzSignException)
                {
                    Fail("Результат вывода из оборота пока не получен: " + e.Message + " Проверим при следующем открытии раздела.");
                    return;
                }

                // Each poll adds its counts to the running totals that the final message reports.
                withdrawn += r.Withdrawn;
                failed.AddRange(r.Failed);
                // The table is reloaded only when a poll reports withdrawn or rejected codes.
                if (r.Withdrawn > 0 || r.Failed.Count > 0)
                    await ReloadAsync();

                // Once nothing is pending, the run ends. Any rejection makes the status an error
                // that lists each rejected document's errors; otherwise a success message appears
                // if codes were withdrawn or progress was requested.
                if (r.StillPending == 0)
                {
                    var message = $"Выведено из оборота кодов: {withdrawn}." +
                                  (failed.Count > 0 ? "\nЧестный знак отклонил:\n" + string.Join("\n", failed.Select(d => d.Errors)) : "");
                    if (failed.Count > 0) Fail(message);
                    else if (withdrawn > 0 || showProgress) Ok(message);
                    // The upgrade offer appears only when codes were withdrawn and nothing was
                    // rejected.
                    if (failed.Count == 0 && withdrawn > 0)
                        Edition.OfferAfterSuccess(
                            "Коды выведены из оборота. В полной версии FBS собирается сканом: стикер WB печатается сам, код ЧЗ уходит в WB как КИЗ.",
                            "fbs");
                    return;
                }

                // After 15 minutes the watch stops, and the remaining documents stay pending for
                // the next RefreshAsync.
                if (DateTime.Now - started > TimeSpan.FromMinutes(15))
                {
                    Ok($"Честный знак ещё обрабатывает документы (выведено {withdrawn}). Проверим при следующем открытии раздела.");
                    return;
                }

                if (showProgress)
                    Ok($"Честный знак проверяет документы… Выведено кодов: {withdrawn}.");
                // Polls every 3 seconds during the first minute and every 10 seconds after that.
                // For example, at 40 s the next poll is 3 s away; at 2 min it is 10 s away.
                await Task.Delay(TimeSpan.FromSeconds(DateTime.Now - started < TimeSpan.FromMinutes(1) ? 3 : 10));
            }
        }
        finally
        {
            // Cleared in finally, so early returns and exceptions still let a later watch start.
            _watching = false;
        }
    }

    private async Task ReloadAsync()
    {
        // The number is taken before any await. For example, if reload 3 is still waiting when
        // reload 4 starts, reload 3 discards its result at the check below.
        var reload = ++_reloads;
        // With no active cabinet the table is emptied at once.
        if (_cabinets.Active is not { } cabinet)
        {
            _all = new List<SoldCodeRow>();
            Fill();
            return;
        }

        // The connection's INN is passed, or an empty string when CZ is not connected.
        var inn = Connection(cabinet.Id)?.Inn ?? "";
        var all = await _withdraw.ListAsync(cabinet.Id, DateFrom, DateTo, inn);
        // A reload overtaken by a newer one (another period or cabinet) leaves the table to it.
        if (reload != _reloads) return;
        _all = all;
        Fill();
    }

    private void Fill()
    {
        Rows.Clear();
        // Rows holds either every row or only the rows to withdraw, depending on the filter.
        foreach (var row in _all.Where(r => !OnlyToWithdraw || r.State == SoldCodeState.ToWithdraw))
            Rows.Add(row);

        // Always counted over all of _all, so the filter never changes the count or the button.
        ToWithdrawCount = _all.Count(r => r.State == SoldCodeState.ToWithdraw);

        // Withdrawn adds Withdrawn and WithdrawnSelf together. The not-checked and returns parts
        // appear only when their counts are above zero.
        Summary = _all.Count == 0
            ? "За период FBS-продаж нет — загрузите их из WB или Excel-архивом сборочных заданий."
            : $"Операций: {_all.Count} · к выводу: {ToWithdrawCount} · выведено: {Count(SoldCodeState.Withdrawn) + Count(SoldCodeState.WithdrawnSelf)} · отправлено: {Count(SoldCodeState.Submitted)} · не ваши: {Count(SoldCodeState.NotOurs)}" +
              (Count(SoldCodeState.NotChecked) > 0 ? $" · не проверены в ЧЗ: {Count(SoldCodeState.NotChecked)}" : "") +
              (Count(SoldCodeState.Returned) > 0 ? $" · возвраты: {Count(SoldCodeState.Returned)}" : "");
    }

    private int Count(SoldCodeState s) => _all.Count(r => r.State == s);

    private CzConnection? Connection(int cabinetId)
    {
        // A cabinet counts as connected only if its settings entry exists and names a certificate
        // thumbprint.
        if (AppSettings.Load().ChestnyZnak.GetValueOrDefault(cabinetId) is not { } c
            || string.IsNullOrEmpty(c.CertThumbprint))
            return null;

        // An empty saved INN is filled from the certificate store. A failure while reading the
        // store yields an empty INN that is not cached, so the next call tries again.
        if (c.Inn.Length == 0)
        {
            // ИНН берётся из сертификата в хранилище — только для отображения и сравнения, ключ не требуется.
            if (!_certInn.TryGetValue(c.CertThumbprint, out var inn))
            {
                try
                {
                    inn = _signer.ListCertificates()
                        .FirstOrDefault(x => string.Equals(x.Thumbprint, c.CertThumbprint, StringComparison.OrdinalIgnoreCase))?.Inn
                        ?? "";
                    _certInn[c.CertThumbprint] = inn;
                }
                catch (Exception e) when (e is CzSignException or CryptographicException)
                {
                    inn = "";
                }
            }
            // The INN is set on the loaded object and is not saved here, so later loads repeat the
            // lookup, answered from _certInn.
            c.Inn = inn;
        }
        return c;
    }

    /// <summary>
    /// Every status update goes through Ok or Fail, so IsError always matches the latest text.
    /// </summary>
    private void Ok(string text) { IsError = false; Status = text; }
    private void Fail(string text) { IsError = true; Status = text; }
}
