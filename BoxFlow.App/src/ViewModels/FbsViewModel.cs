/*
 * Runs the FBS screen. It reads orders and supplies from the local store into bound collections,
 * and a WB refresh runs in the background when the cabinet changes, every 10 minutes and on
 * demand. Scanner input is turned into moves to assembly, sticker printing and "collected" marks.
 * Scans go through a queue that handles them one at a time, and actions go through Busy, which
 * refuses overlapping actions and then applies list reloads that were put off during scanning.
 * List reads share one semaphore, and _loading mutes the selection handlers while collections are
 * rebuilt. An undo stack and a list of printed but not yet verified stickers carry state from one
 * scan to the next.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BoxFlow.App.Labels;
using BoxFlow.App.Services;
using BoxFlow.App.Views;
using BoxFlow.Core.Fbo;
using BoxFlow.Core.Fbs;
using BoxFlow.Core.Models;
using BoxFlow.Core.Storage;
using BoxFlow.Core.Wb;
using BoxFlow.Data;

namespace BoxFlow.App.ViewModels;

/// <summary>Состояние программы от скана: пустое — по умолчанию, ок/ошибка — подсветка.</summary>
public enum ScanState { None, Ok, Error }

public partial class FbsViewModel : ObservableObject
{
    // Вкладки — в том же порядке, что в TabItem.
    public const int TabNew = 0;
    /// <summary>
    /// The tab indexes are compared against SelectedTab, so they must stay in step with the order
    /// of the tabs in the view.
    /// </summary>
    public const int TabAssembly = 1;
    public const int TabDelivery = 2;
    public const int TabCancelled = 3;
    /// <summary>
    /// The injected services are used directly by every command; this view model holds no other
    /// reference to the store or to WB.
    /// </summary>
    private readonly FbsService _service;
    private readonly CabinetService _cabinets;
    private readonly LabelTemplateService _templates;
    private readonly MarkingService _marking;
    private readonly ProductLabelPrinting _printing;

    // Обновление из WB идёт фоном раз в 10 минут, не мешая сканировать и собирать.
    private readonly System.Windows.Threading.DispatcherTimer _autoRefresh;
    /// <summary>
    /// This is true while collections and selections are being rebuilt in code. The
    /// OnSelectedSupplyChanged, OnSelectedDeliveredChanged and OnSelectedWarehouseChanged handlers
    /// check it, so restoring a selection by id does not start a second load or overwrite the saved
    /// warehouse.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private bool _hasCabinet;

    /// <summary>Что-то грузится или проверяется. Колёсико видит И обновление из WB, И действия —
    /// иначе казалось, что «ничего не делается», хотя программа просто занята.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowBusyBar))]
    private bool _isBusy;

    /// <summary>Идёт обновление из WB — только оно даёт «Останов обновления».</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowBusyBar))]
    private bool _isSyncing;
    /// <summary>
    /// Holds one of the Tab constants. Changing it clears the scan message and LastOrder, and it
    /// decides whether a product scan moves an order to assembly or collects it.
    /// </summary>
    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private string _syncStatus = "";

    /// <summary>
    /// The view shows the busy bar for an action or a refresh, and both source properties raise a
    /// change for it.
    /// </summary>
    public bool ShowBusyBar => IsBusy || IsSyncing;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMissing))]
    private string _missingNote = "";

    /// <summary>
    /// Derived from MissingNote, which ReloadAllCoreAsync fills only when the store reports orders
    /// that could not be found.
    /// </summary>
    public bool HasMissing => MissingNote.Length > 0;
    [ObservableProperty] private string _missingButton = "";
    [ObservableProperty] private string _lastRefresh = "";
    [ObservableProperty] private string _tokenProblem = "";
    [ObservableProperty] private string _scanText = "";
    [ObservableProperty] private string _scanMessage = "";
    [ObservableProperty] private string _newHeader = "Новые";
    [ObservableProperty] private string _assemblyHeader = "На сборке";
    [ObservableProperty] private string _cancelledHeader = "Отменённые";

    /// <summary>
    /// Each ShowMessage call sets this alongside ScanMessage; Error is also what ShowError uses,
    /// together with a sound.
    /// </summary>
    [ObservableProperty]
    private ScanState _scanState;
    [ObservableProperty] private ScanCard? _scanCard;
    [ObservableProperty] private int _newCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLastOrder))]
    private FbsOrderRow? _lastOrder;
    [ObservableProperty] private FbsSupplyView? _selectedSupply;

    public event Action? FocusScanRequested;
    [ObservableProperty] private FbsSupplyView? _selectedDelivered;

    public bool HasLastOrder => LastOrder != null;
    [ObservableProperty] private string _assemblyTotals = "";
    [ObservableProperty] private FbsAssemblyGroup? _selectedAssemblyGroup;
    [ObservableProperty] private bool _askKiz;
    [ObservableProperty] private bool _printOnNewScan;
    [ObservableProperty] private bool _labelsWithMarking;

    /// <summary>Проверять стикер: после печати заказ считается собранным, только когда отсканирован его стикер.</summary>
    [ObservableProperty] private bool _verifySticker;
    [ObservableProperty] private FbsWarehouseView? _selectedWarehouse;
    [ObservableProperty] private bool _hasSeveralWarehouses;
    [ObservableProperty] private FbsSupplyView? _selectedTarget;

    /// <summary>
    /// Id 0 is the "all warehouses" sentinel. WarehouseFilter turns it into null, so no filtering
    /// happens, and LoadWarehousesAsync falls back to it when a saved id is no longer listed.
    /// </summary>
    private static readonly FbsWarehouseView AllWarehouses = new(0, "Все склады");
    /// <summary>Программа не знает, в какую поставку идут новые заказы, — авто: её создаст WB.</summary>
    private static readonly FbsSupplyView AutoTarget = new(-1, "", "Автоматически: своя поставка на склад и габарит", "", 0, DateTime.MinValue, null, 0, 0, 0, false);
    public bool IsSandbox => WbMarketplaceClient.IsSandbox;

    public ObservableCollection<FbsWarehouseView> Warehouses { get; } = new();
    public ObservableCollection<FbsSupplyView> TargetSupplies { get; } = new();

    public BulkObservableCollection<FbsNewGroup> NewOrders { get; } = new();
    public ObservableCollection<FbsSupplyView> OpenSupplies { get; } = new();
    public BulkObservableCollection<FbsOrderRow> AssemblyOrders { get; } = new();
    public BulkObservableCollection<FbsAssemblyGroup> AssemblyGroups { get; } = new();
    /// <summary>Развёрнутые группы — переживают перезагрузку списка.</summary>
    private readonly HashSet<string> _expanded = new();
    public ObservableCollection<FbsSupplyView> DeliveredSupplies { get; } = new();
    public BulkObservableCollection<FbsOrderRow> DeliveredOrders { get; } = new();
    public BulkObservableCollection<FbsOrderRow> CancelledOrders { get; } = new();

    /// <summary>
    /// This is computed, so every change of _awaitingSticker or SelectedTab calls OnPropertyChanged
    /// for it by hand. A pending sticker check outranks the tab-based hint.
    /// </summary>
    public string ScanHint => _awaitingSticker.Count > 0
        ? "Наклейте стикер и отсканируйте его"
        : SelectedTab == TabNew
            ? "Сканируйте товар — заказ уйдёт на сборку"
            : "Сканируйте товар — напечатается стикер заказа";

    /// <summary>
    /// Only positive ids filter. For example, AllWarehouses (Id 0) yields null, so the service gets
    /// no warehouse filter, while a real warehouse passes its own id.
    /// </summary>
    private long? WarehouseFilter => SelectedWarehouse is { Id: > 0 } w ? w.Id : null;
    /// <summary>
    /// AutoTarget carries Id -1 and therefore yields null, so MoveToAssemblyAsync receives no
    /// target supply; any real open supply passes its id.
    /// </summary>
    private int? TargetSupplyId => SelectedTarget is { Id: > 0 } s ? s.Id : null;

    /// <summary>
    /// This belongs to the current refresh only. RunSyncAsync clears it in finally only if it still
    /// refers to that run's source, so a newer run's source is never dropped.
    /// </summary>
    private CancellationTokenSource? _syncCts;
    /// <summary>
    /// _syncTask covers the whole run, including the sticker prefetch. _syncMainTask completes as
    /// soon as the orders are in the lists, which is the point scans wait for.
    /// </summary>
    private Task? _syncTask;
    private Task? _syncMainTask;

    /// <summary>Последний запрос к WB — чтобы сканы подряд не долбили API впустую.</summary>
    private DateTime _lastWbRefresh = DateTime.MinValue;

    // Сканы обрабатываются строго по очереди, по одному.
    private readonly Queue<string> _scanQueue = new();
    // Общий замок всех чтений списков из базы.
    private readonly SemaphoreSlim _reloadGate = new(1, 1);
    // Что собрано за этот запуск — для «Отменить последний скан»; флаг — был ли сохранён КИЗ.
    private readonly Stack<(long Id, bool HadKiz)> _undo = new();
    // Напечатанные стикеры, которые ещё надо отсканировать, — до этого заказ не отмечается собранным.
    private readonly List<(FbsOrderView Order, bool HadKiz)> _awaitingSticker = new();

    /// <summary>
    /// Filled by AddCancelledAlert from _cancelledLines. It stays until the operator dismisses it
    /// or the cabinet changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCancelledAlert))]
    private string _cancelledAlert = "";
    public bool HasCancelledAlert => CancelledAlert.Length > 0;

    /// <summary>
    /// Lines from cancelled orders build up across refreshes, so a second refresh adds to the alert
    /// instead of replacing it.
    /// </summary>
    private readonly List<string> _cancelledLines = new();

    public FbsViewModel(FbsService service, CabinetService cabinets, LabelTemplateService templates,
        MarkingService marking, ProductLabelPrinting printing)
    {
        _service = service;
        _cabinets = cabinets;
        _templates = templates;
        _marking = marking;
        _printing = printing;
        // Settings are written into the backing fields, not the properties. That skips the
        // generated On...Changed handlers, so loading neither saves the settings back nor finishes
        // pending stickers.
        var settings = AppSettings.Load();
        _labelsWithMarking = settings.FbsLabelsWithMarking;
        _askKiz = settings.FbsAskKiz;
        _printOnNewScan = settings.FbsPrintOnNewScan;
        _verifySticker = settings.FbsVerifySticker;
        // The lambda is async void by nature. OnCabinetChangedAsync resets all per-cabinet state
        // and starts a full refresh.
        _cabinets.ActiveChanged += async (_, _) => await OnCabinetChangedAsync();
        // A DispatcherTimer ticks on the UI thread, so the refresh it starts touches the bound
        // properties without marshalling.
        _autoRefresh = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        _autoRefresh.Tick += (_, _) =>
        {
            // Ticks are skipped while there is no cabinet or the token was rejected; quiet mode
            // posts no message over the operator's scans.
            if (HasCabinet && TokenProblem.Length == 0) _ = StartSync(true);
        };
        _autoRefresh.Start();
        // The initial load starts without being awaited, because constructors cannot await. It
        // runs the same path as a cabinet switch.
        _ = OnCabinetChangedAsync();
    }

    /// <summary>Проверку стикеров выключили — непроверенные заказы отмечаются собранными без скана стикера.</summary>
    private async Task FinishAwaitingWithoutCheckAsync(int count)
    {
        // The loop works on a snapshot of the list. Each order is pushed onto _undo with its KIZ
        // flag, so UndoLastCollectAsync can still offer to delete the code. The count is passed in
        // because the list is cleared before the message is built.
        foreach (var (order, kizSaved) in _awaitingSticker.ToList())
        {
            await _service.SetCollectedAsync(order.Id, true);
            _undo.Push((order.Id, kizSaved));
        }
        ClearAwaiting();
        await ReloadAssemblyAsync();
        ShowMessage($"Проверка стикеров выключена. Непроверенные ({count}) отмечены собранными.", ScanState.Ok);
    }

    private async Task OnCabinetChangedAsync()
    {
        // Waiting for the running refresh first means the old cabinet's run has finished before
        // queued scans, undo history and selections are reset.
        await CancelSyncAsync();
        _scanQueue.Clear();
        HasCabinet = _cabinets.Active != null;
        TokenProblem = "";
        _lastWbRefresh = DateTime.MinValue;
        // Selections are nulled under _loading, so the change handlers neither load lists nor save
        // a warehouse choice for the new cabinet.
        _loading = true;
        SelectedWarehouse = null;
        SelectedTarget = null;
        _loading = false;
        _undo.Clear();
        ClearAwaiting();
        _cancelledLines.Clear();
        CancelledAlert = "";
        ShowMessage("", ScanState.None);
        LastOrder = null;
        LastRefresh = "";
        await ReloadAllAsync();
        // A full refresh runs only when a cabinet exists. ReloadAllAsync has already shown
        // whatever the store holds.
        if (HasCabinet) _ = StartSync(true, full: true);
    }

    [RelayCommand]
    private void Refresh() => _ = StartSync(false, full: true);

    [RelayCommand]
    private void StopSync()
    {
        // Cancelling makes RunSyncAsync swallow the OperationCanceledException and reset IsSyncing
        // and SyncStatus in its finally. Data stored before cancellation stays.
        if (_syncCts == null) return;
        _syncCts.Cancel();
        ShowMessage("Обновление из WB остановлено. Уже загруженное сохранено; следующее обновление — через 10 минут или по кнопке «Обновить».",
            ScanState.None);
    }

    /// <summary>Поиск заказов открытых поставок во всей истории WB за 3 месяца.</summary>
    [RelayCommand]
    private void SearchMissing()
    {
        // While a refresh runs, StartSync would return the running task and drop the searchMissing
        // flag, so the search is refused here instead.
        if (_syncTask is { IsCompleted: false })
        {
            ShowError("Сейчас идёт обновление из WB. Нажмите ещё раз, когда полоска сверху исчезнет.");
            return;
        }
        ShowMessage("Ищу заказы поставок в истории WB за 3 месяца — это может занять несколько минут. Собирать можно.", ScanState.None);
        _ = StartSync(false, searchMissing: true);
    }

    /// <summary>Запустить обновление из WB фоном. Возвращает задачу основной загрузки заказов.</summary>
    private Task StartSync(bool quiet, bool searchMissing = false, bool full = false)
    {
        // A second request joins the running refresh and returns its main task, so WaitForWbAsync
        // callers wait on the load already in progress.
        if (_syncTask is { IsCompleted: false })
        {
            if (!quiet)
                ShowMessage("Обновление из WB уже идёт. Сканировать и собирать можно — оно не мешает.", ScanState.None);
            return _syncMainTask ?? Task.CompletedTask;
        }
        // With no cabinet or token, the returned task is already complete; WaitForWbAsync then
        // reports true and its caller simply searches again.
        if (_cabinets.Active is not { } cabinet || _cabinets.ActiveToken is not { } token)
            return Task.CompletedTask;

        // The fields are assigned before RunSyncAsync is called. That call runs synchronously up
        // to its first await, setting IsSyncing and _lastWbRefresh before StartSync returns.
        var cts = new CancellationTokenSource();
        var main = new TaskCompletionSource();
        _syncCts = cts;
        _syncMainTask = main.Task;
        _syncTask = RunSyncAsync(cabinet.Id, token, quiet, searchMissing, full, main, cts);
        return main.Task;
    }

    /// <summary>
    /// Cancel first, then await, so the caller continues only after the run's finally has reset the
    /// sync state.
    /// </summary>
    private async Task CancelSyncAsync()
    {
        var task = _syncTask;
        if (task == null || task.IsCompleted) return;
        _syncCts?.Cancel();
        await task;
    }

    /// <summary>
    /// Одно обновление из WB: заказы — в списки (на этом main завершается, ждущий скан идёт дальше),
    /// стикеры — после. Ход — в SyncStatus, ошибки — в журнал FBS.
    /// </summary>
    private async Task RunSyncAsync(int cabinetId, string token, bool quiet, bool searchMissing, bool full,
        TaskCompletionSource main, CancellationTokenSource cts)
    {
        // IsSyncing drives the busy bar and StillSyncingNote until the finally block clears it.
        IsSyncing = true;
        // Stamped before the request, so a failing WB is not asked again on every scan.
        _lastWbRefresh = DateTime.Now;
        // A Progress created here posts each status string back through the captured UI context.
        var progress = new Progress<string>(s => SyncStatus = s);
        try
        {
            // Any successful call clears TokenProblem, which lets the auto-refresh ticks resume.
            var result = await _service.RefreshAsync(cabinetId, token, progress, searchMissing, cts.Token, full);
            TokenProblem = "";
            LastRefresh = $"Обновлено в {DateTime.Now:HH:mm}";
            // Orders WB cancelled after they reached assembly raise an alert with a sound, because
            // they must not be shipped.
            if (result.CancelledInAssembly.Count > 0) AddCancelledAlert(result.CancelledInAssembly);
            if (!quiet)
                ShowMessage($"Обновлено из WB: новых заказов {result.NewTotal}, из них пришло сейчас {result.NewAdded}.", ScanState.None);
            // If a scan or action is in progress, the reload is only flagged and runs later. Scan
            // lookups read the store directly, so they already see the new orders.
            await ReloadWhenIdleAsync(false);
            // Completing main here releases scans waiting in WaitForWbAsync, before the slower
            // sticker prefetch.
            main.TrySetResult();
            // Orders are on screen; stickers for the assembly tab may come after.
            await _service.PrefetchStickersAsync(cabinetId, token, progress, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (WbApiException ex) when (ex.Status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            // The auto-refresh skips its ticks until the token is fixed.
            TokenProblem = ex.Message;
        }
        catch (Exception ex) when (ex is WbApiException or HttpRequestException or TaskCanceledException)
        {
            // Network and WB errors always go to the FBS log. They reach the screen only for runs
            // the operator asked for.
            AppLog.Fbs("  " + ErrorText(ex));
            if (!quiet) ShowError(ErrorText(ex));
        }
        finally
        {
            // TrySetResult runs again here so waiters are released on failure or cancellation too;
            // on a completed source it does nothing.
            main.TrySetResult();
            IsSyncing = false;
            SyncStatus = "";
            if (_syncCts == cts) _syncCts = null;
        }
    }

    /// <summary>Дождаться свежих заказов из WB, но не дольше 20 с. true — загрузка успела закончиться.</summary>
    private async Task<bool> WaitForWbAsync()
    {
        // There are three cases. If a refresh is running, wait for its main task. If the last
        // refresh started under 15 s ago, return false without asking WB. Otherwise start a quiet
        // full refresh.
        Task main;
        if (_syncTask is { IsCompleted: false })
            main = _syncMainTask ?? Task.CompletedTask;
        else
        {
            // For example, with a refresh stamped 10 s ago, a second unknown barcode returns false
            // at once, and the caller reports "not found" without another request.
            if (DateTime.Now - _lastWbRefresh < TimeSpan.FromSeconds(15)) return false;
            main = StartSync(true, full: true);
        }
        if (!main.IsCompleted)
            ShowMessage("Товара нет среди заказов — проверяю WB…", ScanState.None);
        // True only if the load finished within 20 s. On timeout the refresh keeps running and the
        // caller reports "not found", adding StillSyncingNote.
        return await Task.WhenAny(main, Task.Delay(TimeSpan.FromSeconds(20))) == main;
    }

    private void AddCancelledAlert(IEnumerable<FbsOrderView> orders)
    {
        // Trim removes the trailing space left when an order has no sticker number.
        _cancelledLines.AddRange(orders.Select(o => (Describe(o) + " — стикер " + o.StickerNumber).Trim()));
        // Only ten lines are shown. With 13 collected lines, the first ten are joined and "и ещё
        // 3" is appended, while the count in the text stays 13.
        var shown = string.Join(";  ", _cancelledLines.Take(10))
                    + (_cancelledLines.Count > 10 ? $"  и ещё {_cancelledLines.Count - 10}" : "");
        CancelledAlert = $"Покупатели отменили заказы, которые уже на сборке ({_cancelledLines.Count}): {shown}. "
                         + "Не отправляйте их: снимите стикер и верните товар на полку.";
        ScanSounds.Error();
    }

    /// <summary>Закрыть предупреждение «Покупатели отменили…» — после того как оператор его увидел.</summary>
    [RelayCommand]
    private void DismissCancelledAlert()
    {
        // Clearing _cancelledLines means the next cancellations start a fresh alert, and focus
        // returns to the scan box.
        _cancelledLines.Clear();
        CancelledAlert = "";
        FocusScanRequested?.Invoke();
    }

    /// <summary>Перейти во вкладку «Отменённые» и убрать полоску — список там сам покажет, что отменено.</summary>
    [RelayCommand]
    private void ShowCancelled()
    {
        DismissCancelledAlert();
        SelectedTab = TabCancelled;
    }

    /// <summary>Пустой результат поиска по штрихкоду — стоит ли дописать про фоновое обновление.</summary>
    private string StillSyncingNote => IsSyncing
        ? " Обновление из WB ещё идёт — если заказ только что пришёл, отсканируйте ещё раз, когда полоска сверху исчезнет."
        : "";

    /// <summary>Отметить/снять все заказы во вкладке «Новые».</summary>
    [RelayCommand]
    private void CheckAll()
    {
        // If any group is unchecked, all become checked; only when every group is already checked
        // are they all unchecked.
        var anyUnchecked = NewOrders.Any(o => !o.IsChecked);
        foreach (var row in NewOrders) row.IsChecked = anyUnchecked;
    }

    /// <summary>Отправить на сборку отмеченные галочкой — такими собирают партиями, а не по одному.</summary>
    [RelayCommand]
    private Task MoveCheckedAsync()
    {
        // Each checked group contributes all its order ids, so one ticked product with 3 orders
        // moves 3 orders.
        var ids = NewOrders.Where(g => g.IsChecked).SelectMany(g => g.OrderIds).ToList();
        if (ids.Count == 0)
        {
            ShowError("Отметьте заказы галочками или нажмите «Все на сборку».");
            return Task.CompletedTask;
        }
        return MoveAsync(ids);
    }

    [RelayCommand]
    private Task MoveAllAsync() => MoveAsync(NewOrders.SelectMany(g => g.OrderIds).ToList());

    /// <summary>
    /// Both move commands end up here; an empty list means nothing is in "New".
    /// </summary>
    private async Task MoveAsync(List<long> ids)
    {
        if (ids.Count == 0)
        {
            ShowError("Новых заказов нет. Нажмите «Обновить».");
            return;
        }

        // Confirm defaults to No, because WB cannot move an order back to "New".
        if (!Confirm($"Отправить на сборку заказов: {ids.Count}?\n\n" +
                     "В WB они перейдут в «На сборке». Вернуть заказ в «Новые» WB не позволяет — только отменить.",
                     "На сборку", MessageBoxImage.Question))
            return;

        // Busy provides the cabinet id and token and refuses to run while another action holds
        // IsBusy.
        await Busy(async (cabinetId, token) =>
        {
            var r = await _service.MoveToAssemblyAsync(cabinetId, token, ids, TargetSupplyId);
            await ReloadAllAsync();
            // The message turns into an error when some orders landed outside the chosen supply,
            // which NotInTargetNote explains.
            ShowMessage($"На сборку отправлено: {r.Moved}. Поставка: {string.Join(", ", r.Supplies)}." +
                        NotInTargetNote(r) +
                        " Теперь во вкладке «На сборке» сканируйте товары — стикеры будут печататься сами.",
                r.NotInTarget > 0 ? ScanState.Error : ScanState.Ok);
        });
    }

    /// <summary>Напечатать этикетки отмеченных товаров.</summary>
    [RelayCommand]
    private async Task PrintCheckedLabelsAsync()
    {
        // Without an active cabinet the command does nothing and shows no message.
        var cabinet = _cabinets.Active;
        if (cabinet == null) return;

        var groups = NewOrders.Where(g => g.IsChecked).ToList();
        if (groups.Count == 0)
        {
            ShowError("Отметьте галочками заказы, для которых нужны этикетки (или «Отметить все»).");
            return;
        }

        // Products are matched by the barcode of each checked group; a group with no product is
        // listed by article and size instead of being printed.
        var map = await _templates.GetProductsByBarcodeAsync(cabinet.Id);
        var items = new List<LabelPrintItem>();
        var unknown = new List<string>();
        foreach (var g in groups)
        {
            // One print item per group, with the group's count as the number of labels and its
            // order ids attached.
            if (map.TryGetValue(g.Barcode, out var product))
                items.Add(new LabelPrintItem(product, g.Count, g.OrderIds.ToList()));
            else
                unknown.Add($"{g.Article} {g.TechSize}".Trim());
        }
        if (items.Count == 0)
        {
            ShowError("Этих товаров нет в номенклатуре — обновите её в разделе «Номенклатура».");
            return;
        }

        var templates = await _templates.ListAsync();
        var subjects = await _templates.GetSubjectsAsync();
        var resolver = new LabelResolver(templates, subjects);
        var settings = AppSettings.Load();
        // Template choice order: a default template whose marking flag matches LabelsWithMarking,
        // then any default, then the first template.
        var outcome = await _printing.PrintAsync(cabinet.Id, items, resolver,
            templates.FirstOrDefault(t => t.IsDefault && t.HasMarking == LabelsWithMarking)
            ?? templates.FirstOrDefault(t => t.IsDefault) ?? templates.FirstOrDefault(),
            settings.LabelsByCategory, LabelsWithMarking, "Этикетки товаров FBS");
        // At most five unknown products are named in the tail.
        var tail = unknown.Count > 0 ? " Нет в номенклатуре, не напечатаны: " + string.Join(", ", unknown.Take(5)) + "." : "";
        if (outcome.Message.Length > 0 || tail.Length > 0)
        {
            // If any product was skipped, the result is shown as an error even when printing
            // itself succeeded.
            if (outcome.IsError || tail.Length > 0) ShowError(outcome.Message + tail);
            else ShowMessage(outcome.Message, ScanState.Ok);
        }
    }

    /// <summary>Лист подбора: всё, что сейчас лежит в «Новых», — Excel со штрихкодами и названиями.</summary>
    [RelayCommand]
    private async Task ExportPickListAsync()
    {
        var cabinet = _cabinets.Active;
        if (cabinet == null) return;

        // Отмеченные галочками — только они.
        // Если галочек нет — лист подбора как обычно, по всем новым.
        var selectedIds = NewOrders.Where(g => g.IsChecked).SelectMany(g => g.OrderIds).ToList();
        // Null instead of an empty list asks for every new order; the warehouse filter applies
        // either way.
        var lines = await _service.GetPickListAsync(cabinet.Id, selectedIds.Count > 0 ? selectedIds : null, WarehouseFilter);
        if (lines.Count == 0) { ShowError("Новых заказов нет."); return; }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Лист подбора",
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"Лист подбора {DateTime.Now:dd.MM.yyyy HH-mm}.xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };
        // Closing the save dialog cancels the export silently.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Only WbBoxFileException is turned into a message here; other exceptions from writing
            // propagate.
            FbsPickListFile.Write(dialog.FileName, lines);
            ShowMessage(
                $"Лист подбора сохранён: {Path.GetFileName(dialog.FileName)} — " +
                $"{lines.Sum(l => l.Quantity)} шт., {lines.Count} позиций.",
                ScanState.Ok);
        }
        catch (WbBoxFileException ex) { ShowError(ex.Message); }
    }

    /// <summary>Скан во вкладке «Новые» — отправка заказа на сборку; во вкладке «На сборке» — отметка «собран».</summary>
    [RelayCommand]
    private void Scan()
    {
        // The box is cleared before anything else, so the next code can be scanned while this one
        // waits in the queue.
        var code = ScanInput.Normalize(ScanText);
        ScanText = "";
        if (code.Length == 0) return;
        // The queue holds at most 20 codes: the 21st is rejected with a request to rescan it
        // later.
        if (_scanQueue.Count >= 20)
        {
            ShowError("Сканов в очереди слишком много — подождите, пока программа обработает предыдущие, " +
                "и отсканируйте этот ещё раз.");
            return;
        }
        _scanQueue.Enqueue(code);
        // All of this runs on the UI thread, and the running loop drains the queue until it is
        // empty, so a code enqueued mid-loop is picked up without a second loop.
        if (!_scanLoopRunning) _ = ProcessScansAsync();
    }

    private bool _scanLoopRunning;
    /// <summary>Перезагрузки, пришедшие в середине цикла сканов, ждут тихого момента —
    /// иначе они стирали «последний заказ» во время сканирования.</summary>
    private bool _reloadAllPending, _reloadAssemblyPending;
    /// <summary>Идёт обработка скана — только тогда успех озвучивается.</summary>
    private bool _scanning;
    /// <summary>LastOrder только что выбран — карточку товара можно показать.</summary>
    private bool _lastOrderFresh;

    /// <summary>
    /// Scans run strictly in order. Each one waits for a free IsBusy, sets _scanning so success
    /// sounds play, and is isolated by its own catch, so one failing code does not stop the queue.
    /// </summary>
    private async Task ProcessScansAsync()
    {
        _scanLoopRunning = true;
        try
        {
        while (_scanQueue.TryDequeue(out var code))
        {
            while (IsBusy) await Task.Delay(100); // не перебиваем выполняющееся действие
            _scanning = true;
            try
            {
                // ScanCoreAsync decides whether the code is a marking code, a sticker or a product
                // barcode.
                await ScanCoreAsync(code);
            }
            catch (Exception ex)
            {
                AppLog.Error(ex);
                ShowError("Скан " + code + " не обработан: " + ex.Message);
            }
            finally { _scanning = false; }
        }
        }
        finally { _scanLoopRunning = false; }
        // За время цикла накопились обновления — применяем их одним проходом, когда сканы кончились.
        await FlushPendingReloadAsync();
    }

    /// <summary>
    /// Разбор одного скана: обычный штрихкод ИЛИ код «Честного знака» (КИЗ).
    /// </summary>
    private async Task ScanCoreAsync(string code)
    {
        // Код «Честного знака», уже известный программе, ведёт к своему товару — скан работает как штрихкод.
        var sgtin = Kiz.Normalize(code);
        // A known code is used as a barcode only when no sticker is awaited and the tab is New or
        // Assembly. Its record is passed on so the code can be sent to WB for the first piece.
        if (sgtin != null && _awaitingSticker.Count == 0 && _cabinets.Active is { } kizCabinet &&
            SelectedTab is TabNew or TabAssembly &&
            await _marking.FindAsync(kizCabinet.Id, sgtin) is { } marking)
        {
            if (SelectedTab == TabNew) await ScanNewAsync(marking.Barcode, marking);
            else await ScanAssemblyAsync(marking.Barcode, marking);
            return;
        }

        // Any other marking code is refused with a hint that depends on whether a sticker is
        // awaited.
        if (sgtin != null)
        {
            ShowError(_awaitingSticker.Count > 0
                ? "Это код Честного знака. Сейчас нужен стикер WB, наклеенный на упаковку."
                : "Это код Честного знака. Сначала сканируйте штрихкод товара — КИЗ программа спросит сама.");
            return;
        }
        // Проверка стикеров включена или стикер ждёт скана — сначала сверяем скан со стикерами.
        if ((VerifySticker || _awaitingSticker.Count > 0) && await CheckStickerAsync(code)) return;

        // The sticker check is tried first when stickers are verified or awaited. Only if it does
        // not handle the code is the code treated as a product barcode for the current tab; the
        // Delivery and Cancelled tabs refuse it.
        if (SelectedTab == TabNew) await ScanNewAsync(code);
        else if (SelectedTab == TabAssembly) await ScanAssemblyAsync(code);
        else ShowError("Сканируйте во вкладке «Новые» или «На сборке».");
    }

    /// <summary>
    /// Сверка скана со стикерами заказов. true — скан обработан как стикер.
    /// </summary>
    private async Task<bool> CheckStickerAsync(string code)
    {
        // While stickers are awaited, the code counts as handled even if Busy refuses to run, so
        // it is never reused as a product scan.
        var handled = _awaitingSticker.Count > 0;
        await Busy(async (cabinetId, _) =>
        {
            // The sticker lookup runs first in both modes; a null result means the code is not a
            // known sticker.
            var order = await _service.FindOrderByStickerAsync(cabinetId, code);
            // Ничего не ждём: стикер известного заказа просто отмечает его собранным.
            if (_awaitingSticker.Count == 0)
            {
                // With nothing awaited and no matching order, handled stays false and
                // ScanCoreAsync treats the code as a product barcode.
                if (order == null) return;
                handled = true;
                LastOrder = new FbsOrderRow(order);
                // Rescanning the sticker of a collected order only confirms it; nothing is changed
                // or pushed to undo.
                if (order.IsCollected)
                {
                    ShowMessage($"Стикер {order.StickerNumber} уже проверен: {Describe(order)} собран.", ScanState.Ok);
                    return;
                }
                // A sticker scanned outside a pending check marks the order collected with HadKiz
                // false, because no KIZ was saved by this scan.
                await _service.SetCollectedAsync(order.Id, true);
                _undo.Push((order.Id, false));
                await ReloadAssemblyAsync();
                ShowMessage($"Стикер {order.StickerNumber} проверен: {Describe(order)} собран.", ScanState.Ok);
                return;
            }
            handled = true;
            // Only an order on the awaited list counts; a sticker of any other order, or an
            // unknown code, leaves the list unchanged.
            var index = order == null ? -1 : _awaitingSticker.FindIndex(a => a.Order.Id == order.Id);
            if (index < 0)
            {
                ShowError((order != null
                              ? $"Это стикер другого заказа ({order.StickerNumber}, {Describe(order)}). "
                              : "Это не стикер напечатанного заказа. ") +
                          AwaitingText() +
                          " Стикер не читается — «Перепечатать стикер»; собрали не то — «Отменить последний скан».");
                return;
            }

            // The entry's saved KIZ flag goes onto the undo stack, so undoing this collect can
            // offer to delete the code.
            var (checkedOrder, kizSaved) = _awaitingSticker[index];
            _awaitingSticker.RemoveAt(index);
            OnPropertyChanged(nameof(ScanHint));
            await _service.SetCollectedAsync(checkedOrder.Id, true);
            _undo.Push((checkedOrder.Id, kizSaved));
            LastOrder = new FbsOrderRow(order!);
            await ReloadAssemblyAsync();
            // The remaining count tells the operator how many printed stickers still need
            // scanning.
            ShowMessage($"Стикер {order!.StickerNumber} проверен: {Describe(checkedOrder)} собран." +
                        (_awaitingSticker.Count > 0 ? $" Осталось проверить стикеров: {_awaitingSticker.Count}." : ""),
                ScanState.Ok);
        });
        return handled;
    }

    /// <summary>
    /// With one sticker pending, the text names its number and product; with several, only the
    /// sticker numbers are listed.
    /// </summary>
    private string AwaitingText() => _awaitingSticker.Count == 1
        ? $"Отсканируйте стикер {_awaitingSticker[0].Order.StickerNumber} на упаковке {Describe(_awaitingSticker[0].Order)}."
        : "Отсканируйте стикеры на упаковках: " + string.Join(", ", _awaitingSticker.Select(a => a.Order.StickerNumber)) + ".";

    /// <summary>
    /// ScanHint depends on the list, so every clear raises its change.
    /// </summary>
    private void ClearAwaiting()
    {
        _awaitingSticker.Clear();
        OnPropertyChanged(nameof(ScanHint));
    }

    /// <summary>
    /// This makes a pending sticker check block any new collect, so no second sticker is printed
    /// before the first is verified.
    /// </summary>
    private bool BlockedByAwaiting()
    {
        if (_awaitingSticker.Count == 0) return false;
        ShowError("Сначала проверьте напечатанный стикер. " + AwaitingText());
        return true;
    }

    // ----- Вкладка «Новые»: скан штрихкода -------------------------------------

    private async Task ScanNewAsync(string barcode, MarkingCode? marking = null)
    {
        // The whole lookup, move and print sequence runs inside Busy, so a concurrent action or
        // scan cannot interleave with it.
        await Busy(async (cabinetId, token) =>
        {
            // Известный заказ — сразу, без ожидания WB. Только если его нет локально,
            // дожидаемся свежую загрузку: товар мог прийти в WB несколько минут назад.

            var order = await _service.FindNewOrderAsync(cabinetId, barcode, WarehouseFilter);
            // checkedWb records whether the fresh WB data was actually waited for, so the "not
            // found" message can say that WB was checked too.
            var checkedWb = false;
            // The local store is searched first, and WB is waited for only when that finds
            // nothing.
            if (order == null && await WaitForWbAsync())
            {
                checkedWb = true;
                order = await _service.FindNewOrderAsync(cabinetId, barcode, WarehouseFilter);
            }

            if (order == null)
            {
                // The assembly lookup runs without a preferred supply to tell whether the product
                // is already on assembly, which gives a more useful error.
                var (result, _) = await _service.FindOrderToCollectAsync(cabinetId, barcode, null, WarehouseFilter);
                var msg = result is FbsService.CollectLookup.Found or FbsService.CollectLookup.AlreadyCollected
                    ? "Новых заказов с товаром " + barcode + " нет — он уже на сборке. Перейдите во вкладку «На сборке»."
                    : (WarehouseFilter.HasValue
                          ? $"Нет нового заказа с товаром {barcode} на складе «{SelectedWarehouse!.Name}»."
                          : "Нет нового заказа с товаром " + barcode + ".") +
                      (checkedWb ? " WB тоже проверен." : StillSyncingNote);
                ShowError(msg);
                return;
            }

            // A single order goes to assembly with the chosen target supply, or null for
            // AutoTarget.
            var moved = await _service.MoveToAssemblyAsync(cabinetId, token, new[] { order.Id }, TargetSupplyId);
            // Setting LastOrder marks it fresh, so the next Ok message shows the product card.
            LastOrder = new FbsOrderRow(order);
            if (PrintOnNewScan)
            {
                // Стикер сразу: заказ берётся уже из локальной базы, где он после переноса на сборке.
                var (_, local) = await _service.FindOrderToCollectAsync(cabinetId, barcode, null, WarehouseFilter);
                // The store's copy is preferred when it is the same order, because it reflects the
                // move; otherwise the original view is printed. The result of collecting does not
                // change what follows.
                await CollectCoreAsync(token, local?.Id == order.Id ? local : order, marking);
            }
            else ShowMessage($"На сборку: {Describe(order)} → поставка {moved.Supplies.FirstOrDefault()}." + NotInTargetNote(moved) +
                             (marking != null ? " Код ЧЗ уйдёт в WB, когда отсканируете его во вкладке «На сборке»." : ""),
                moved.NotInTarget > 0 ? ScanState.Error : ScanState.Ok);
            // Only the moved order is removed from "New"; the rest of that list is not reread.
            RemoveFromNew(new[] { order.Id });
            await ReloadAssemblyAsync(); // «Новые» не перечитываются целиком — только убран этот заказ.

        });
    }

    // ----- Вкладка «На сборке»: скан штрихкода / подбор ------------------------

    /// <summary>
    /// Скан на сборке: заказ с этим товаром, сначала в выбранной поставке; не нашёлся —
    /// ждём свежие заказы из WB и ищем ещё раз.
    /// </summary>
    private async Task ScanAssemblyAsync(string barcode, MarkingCode? marking = null)
    {
        await Busy(async (cabinetId, token) =>
        {
            // Orders from the supply chosen on screen come first; null means there is no
            // preference.
            var preferred = SelectedSupply?.Id;
            var (result, order) = await _service.FindOrderToCollectAsync(cabinetId, barcode, preferred, WarehouseFilter);
            // Only Missing triggers a wait for WB and a second lookup; the other results are
            // final.
            if (result == FbsService.CollectLookup.Missing &&
                await WaitForWbAsync())
                (result, order) = await _service.FindOrderToCollectAsync(cabinetId, barcode, preferred, WarehouseFilter);
            switch (result)
            {
                case FbsService.CollectLookup.Found:
                    LastOrder = new FbsOrderRow(order!);
                    // After a successful collect from another supply, the view switches to that
                    // supply if it is listed, otherwise it keeps the current one.
                    if (await CollectCoreAsync(token, order!, marking) && (order!.SupplyId ?? 0) != preferred)
                        SelectedSupply = OpenSupplies.FirstOrDefault(s => s.Id == (order!.SupplyId ?? 0)) ?? SelectedSupply;
                    // Сразу пересобрать список заказов поставки — отметка видна без ручного обновления.
                    await ReloadAssemblyAsync();
                    break;
                // Every order with this product is already collected, so the extra piece must go
                // back to the shelf.
                case FbsService.CollectLookup.AlreadyCollected:
                    LastOrder = new FbsOrderRow(order!);
                    ShowError($"Все заказы с товаром {Describe(order!)} уже собраны. Лишний товар верните на полку.");
                    break;
                // The product's order is still in "New" and has to be moved to assembly before it
                // can be collected.
                case FbsService.CollectLookup.Undelivered:
                    ShowError("Заказ с товаром " + barcode + " ещё в «Новых». Отправьте его на сборку во вкладке «Новые».");
                    break;
                // Missing, even after waiting for WB, lands here; the note about an ongoing
                // refresh is added when one is still running.
                default:
                    ShowError((WarehouseFilter.HasValue
                                  ? $"Нет заказа на сборке с товаром {barcode} на складе «{SelectedWarehouse!.Name}»."
                                  : "Нет заказа на сборке с товаром " + barcode + ".") +
                              StillSyncingNote);
                    break;
            }
        });
    }

    /// <summary>Отметить заказ собранным и напечатать его стикер.</summary>
    [RelayCommand]
    private async Task CollectRowAsync(FbsOrderRow row)
    {
        // A collected row is refused here; reprinting has its own command.
        if (row.IsCollected)
        {
            ShowError(Describe(row.View) + " уже собран. Чтобы напечатать стикер ещё раз — «Перепечатать стикер».");
            return;
        }
        // The cabinet id is not needed here; Busy supplies the token for the WB calls inside
        // CollectCoreAsync.
        await Busy(async (_, token) =>
        {
            LastOrder = row;
            await CollectCoreAsync(token, row.View);
            await ReloadAssemblyAsync();
        });
    }

    /// <summary>
    /// Собрать заказ, отметить его и напечатать стикер. Возвращает false, если заказ не собран.
    /// </summary>
    private Task<bool> CollectCoreAsync(string token, FbsOrderView order, MarkingCode? marking = null) =>
        CollectManyAsync(token, new[] { order }, marking);

    /// <summary>Собрать все оставшиеся одинаковые товары группы одной командой.</summary>
    [RelayCommand]
    private async Task CollectAllSameAsync(FbsAssemblyGroup group)
    {
        // All orders in the group's Left list are collected as one batch with a single print job.
        var same = group.Left.Select(o => o.View).ToList();
        // An empty Left list means there is nothing to collect, so the command returns without a
        // message.
        if (same.Count == 0) return;
        await Busy(async (_, token) =>
        {
            LastOrder = group.Left[0];
            await CollectManyAsync(token, same);
            await ReloadAssemblyAsync();
        });
    }

    /// <summary>Собрать одну штуку из группы.</summary>
    [RelayCommand]
    private Task CollectGroupOneAsync(FbsAssemblyGroup group) =>
        group.Left.Count > 0 ? CollectRowAsync(group.Left[0]) : Task.CompletedTask;

    /// <summary>Развернуть/свернуть группу; состояние переживает перезагрузку списка.</summary>
    [RelayCommand]
    private void ToggleGroup(FbsAssemblyGroup group)
    {
        // Expansion is stored by group key in _expanded, because LoadAssemblyOrdersAsync builds
        // new group objects on every reload.
        group.IsExpanded = !group.IsExpanded;
        if (group.IsExpanded) _expanded.Add(group.Key); else _expanded.Remove(group.Key);
    }

    /// <summary>
    /// Собрать пачку заказов: КИЗ каждой штуки, стикеры одним заданием печати, затем отметка «собрано»
    /// или ожидание проверки стикеров.
    /// </summary>
    private async Task<bool> CollectManyAsync(string token, IReadOnlyList<FbsOrderView> orders, MarkingCode? marking = null)
    {
        // Returns false before anything is sent or printed while stickers are still awaited.
        if (BlockedByAwaiting()) return false;
        // Every caller passes at least one order; the first one names the batch in titles and
        // messages.
        var first = orders[0];
        var saved = 0;                 // КИЗ записан в WB
        var savedIds = new HashSet<long>(); // какие штуки с КИЗ — для отмены скана
        var skippedRequired = 0;       // КИЗ обязателен, а его не ввели — WB не примет поставку
        var markingNote = "";
        for (var i = 0; i < orders.Count; i++)
        {
            var order = orders[i];
            // A scanned marking code applies only to the first piece. If WB does not expect a
            // code, or the order already has one, nothing is sent; a code already used by another
            // order stops the whole collect.
            if (marking != null && i == 0)
            {
                // Отсканированный КИЗ — для первой штуки; у остальных его спросит окно КИЗ.
                if (!order.AllowsSgtin) markingNote = " WB не ждёт КИЗ для этого заказа — код ЧЗ не отправлен.";
                else if (order.Sgtin is { } known) markingNote = known == marking.Code ? "" : " У заказа уже есть другой КИЗ — отсканированный код ЧЗ не отправлен.";
                else if (await _service.FindOrderBySgtinAsync(_cabinets.Active!.Id, marking.Code, order.Id) is { } taken)
                {
                    ShowError($"Этот код ЧЗ уже отправлен в WB для заказа {taken}. Один код — одна штука: возьмите товар с другим кодом.");
                    return false;
                }
                else
                {
                    try
                    {
                        // The code is sent to WB first and then linked to the order locally, so a
                        // WB refusal leaves the marking record unlinked.
                        await _service.SetSgtinAsync(token, order.Id, marking.Code);
                        await _marking.SetOrderAsync(marking.Id, order.Id);
                        saved++;
                        savedIds.Add(order.Id);
                    }
                    catch (Exception ex) when (ex is WbApiException or HttpRequestException or TaskCanceledException)
                    {
                        // A WB or network failure aborts the batch before stickers are printed, so
                        // nothing is marked collected.
                        ShowError($"WB не принял код ЧЗ для {Describe(order)}: {ErrorText(ex)} Заказ не собран.");
                        return false;
                    }
                }
            }
            else if (AskKiz && order.AllowsSgtin && order.Sgtin == null)
            {
                // The callback submits each entered code to WB and returns null on success or an
                // error text, which the prompt window receives.
                var kiz = KizPromptWindow.Ask(order, async code =>
                {
                    try
                    {
                        await _service.SetSgtinAsync(token, order.Id, code);
                        return null;
                    }
                    catch (Exception ex) when (ex is WbApiException or HttpRequestException or TaskCanceledException)
                    {
                        return "WB не принял КИЗ: " + ErrorText(ex);
                    }
                }, orders.Count > 1 ? $"Штука {i + 1} из {orders.Count}" : null);

                // Cancelling any prompt aborts the rest of the batch: no stickers and no marks,
                // though codes already accepted for earlier pieces stay in WB.
                if (kiz == KizResult.Cancelled)
                {
                    ShowMessage("Сборка " + Describe(first) + " отменена — заказы остались несобранными.", ScanState.None);
                    return false;
                }
                // Only an order that requires a code counts as skipped when no code was saved.
                if (kiz == KizResult.Saved) { saved++; savedIds.Add(order.Id); }
                else if (order.NeedsSgtin) skippedRequired++;
            }
        }
        // For example, 2 codes saved and 1 required code skipped gives " КИЗ сохранён: 2. КИЗ
        // пропущен: 1 — …".
        var kizNote = markingNote + (saved > 0 ? $" КИЗ сохранён: {saved}." : "") +
                      (skippedRequired > 0 ? $" КИЗ пропущен: {skippedRequired} — без него WB не примет поставку." : "");

        // Стикеры скачиваются до отметки: не скачались или не напечатались — заказ не отмечается собранным.
        var pngs = new List<byte[]>();
        // All stickers are downloaded before any mark is set; a failed download throws out to Busy
        // and leaves every order uncollected.
        foreach (var o in orders) pngs.Add(await _service.GetStickerAsync(token, o.Id));
        string title = orders.Count == 1 ? $"Стикер {first.Id}" : $"Стикеры {first.Article} ×{orders.Count}";
        // A false result from printing also leaves every order uncollected.
        if (!LabelPrinter.PrintImages(pngs, AppSettings.Load(), title))
        {
            ShowError("Стикер не напечатан: принтер не выбран. Заказ не отмечен собранным.");
            return false;
        }
        // When stickers are verified, the orders are reread for their sticker numbers and placed
        // on the awaiting list instead of being marked. They count as collected only after their
        // stickers are scanned.
        if (VerifySticker)
        {
            var fresh = await _service.GetOrdersByIdsAsync(_cabinets.Active!.Id, orders.Select(o => o.Id).ToList());
            _awaitingSticker.AddRange(fresh.Select(o => (o, savedIds.Contains(o.Id))));
            OnPropertyChanged(nameof(ScanHint));
            ShowMessage((orders.Count == 1 ? "Стикер напечатан." : $"Напечатано стикеров: {orders.Count}.") +
                        " Наклейте и отсканируйте: " + AwaitingText() + kizNote, skippedRequired > 0 ? ScanState.Error : ScanState.None);
            return true;
        }
        // Each order is marked and pushed onto _undo separately, so undo takes back one piece at a
        // time.
        foreach (var order in orders)
        {
            await _service.SetCollectedAsync(order.Id, true);
            _undo.Push((order.Id, savedIds.Contains(order.Id)));
        }
        // A skipped required code turns the success into an error state, which plays the error
        // sound rather than the OK sound.
        var okState = skippedRequired > 0 ? ScanState.Error : ScanState.Ok;
        if (orders.Count == 1)
        {
            // The order is reread because the sticker number may only be known after the sticker
            // was fetched.
            var updated = (await _service.GetOrdersByIdsAsync(_cabinets.Active!.Id, new[] { first.Id })).FirstOrDefault();
            ShowMessage($"Собрано: {Describe(first)}. Стикер {updated?.StickerNumber ?? ""} отправлен на печать.{kizNote}", okState);
        }
        else
            ShowMessage($"Собрано {orders.Count} шт.: {Describe(first)}. " +
                        $"Напечатано {orders.Count} {Plural(orders.Count, "стикер", "стикера", "стикеров")} — " +
                        $"наклейте каждый на свою упаковку.{kizNote}", okState);
        return true;
    }

    /// <summary>Отменить последний скан сборки: сняв отметку, можно собрать заново и напечатать стикер — у новой наклейки номер новый.</summary>
    [RelayCommand]
    private async Task UndoLastCollectAsync()
    {
        // Пока стикеры не проверены — сборка в учёте НЕ стоит вообще: отмена значит
        // просто убрать ожидание, без отметки «собрано».
        if (_awaitingSticker.Count > 0)
        {
            // While stickers are pending, nothing was marked collected, so undo only drops the
            // pending list and optionally deletes the codes.
            await CancelAwaitingAsync();
            return;
        }
        // _undo holds only collects from this session and cabinet; it is cleared when the cabinet
        // changes.
        if (!_undo.TryPop(out var last))
        {
            ShowError("Отменять нечего.");
            return;
        }

        // The KIZ question appears only when the undone collect saved a code; Yes is the default
        // button.
        bool deleteKiz = last.HadKiz && AppDialog.Show("При этом скане был сохранён КИЗ «Честного знака».\n\n" +
            "Удалить и КИЗ тоже? Тогда при следующей сборке он спросится заново.",
            "Отменить скан", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes;
        // The mark is removed before the code is deleted. If deletion fails inside Busy, the
        // method returns after Busy's error message, with the mark already removed and no reload.
        await _service.SetCollectedAsync(last.Id, false);
        var kizNote = "";
        if (deleteKiz)
        {
            var deleted = false;
            await Busy(async (_, token) =>
            {
                await _service.DeleteSgtinAsync(token, last.Id);
                deleted = true;
            });
            // deleted stays false when Busy refused to run or caught an error, so the success
            // message is not shown.
            if (!deleted) return;
            kizNote = " КИЗ удалён.";
        }
        await ReloadAssemblyAsync();
        ShowMessage("Отметка «Собрано» снята." + kizNote + " Снимите стикер с упаковки — " +
                    "при следующей сборке он напечатается снова.", ScanState.Ok);
    }

    /// <summary>Отменить сборку, пока стикеры ждут проверки, — заказ остаётся несобранным.</summary>
    private async Task CancelAwaitingAsync()
    {
        // A snapshot is taken because the list is cleared before the WB calls and the sticker
        // numbers are still needed for the message.
        var pending = _awaitingSticker.ToList();
        var withKiz = pending.Where(p => p.HadKiz).Select(p => p.Order.Id).ToList();
        // The question appears only if at least one pending piece had a code saved.
        var deleteKiz = withKiz.Count > 0 && AppDialog.Show(
            "При этой сборке был сохранён КИЗ «Честного знака».\n\n" +
            "Удалить и КИЗ тоже? Тогда при следующей сборке он спросится заново.",
            "Отменить скан", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes;
        // The pending list is cleared before deleting codes, so a failed deletion still ends the
        // pending check.
        ClearAwaiting();
        var kizNote = "";
        if (deleteKiz)
        {
            var deleted = false;
            await Busy(async (_, token) =>
            {
                // Codes are deleted one order at a time; the first failure stops the loop and Busy
                // shows the error.
                foreach (var id in withKiz) await _service.DeleteSgtinAsync(token, id);
                deleted = true;
            });
            if (!deleted) return;
            kizNote = " КИЗ удалён.";
        }
        await ReloadAssemblyAsync();
        var nums = string.Join(", ", pending.Select(p => p.Order.StickerNumber));
        ShowMessage($"Сборка отменена, заказ не собран.{kizNote} Снимите стикер ({nums}) — " +
                    "при следующей сборке он напечатается снова.", ScanState.Ok);
    }

    /// <summary>Снять отметку «Собрано» у заказа — если стикер всё же придётся наклеивать заново.</summary>
    [RelayCommand]
    private async Task UncollectRowAsync(FbsOrderRow row)
    {
        // This runs outside Busy and leaves _undo untouched, so the order can still be popped by
        // undo later.
        await _service.SetCollectedAsync(row.Id, false);
        await ReloadAssemblyAsync();
        ShowMessage($"{Describe(row.View)}: отметка «Собрано» снята.", ScanState.Ok);
    }

    /// <summary>Перепечатать стикер выбранного заказа — например, если он порвался.</summary>
    [RelayCommand]
    private async Task ReprintStickerAsync(FbsOrderRow? row)
    {
        // Во время проверки стикеров «перепечатать» значит напечатать ВСЕ непроверенные заново.
        if (row == null && _awaitingSticker.Count > 0)
        {
            // With no row and stickers pending, all unverified stickers are reprinted in one job
            // titled by the first order; the pending list stays as it is.
            var pending = _awaitingSticker.Select(a => a.Order).ToList();
            await Busy(async (_, token) =>
            {
                var pngs = new List<byte[]>();
                foreach (var o in pending) pngs.Add(await _service.GetStickerAsync(token, o.Id));
                if (LabelPrinter.PrintImages(pngs, AppSettings.Load(), $"Стикер {pending[0].Id}"))
                    ShowMessage((pending.Count == 1
                                    ? "Стикер напечатан ещё раз. Старый снимите, наклейте новый и отсканируйте. "
                                    : $"Непроверенные стикеры ({pending.Count}) напечатаны ещё раз. Замените нечитаемые и отсканируйте. ") +
                                AwaitingText(), ScanState.None);
            });
            return;
        }
        // Последний заказ годится, только если он ещё на сборке.
        var last = LastOrder is { View.Status: FbsOrderStatus.Assembly } ? LastOrder : null;
        // In a selected group, a single order is used directly. With several orders, the one
        // matching the last scanned order still on assembly is used, otherwise the operator must
        // pick a row.
        if (row == null && SelectedAssemblyGroup is { } g)
        {
            row = g.Orders.Count == 1 ? g.Orders[0]
                : g.Orders.FirstOrDefault(o => o.Id == last?.Id);
            if (row == null)
            {
                ShowError($"У {g.Article} несколько стикеров. Раскройте строку (кнопка «▸») и нажмите «Перепечатать» у нужного.");
                return;
            }
        }
        // With no explicit row or group, the last order is used only if it is still on assembly.
        row ??= last;
        if (row == null)
        {
            ShowError("Выберите товар в таблице.");
            return;
        }

        // The sticker is fetched from WB, and the message appears only if printing succeeds.
        await Busy(async (_, token) =>
        {
            var png = await _service.GetStickerAsync(token, row.Id);
            if (LabelPrinter.PrintImages(new[] { png }, AppSettings.Load(), $"Стикер {row.Id}"))
                ShowMessage($"Стикер {row.StickerNumber} для {Describe(row.View)} отправлен на печать.", ScanState.Ok);
        });
    }

    /// <summary>Выбрать принтер: пробный стикер печатается с диалогом выбора.</summary>
    [RelayCommand]
    private async Task ChoosePrinterAsync()
    {
        // Any order already on assembly or in delivery supplies the test sticker.
        var row = AssemblyOrders.FirstOrDefault() ?? DeliveredOrders.FirstOrDefault();
        if (row == null)
        {
            // Пробный стикер взять не из чего — сохранённый принтер стирается: при следующей печати диалог спросит его заново.
            var s = AppSettings.Load();
            // Without an order to test with, the saved printer is cleared, so the next print asks
            // for one.
            s.LabelPrinter = null;
            s.Save();
            ShowMessage("Принтер будет выбран при следующей печати стикера.", ScanState.Ok);
            return;
        }
        await Busy(async (_, token) =>
        {
            var png = await _service.GetStickerAsync(token, row.Id);
            // The extra argument goes with this being the test print that picks the printer; the
            // message appears only when printing succeeds.
            if (LabelPrinter.PrintImages(new[] { png }, AppSettings.Load(), $"Стикер {row.Id}", true))
                ShowMessage($"Принтер выбран, пробный стикер {row.StickerNumber} отправлен на печать.", ScanState.Ok);
        });
    }

    // ----- Передача в доставку -------------------------------------------------

    /// <summary>Передать поставку в доставку: сначала проверка собранности и КИЗ, потом — транспорт и склад приёмки.</summary>
    [RelayCommand]
    private async Task DeliverAsync()
    {
        var supply = SelectedSupply;
        if (supply == null) return;
        // Id 0 marks orders whose supply the program does not know, so the supply cannot be
        // delivered from here.
        if (supply.Id == 0)
        {
            ShowError("Программа не знает, в какой поставке эти заказы. Нажмите «Обновить» " +
                      "или передайте поставку в доставку в кабинете WB.");
            return;
        }

        // Two confirmations follow, for uncollected orders and for missing required codes; either
        // one can stop the delivery.
        var (uncollected, kizMissing) = await _service.CheckBeforeDeliverAsync(supply.Id);
        if (uncollected > 0 && !Confirm(
            $"Не собрано {uncollected} из {supply.Orders} заказов.\n\n" +
            "Несобранные тоже уйдут в доставку, и WB будет ждать их на складе. Всё равно передать?",
            "Передать в доставку", MessageBoxImage.Warning))
            return;

        if (kizMissing > 0 && !Confirm(
            $"У {kizMissing} заказов нет обязательного КИЗ «Честного знака». WB, скорее всего, не примет поставку.\n\n" +
            "Всё равно попробовать?", "Честный знак", MessageBoxImage.Warning))
            return;

        // The window looks up shipping points by city through the callback; a cargo type of 0 is
        // sent as 1.
        var choice = DeliverWindow.Ask(
            $"Поставка {supply.WbSupplyId} · {supply.WarehouseName} · {FbsService.CargoTypeName(supply.CargoType)} · заказов: {supply.Orders}",
            city => _service.GetShippingPointsAsync(_cabinets.ActiveToken ?? "", city, supply.CargoType == 0 ? 1 : supply.CargoType));
        // Closing the window without a choice cancels the delivery.
        if (choice == null) return;

        await Busy(async (_, token) =>
        {
            try
            {
                // A null QR code is not printed; the message then points to the Delivery tab.
                var qr = await _service.DeliverAsync(token, supply.Id, choice.PointId, choice.ShippingType, choice.Date, choice.WaybillUuid);
                await ReloadAllAsync();
                // QR-код поставки от WB печатается сразу, как стикер.
                var qrPrinted = qr != null &&
                                LabelPrinter.PrintImages(new[] { qr }, AppSettings.Load(), "QR " + supply.WbSupplyId);
                ShowMessage($"Поставка {supply.WbSupplyId} передана в доставку." +
                            (qrPrinted ? " QR-код поставки отправлен на печать." : " QR-код поставки — во вкладке «В доставке»."), ScanState.Ok);
            }
            catch (WbDeliverException ex)
            {
                // WB закрыл поставку отказом — показать причину по заказам, не открывая ЛК.
                var detail = string.Join("\n", ex.Orders.Take(10).Select(o =>
                    $"• заказ {o.Id}: " + string.Join(", ", (o.MetaDetails ?? new()).Select(m => $"{m.Key} — {m.Decision}"))));
                ShowError(ex.Message);
                AppDialog.Show(ex.Message + (detail.Length > 0 ? "\n\n" + detail : ""),
                    "WB не закрыл поставку", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });
    }

    /// <summary>Удалить выбранную пустую поставку — и в WB тоже.</summary>
    [RelayCommand]
    private async Task DeleteSupplyAsync()
    {
        var supply = SelectedSupply;
        // Only a real supply can be deleted; Id 0 and AutoTarget are ignored.
        if (supply == null || supply.Id <= 0) return;
        if (!Confirm($"Удалить пустую поставку {supply.WbSupplyId}? Она удалится и в WB.",
                "Удаление поставки", MessageBoxImage.Question)) return;

        await Busy(async (_, token) =>
        {
            await _service.DeleteEmptySupplyAsync(token, supply.Id);
            await ReloadAllAsync();
            ShowMessage($"Поставка {supply.WbSupplyId} удалена.", ScanState.Ok);
        });
    }

    /// <summary>QR-код поставки печатается во вкладке «В доставке» — его сканирует водитель.</summary>
    [RelayCommand]
    private async Task PrintQrAsync()
    {
        // Works on the supply selected in the Delivery tab; with none selected, nothing happens.
        var supply = SelectedDelivered;
        if (supply == null) return;
        await Busy(async (_, token) =>
        {
            var png = await _service.GetSupplyQrAsync(token, supply.Id);
            if (LabelPrinter.PrintImages(new[] { png }, AppSettings.Load(), "QR " + supply.WbSupplyId))
                ShowMessage($"QR-код поставки {supply.WbSupplyId} отправлен на печать.", ScanState.Ok);
        });
    }

    // ----- Загрузка списков ----------------------------------------------------

    /// <summary>Перечитать все списки из базы — под общим замком загрузок.</summary>
    private async Task ReloadAllAsync()
    {
        // SemaphoreSlim is not reentrant, so code that already holds the gate calls
        // ReloadAllCoreAsync and LoadAssemblyOrdersAsync directly rather than these wrappers.
        await _reloadGate.WaitAsync();
        try
        {
            await ReloadAllCoreAsync();
        }
        finally { _reloadGate.Release(); }
    }

    /// <summary>
    /// Пересобрать только поставки и заказы сборки — без остальных списков.
    /// </summary>
    private async Task ReloadAssemblyAsync()
    {
        // With no cabinet, nothing is cleared or reread here.
        var cabinet = _cabinets.Active;
        if (cabinet == null) return;
        await _reloadGate.WaitAsync();
        try
        {
            // The store is read before _loading is raised, so the selection handlers stay muted
            // only for the short in-memory rebuild.
            var open = await _service.GetSuppliesAsync(cabinet.Id, delivered: false, WarehouseFilter);
            _loading = true;
            try
            {
                // The selection is restored by id, falling back to the first supply; the target
                // falls back to AutoTarget.
                var supplyId = SelectedSupply?.Id; Replace(OpenSupplies, open);
                SelectedSupply = OpenSupplies.FirstOrDefault(s => s.Id == supplyId) ?? OpenSupplies.FirstOrDefault();
                var targetId = SelectedTarget?.Id;
                Replace(TargetSupplies, new[] { AutoTarget }.Concat(open.Where(s => s.Id > 0)));
                SelectedTarget = TargetSupplies.FirstOrDefault(s => s.Id == targetId) ?? AutoTarget;
            }
            finally { _loading = false; }
            UpdateAssemblyHeader(open);
            // Loading the orders explicitly is needed because the SelectedSupply handler was muted
            // during the rebuild.
            await LoadAssemblyOrdersAsync();
        }
        finally { _reloadGate.Release(); }
    }

    /// <summary>
    /// Перезагрузить данные, но не под сканером: пока идёт скан или действие, обновление откладывается до тихого момента.
    /// </summary>
    private async Task ReloadWhenIdleAsync(bool assemblyOnly)
    {
        // During a scan or action only a flag is set; the deferred reload is applied later by
        // FlushPendingReloadAsync.
        if (IsBusy || _scanLoopRunning)
        {
            if (assemblyOnly) _reloadAssemblyPending = true; else _reloadAllPending = true;
            return;
        }
        if (assemblyOnly) await ReloadAssemblyAsync();
        else await ReloadAllAsync();
    }

    private async Task FlushPendingReloadAsync()
    {
        // Still busy means a later Busy or scan-loop exit will flush, so returning here loses
        // nothing.
        if (IsBusy || _scanLoopRunning) return;
        // A full reload also covers the assembly lists, so it clears both flags.
        if (_reloadAllPending) { _reloadAllPending = _reloadAssemblyPending = false; await ReloadAllAsync(); }
        else if (_reloadAssemblyPending) { _reloadAssemblyPending = false; await ReloadAssemblyAsync(); }
    }

    /// <summary>Убрать отправленные на сборку заказы из «Новых», не перечитывая список.</summary>
    private void RemoveFromNew(IReadOnlyCollection<long> ids)
    {
        // The loop runs backwards so RemoveAt does not shift groups not yet visited. For example,
        // a group of 3 with 1 moved order becomes a new group of 2 that keeps its check mark.
        for (var i = NewOrders.Count - 1; i >= 0; i--)
        {
            var group = NewOrders[i];
            if (!group.Orders.Any(o => ids.Contains(o.Id))) continue;
            var left = group.Orders.Where(o => !ids.Contains(o.Id)).ToList();
            if (left.Count == 0) NewOrders.RemoveAt(i);
            else NewOrders[i] = new FbsNewGroup(left) { IsChecked = group.IsChecked };
        }
        // The header counts orders, not groups.
        NewCount = NewOrders.Sum(g => g.Count);
        NewHeader = $"Новые ({NewCount})";
    }

    /// <summary>Заголовок «На сборке» — сколько заказов и сколько осталось собрать.</summary>
    private void UpdateAssemblyHeader(IReadOnlyCollection<FbsSupplyView> open)
    {
        // For example, supplies with 10 orders and 7 collected plus 5 orders and 5 collected give
        // "На сборке (15 · собрать 3)".
        var orders = open.Sum(s => s.Orders);
        var left = open.Sum(s => s.Orders - s.Collected);
        AssemblyHeader = left > 0 ? $"На сборке ({orders} · собрать {left})" : $"На сборке ({orders})";
    }

    /// <summary>Загрузить все списки выбранного склада (или всех складов).</summary>
    private async Task ReloadAllCoreAsync()
    {
        var cabinet = _cabinets.Active;
        // Without a cabinet, every list is emptied and nothing is read.
        if (cabinet == null)
        {
            NewOrders.Clear();
            OpenSupplies.Clear();
            AssemblyOrders.Clear();
            DeliveredSupplies.Clear();
            DeliveredOrders.Clear();
            CancelledOrders.Clear();
            return;
        }

        // Warehouses load first, so WarehouseFilter is settled before any filtered read.
        await LoadWarehousesAsync(cabinet.Id);

        // Галочки переживают перезагрузку: они запоминаются по ключу группы.
        var checkedKeys = NewOrders.Where(g => g.IsChecked).Select(g => g.Key).ToHashSet();
        // New orders are grouped by FbsNewGroup.KeyOf; checks made before the reload are restored
        // by that key.
        var newOrders = await _service.GetOrdersAsync(cabinet.Id, FbsOrderStatus.New, null, WarehouseFilter);
        // Заказы склеиваются по товару, группы идут по маршруту ячеек, затем по давности.
        Replace(NewOrders, newOrders.GroupBy(FbsNewGroup.KeyOf)
            .Select(g => new FbsNewGroup(g.ToList()) { IsChecked = checkedKeys.Contains(g.Key) })
            .OrderBy(g => g.Address, AddressCode.RouteOrder).ThenBy(g => g.OldestAt).ToList());
        // The header and NewCount use the number of orders, not groups.
        NewHeader = $"Новые ({newOrders.Count})";
        NewCount = newOrders.Count;

        var cancelled = await _service.GetOrdersAsync(cabinet.Id, FbsOrderStatus.Cancelled, null, WarehouseFilter);
        Replace(CancelledOrders, cancelled.Select(o => new FbsOrderRow(o)));
        CancelledHeader = $"Отменённые ({CancelledOrders.Count})";

        var open = await _service.GetSuppliesAsync(cabinet.Id, delivered: false, WarehouseFilter);
        var delivered = await _service.GetSuppliesAsync(cabinet.Id, delivered: true, WarehouseFilter);
        // All three selections are restored by id inside _loading, so no handler loads lists in
        // the middle.
        _loading = true;
        try
        {
            var supplyId = SelectedSupply?.Id; Replace(OpenSupplies, open);
            SelectedSupply = OpenSupplies.FirstOrDefault(s => s.Id == supplyId) ?? OpenSupplies.FirstOrDefault();
            var targetId = SelectedTarget?.Id;
            Replace(TargetSupplies, new[] { AutoTarget }.Concat(open.Where(s => s.Id > 0)));
            SelectedTarget = TargetSupplies.FirstOrDefault(s => s.Id == targetId) ?? AutoTarget;
            var deliveredId = SelectedDelivered?.Id; Replace(DeliveredSupplies, delivered);
            SelectedDelivered = DeliveredSupplies.FirstOrDefault(s => s.Id == deliveredId) ?? DeliveredSupplies.FirstOrDefault();
        }
        finally { _loading = false; }

        UpdateAssemblyHeader(open);

        // Missing orders come only from the store; the note and button text are both empty when
        // the count is 0.
        var missing = await _service.GetMissingOrdersCountAsync(cabinet.Id);
        MissingNote = missing > 0
            ? $"В открытых поставках WB есть заказы, которых программа не нашла в истории WB за последние недели: {missing}. " +
              "Обычно это старые или отменённые заказы. Нажмите, чтобы поискать во всей истории WB за 3 месяца (дольше обычного обновления, собирать можно)."
            : "";
        MissingButton = missing > 0 ? $"Не найдено заказов: {missing} · искать за 3 месяца" : "";

        // The orders are loaded after the selections are restored, because the muted handlers did
        // not load them.
        await LoadAssemblyOrdersAsync();
        await LoadDeliveredOrdersAsync();
    }

    /// <summary>Список складов для фильтра.</summary>
    private async Task LoadWarehousesAsync(int cabinetId)
    {
        var warehouses = await _service.GetWarehousesAsync(cabinetId);
        // A per-cabinet dictionary; a cabinet with no entry gets 0, which selects AllWarehouses.
        var saved = AppSettings.Load().FbsWarehouse.GetValueOrDefault(cabinetId);
        // The current selection wins over the saved one, so a reload keeps what the operator
        // chose.
        var current = SelectedWarehouse?.Id ?? saved;
        _loading = true;
        try
        {
            Replace(Warehouses, new[] { AllWarehouses }.Concat(warehouses));
            // An id no longer present falls back to AllWarehouses; the filter is shown when there
            // are several warehouses or a specific one is selected.
            SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Id == current) ?? AllWarehouses;
            // При единственном складе фильтр незачем — он только занимал бы строку.
            HasSeveralWarehouses = warehouses.Count > 1 || SelectedWarehouse.Id != 0;
        }
        finally { _loading = false; }
    }

    /// <summary>Заказы, не подошедшие к выбранной поставке, — WB отправил их в отдельную.</summary>
    private static string NotInTargetNote(FbsAssemblyResult r) => r.NotInTarget <= 0
        ? ""
        : $" Не подошли к выбранной поставке (другой склад или габарит, WB их туда не пускает) и ушли в отдельную: {r.NotInTarget} шт.";

    /// <summary>Заказы выбранной поставки на сборке, сгруппированные по товару.</summary>
    private async Task LoadAssemblyOrdersAsync()
    {
        // With no supply selected, the assembly lists and the totals are emptied.
        if (_cabinets.Active is not { } cabinet || SelectedSupply is not { } supply)
        {
            AssemblyOrders.Clear();
            AssemblyGroups.Clear();
            AssemblyTotals = "";
            return;
        }

        // Only orders on assembly in the selected supply are read, filtered by warehouse.
        var orders = await _service.GetOrdersAsync(cabinet.Id, FbsOrderStatus.Assembly, supply.Id, WarehouseFilter);
        Replace(AssemblyOrders, orders.Select(o => new FbsOrderRow(o)));
        var selectedKey = SelectedAssemblyGroup?.Key;
        // Groups use the same key as in "New". Groups still to collect come first, since false
        // sorts before true, then by shelf route, then oldest first; expansion comes back from
        // _expanded.
        Replace(AssemblyGroups, AssemblyOrders.GroupBy(o => FbsNewGroup.KeyOf(o.View))
            .Select(g => new FbsAssemblyGroup(g.Key, g.ToList()) { IsExpanded = _expanded.Contains(g.Key) })
            .OrderBy(g => g.AllCollected)
            .ThenBy(g => g.Address, AddressCode.RouteOrder) // по маршруту ячеек
            .ThenBy(g => g.OldestAt)                        // старые заказы раньше
            .ToList());
        // The group selection is restored by key, or becomes null if the group is gone.
        SelectedAssemblyGroup = AssemblyGroups.FirstOrDefault(g => g.Key == selectedKey);
        var collected = orders.Count(o => o.IsCollected);
        // For example, 4 of 4 collected adds the note that the supply can be delivered; an empty
        // supply gets no note.
        AssemblyTotals = $"Собрано {collected} из {orders.Count}" +
                         (collected == orders.Count && orders.Count > 0 ? " — можно передавать в доставку" : "");
    }

    /// <summary>Заказы выбранной поставки, отправленной в доставку, и отменённые из неё.</summary>
    private async Task LoadDeliveredOrdersAsync()
    {
        if (_cabinets.Active is not { } cabinet || SelectedDelivered is not { } supply)
        {
            DeliveredOrders.Clear();
            return;
        }

        // Unlike the other lists, these reads take no warehouse filter.
        var sent = await _service.GetOrdersAsync(cabinet.Id, FbsOrderStatus.Delivery, supply.Id);
        var cancelled = await _service.GetOrdersAsync(cabinet.Id, FbsOrderStatus.Cancelled, supply.Id);
        Replace(DeliveredOrders, sent.Concat(cancelled).Select(o => new FbsOrderRow(o)));
    }

    // ----- Реакция на изменения свойств ----------------------------------------

    partial void OnSelectedTabChanged(int value)
    {
        // The hint, message, card and focus reset on every tab switch, so a message from another
        // tab is not left showing.
        OnPropertyChanged(nameof(ScanHint));
        ShowMessage("", ScanState.None);
        LastOrder = null;
        FocusScanRequested?.Invoke();
    }

    /// <summary>
    /// The flag is set whenever a new order is picked, and the next ShowMessage call consumes it.
    /// </summary>
    partial void OnLastOrderChanged(FbsOrderRow? value) => _lastOrderFresh = value != null;

    partial void OnSelectedSupplyChanged(FbsSupplyView? value)
    {
        // Programmatic restores under _loading are skipped; the reload then loads the orders
        // itself.
        if (!_loading) _ = LoadAssemblyOrdersAsync();
    }

    partial void OnSelectedDeliveredChanged(FbsSupplyView? value)
    {
        if (!_loading) _ = LoadDeliveredOrdersAsync();
    }

    partial void OnAskKizChanged(bool value)
    {
        // Each toggle loads the settings, changes one field and saves them right away.
        var s = AppSettings.Load();
        s.FbsAskKiz = value;
        s.Save();
    }

    partial void OnPrintOnNewScanChanged(bool value)
    {
        var s = AppSettings.Load();
        s.FbsPrintOnNewScan = value;
        s.Save();
    }

    partial void OnLabelsWithMarkingChanged(bool value)
    {
        var s = AppSettings.Load();
        s.FbsLabelsWithMarking = value;
        s.Save();
    }

    partial void OnVerifyStickerChanged(bool value)
    {
        var s = AppSettings.Load();
        s.FbsVerifySticker = value;
        s.Save();
        // Switching verification off with stickers pending marks those orders collected at once;
        // switching it on changes nothing for them.
        if (value || _awaitingSticker.Count == 0) return;
        _ = FinishAwaitingWithoutCheckAsync(_awaitingSticker.Count);
    }

    partial void OnSelectedWarehouseChanged(FbsWarehouseView? value)
    {
        // Programmatic changes, null values and a missing cabinet are ignored. Otherwise the
        // choice is saved for this cabinet and every list is reread.
        if (_loading || value == null || _cabinets.Active is not { } cabinet) return;
        var s = AppSettings.Load();
        s.FbsWarehouse[cabinet.Id] = value.Id;
        s.Save();
        _ = ReloadAllAsync();
    }

    // ----- Инфраструктура ------------------------------------------------------

    private async Task Busy(Func<int, string, Task> action)
    {
        // Actions need a cabinet and a token, and both are passed to the action.
        if (_cabinets.Active is not { } cabinet || _cabinets.ActiveToken is not { } token)
        {
            ShowError("Сначала выберите кабинет.");
            return;
        }
        // A second action is refused rather than queued. Scans avoid this by waiting for IsBusy
        // before they call in.
        if (IsBusy)
        {
            ShowError("Подождите: программа ещё выполняет предыдущее действие.");
            return;
        }
        IsBusy = true;
        try
        {
            await action(cabinet.Id, token);
        }
        catch (FbsException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex) when (ex is WbApiException or HttpRequestException or TaskCanceledException)
        {
            // After a WB or network error, every list is reread from the store as well as showing
            // the error.
            ShowError(ErrorText(ex));
            await ReloadAllAsync();
        }
        finally
        {
            IsBusy = false;
            // IsBusy is released and focus returns to the scan box whatever the outcome.
            FocusScanRequested?.Invoke();
        }
        // Reloads put off during the action run now, unless the scan loop is still running and
        // will apply them itself.
        await FlushPendingReloadAsync();
    }

    /// <summary>Текст ошибки для оператора: от WB — как есть, от сети — без длинных слов.</summary>
    private static string ErrorText(Exception ex) => ex switch
    {
        WbApiException wb => wb.Message,
        HttpRequestException => "Нет связи с WB. Проверьте интернет и попробуйте ещё раз.",
        _ => "WB долго не отвечает. Попробуйте ещё раз."
    };

    /// <summary>«1 заказ», «2 заказа», «5 заказов».</summary>
    private static string Plural(int n, string one, string few, string many)
    {
        // For example, 21 gives "one", 112 reduces to 12 and gives "many", and 3 gives "few".
        n %= 100;
        return n is >= 11 and <= 14 ? many : (n % 10) switch { 1 => one, >= 2 and <= 4 => few, _ => many };
    }

    /// <summary>
    /// The size is added only when the order has one.
    /// </summary>
    private static string Describe(FbsOrderView o) => o.TechSize.Length > 0 ? $"{o.Article} (размер {o.TechSize})" : o.Article;

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Большие списки заменяются одним уведомлением, а не сотнями «список изменился».
        if (target is BulkObservableCollection<T> bulk) { bulk.ReplaceAll(items); return; }
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>
    /// No is the default button, so an accidental Enter does not confirm.
    /// </summary>
    private static bool Confirm(string text, string caption, MessageBoxImage icon) =>
        AppDialog.Show(text, caption, MessageBoxButton.YesNo, icon, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Текст под полем скана; карточка товара — только при успехе по только что выбранному заказу.
    /// </summary>
    private void ShowMessage(string text, ScanState state)
    {
        // The card appears only on the first Ok message after a new order is picked. The fresh
        // flag is consumed by every call, so a later message shows no stale card.
        var card = state == ScanState.Ok && _lastOrderFresh ? LastOrder : null;
        _lastOrderFresh = false;
        ScanCard = card == null
            ? null
            : new ScanCard(
                Kind: ScanCardKind.Item,
                Headline: card.TechSize.Length > 0 ? card.Article + " · " + card.TechSize : card.Article,
                Detail: card.Address.Length > 0 ? "Полка " + card.Address + " · " + card.Title : card.Title,
                Note: text,
                PhotoUrl: card.PhotoUrl,
                CounterValue: card.StickerNumber.Length > 0 ? card.StickerNumber : null,
                CounterLabel: card.StickerNumber.Length > 0 ? "стикер" : null,
                Delta: null);
        // The message text appears both under the scan box and inside the card's note.
        ScanMessage = text; ScanState = state;
        // The OK sound plays only while a queued scan is being handled, so button commands stay
        // silent on success.
        if (state == ScanState.Ok && _scanning) ScanSounds.Ok();
    }

    // Ошибка скана сопровождается звуком: глаза оператора на товаре, а не на экране.
    private void ShowError(string text)
    {
        // Errors always play a sound, whether they come from a scan or from a button.
        ShowMessage(text, ScanState.Error);
        ScanSounds.Error();
    }
}
