/*
 * Backs the FBO shipment screen: it lists shipments of the active cabinet, the boxes of the
 * selected shipment, the goods of the current box and four work steps (composition file, WB box
 * codes, labels, fill file). Every command calls FboShipmentService and then reloads through
 * LoadShipmentAsync, which rebuilds the boxes, totals, steps and the shipment's summary row, then
 * fills the goods list through LoadItemsAsync. The _loading flag is set while collections are
 * rebuilt so that programmatic selection changes do not start nested loads. Item scans are kept on
 * an undo stack, and the labels-printed flag per shipment lives in AppSettings rather than in the
 * service.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using BoxFlow.App.Labels;
using BoxFlow.App.Services;
using BoxFlow.App.Views;
using BoxFlow.Core.Fbo;
using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace BoxFlow.App.ViewModels;

/// <summary>
/// Поставки: короба с товарами. Работа идёт ПО ПОРЯДКУ ШАГОВ —
/// раскладка по коробам, ШК коробов из WB, этикетки, файл наполнения.
/// </summary>
public partial class FboViewModel : ObservableObject
{
    private readonly FboShipmentService _service;
    private readonly CabinetService _cabinets;

    /// <summary>
    /// True only while Shipments or Boxes are being rebuilt; the two selection-changed handlers
    /// check it and skip their own loads, so a reload never triggers another reload.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Ticket counter for LoadItemsAsync: each call takes the next number, and only the call still
    /// holding the latest number may fill Items after its awaits.
    /// </summary>
    private int _itemLoads;

    /// <summary>
    /// Summaries for the active cabinet; LoadShipmentAsync replaces the selected entry in place
    /// with fresh box and item counts.
    /// </summary>
    public ObservableCollection<ShipmentSummary> Shipments { get; } = [];
    /// <summary>
    /// Rebuilt from scratch on every LoadShipmentAsync, so BoxRow instances are new after each
    /// reload and are matched by Id, never by reference.
    /// </summary>
    public ObservableCollection<BoxRow> Boxes { get; } = [];
    public ObservableCollection<ItemRow> Items { get; } = [];

    /// <summary>Шаги по порядку: что уже сделано, что делать сейчас.</summary>
    public ObservableCollection<FboStep> Steps { get; } = [];

    [ObservableProperty]
    private ShipmentSummary? _selectedShipment;

    [ObservableProperty]
    private BoxRow? _currentBox;

    partial void OnSelectedShipmentChanged(ShipmentSummary? value)
    {
        // Programmatic selection during a reload must not reload again; the reload keeps the undo
        // stack only for the same shipment.
        if (_loading) return;
        // Undo entries hold box ids of the previously selected shipment, so they are dropped when
        // the user picks another one.
        _undo.Clear();
        ShowMessage("", ScanState.None);
        // Fire-and-forget: a property-change handler cannot await, so the load runs on its own.
        _ = LoadShipmentAsync();
    }

    partial void OnCurrentBoxChanged(BoxRow? value)
    {
        // A user click on another box only reloads its goods; during a full reload the flag is set
        // and LoadShipmentAsync loads the goods itself at the end.
        if (!_loading) _ = LoadItemsAsync();
    }

    [ObservableProperty]
    private string _scanText = "";

    [ObservableProperty]
    private string _scanMessage = "";

    [ObservableProperty]
    private ScanState _scanState = ScanState.None;

    /// <summary>
    /// Optional card shown with the scan message; ShowMessage replaces it on every call, so a
    /// message without a card hides the previous one.
    /// </summary>
    [ObservableProperty]
    private ScanCard? _scanCard;

    [ObservableProperty]
    private string _totals = "";

    [ObservableProperty]
    private bool _hasCabinet;

    [ObservableProperty]
    private bool _hasShipment;

    /// <summary>В коробах есть номера не по порядку — нужно перенумеровать.</summary>
    [ObservableProperty]
    private bool _hasNumberGaps;

    /// <summary>Попросить экран вернуть фокус в поле скана.</summary>
    public event Action? FocusScanRequested;

    /// <summary>Отменить последний скан: короб и ШК товара.</summary>
    private readonly Stack<(int BoxId, string Barcode)> _undo = new();

    /// <summary>
    /// Subscribes to cabinet switches so the shipment list follows the active cabinet, then starts
    /// the first load without awaiting it.
    /// </summary>
    public FboViewModel(FboShipmentService service, CabinetService cabinets)
    {
        _service = service;
        _cabinets = cabinets;

        _cabinets.ActiveChanged += async (_, _) => await LoadShipmentsAsync();
        _ = LoadShipmentsAsync();
    }

    [RelayCommand]
    private async Task NewShipmentAsync()
    {
        // Without an active cabinet there is nowhere to create a shipment, so the command does
        // nothing.
        if (_cabinets.Active is not { } cabinet) return;

        var name = TextPromptWindow.Ask(
            "Новая поставка FBO",
            "НАЗВАНИЕ ПОСТАВКИ",
            $"Поставка {DateTime.Now:dd.MM.yyyy}",
            "Создать");
        // Ask returns null when the prompt is cancelled; nothing is created then.
        if (name is null) return;

        await Try(async () =>
        {
            var shipment = await _service.CreateEmptyAsync(cabinet.Id, name);
            // The reload selects the new shipment by id instead of the first one in the list.
            await LoadShipmentsAsync(shipment.Id);
            // Set outside the load guard, so OnCurrentBoxChanged fires and loads the goods of box
            // 1, matching the message below.
            CurrentBox = Boxes.FirstOrDefault();
            ShowMessage("Поставка создана. Короб 1 выбран: сканируйте товары или нажмите «Добавить по артикулу».", ScanState.Ok);
        });
    }

    [RelayCommand]
    private async Task NewFromFileAsync()
    {
        if (_cabinets.Active is not { } cabinet) return;

        // The file is read before the name prompt so the box count can go into the suggested name,
        // e.g. 12 rows give "(12 кор.)".
        var rows = PickWbFile("Файл ШК коробов из кабинета WB");
        if (rows is null) return;

        var name = TextPromptWindow.Ask(
            "Новая поставка из файла WB",
            "НАЗВАНИЕ ПОСТАВКИ",
            $"Поставка {DateTime.Now:dd.MM.yyyy} ({rows.Count} кор.)",
            "Сохранить");
        if (name is null) return;

        await Try(async () =>
        {
            var shipment = await _service.CreateAsync(cabinet.Id, name, rows);
            await LoadShipmentsAsync(shipment.Id);
            ShowMessage($"Поставка создана: {rows.Count} коробов с ШК. Сканируйте этикетку первого короба.", ScanState.Ok);
        });
    }

    [RelayCommand]
    private async Task RenameShipmentAsync()
    {
        if (SelectedShipment is not { } shipment) return;

        var name = TextPromptWindow.Ask(
            "Переименовать поставку",
            "НАЗВАНИЕ ПОСТАВКИ",
            shipment.Name,
            "Сохранить");
        if (name is null) return;

        await Try(async () =>
        {
            await _service.RenameAsync(shipment.Id, name);
            // Reloading with the same id keeps this shipment selected and picks up the new name in
            // its summary.
            await LoadShipmentsAsync(shipment.Id);
        });
    }

    [RelayCommand]
    private async Task DeleteShipmentAsync()
    {
        if (SelectedShipment is not { } shipment) return;

        if (!Confirm(
                "Короба и отсканированные товары этой поставки удалятся из программы. " +
                "В WB ничего не изменится.",
                $"Удалить поставку «{shipment.Name}»?", MessageBoxImage.Warning, "Удалить", danger: true))
            return;

        await _service.DeleteAsync(shipment.Id);
        // Without an id the first remaining shipment is selected, or none if the list is now
        // empty.
        await LoadShipmentsAsync();
        ShowMessage($"Поставка «{shipment.Name}» удалена.", ScanState.Ok);
    }

    /// <summary>Шаг 1 — состав для WB: Excel «Штрихкод / Количество».</summary>
    [RelayCommand]
    private async Task ExportCompositionAsync()
    {
        if (SelectedShipment is not { } shipment) return;

        // Barcode-to-quantity totals across all boxes; an empty result means no box has goods yet.
        var composition = await _service.GetCompositionAsync(shipment.Id);
        if (composition.Count == 0)
        {
            ShowError("В коробах нет товаров. Сначала соберите короба.");
            return;
        }

        var path = PickSavePath("Состав поставки для WB", $"{shipment.Name} — состав");
        if (path is null) return;

        await Try(async () =>
        {
            WbSupplyGoodsFile.Write(path, composition);
            // The snapshot is what CompareWithExportedAsync later checks in
            // ConfirmCompositionAsync before labels and the fill file.
            await _service.SaveCompositionSnapshotAsync(shipment.Id, composition);

            // Counted before the reload; WB needs one box code per box with goods, so this is the
            // number the user must create there.
            var filled = Boxes.Count(b => b.Quantity > 0);
            await LoadShipmentAsync(CurrentBox?.Id);

            ShowMessage(
                $"Состав сохранён: {Path.GetFileName(path)} ({composition.Values.Sum()} шт.). " +
                $"Загрузите его в кабинете WB и создайте там {filled} ШК коробов.",
                ScanState.Ok);
            Toasts.FileSaved(path, $"Состав сохранён: {Path.GetFileName(path)}");
        });
    }

    /// <summary>Шаг 2 — ШК коробов, которые создал сам WB.</summary>
    [RelayCommand]
    private async Task ImportBoxCodesAsync()
    {
        if (SelectedShipment is not { } shipment) return;

        var rows = PickWbFile("Файл ШК коробов из кабинета WB");
        if (rows is null) return;

        await Try(async () =>
        {
            // Added counts new boxes created from the file, Assigned counts codes given to
            // existing boxes, StillWithoutCode counts boxes with goods left without a code, Unused
            // counts spare codes.
            var result = await _service.ImportBoxCodesAsync(shipment.Id, rows);
            await LoadShipmentAsync(CurrentBox?.Id);

            // Checked in this order: new boxes first, then the case where nothing changed, then a
            // shortage, and only then full success.
            if (result.Added > 0)
            {
                ShowMessage($"Добавлено коробов с ШК: {result.Added}.", ScanState.Ok);
                return;
            }

            if (result.Assigned == 0)
            {
                ShowError("Новых ШК в файле нет: все уже есть в поставке.");
                return;
            }

            if (result.StillWithoutCode > 0)
                ShowError(
                    $"ШК привязаны к {result.Assigned} коробам, но {result.StillWithoutCode} " +
                    $"коробам не хватило. Создайте в WB ещё {result.StillWithoutCode} ШК и загрузите новый файл.");
            else
                ShowMessage(
                    $"ШК привязаны к {result.Assigned} коробам." +
                    (result.Unused > 0 ? $" Лишних ШК в файле: {result.Unused} — они не использованы." : "") +
                    " Теперь напечатайте этикетки.",
                    ScanState.Ok);
        });
    }

    [RelayCommand]
    private async Task ResetBoxCodesAsync()
    {
        if (SelectedShipment is not { } shipment) return;

        if (!Confirm(
                "Содержимое коробов останется. Понадобится снова загрузить файл ШК коробов из WB.",
                "Отвязать ШК от всех коробов поставки?", MessageBoxImage.Warning, "Отвязать ШК", "Отмена"))
            return;

        await _service.ResetBoxCodesAsync(shipment.Id);
        // Printed labels carry the old codes, so the labels step is marked as not done again.
        SetLabelsPrinted(shipment.Id, false);
        await LoadShipmentAsync(CurrentBox?.Id);
        ShowMessage("ШК коробов отвязаны.", ScanState.Ok);
    }

    /// <summary>Шаг 3 — этикетки коробов 40×58.</summary>
    [RelayCommand]
    private async Task PrintLabelsAsync()
    {
        if (SelectedShipment is not { } shipment) return;

        // Labels go ahead only if the composition still matches the last export or the user agrees
        // to continue anyway.
        if (!await ConfirmCompositionAsync(shipment.Id)) return;

        await Try(async () =>
        {
            var labels = await _service.BuildBoxLabelsAsync(shipment.Id);

            var window = new LabelPreviewWindow(labels, $"Этикетки — {shipment.Name}")
            {
                Owner = Application.Current.MainWindow,
            };

            // Only a confirmed preview counts as printed; closing the window leaves the step open.
            if (window.ShowDialog() == true)
            {
                SetLabelsPrinted(shipment.Id, true);
                await LoadShipmentAsync(CurrentBox?.Id);
                ShowMessage($"Отправлено на печать: {labels.Count} этикеток.", ScanState.Ok);
            }
        });
    }

    /// <summary>Шаг 4 — главный файл наполнения коробов для кабинета WB.</summary>
    [RelayCommand]
    private async Task ExportAsync()
    {
        if (SelectedShipment is not { } shipment) return;

        // Same gate as for labels: the fill file should match what WB already received as the
        // composition.
        if (!await ConfirmCompositionAsync(shipment.Id)) return;

        await Try(async () =>
        {
            var rows = await _service.BuildFillRowsAsync(shipment.Id);
            if (rows.Count == 0)
            {
                ShowError("В поставке нет ни одного товара. Сначала соберите короба.");
                return;
            }

            // Counted from the rows of the last reload; empty boxes are only reported, the service
            // builds the file rows.
            var empty = Boxes.Count(b => b.Quantity == 0);
            if (empty > 0 && !Confirm(
                    $"Пустых коробов: {empty}. Они не попадут в файл.\n\nСохранить файл для WB?",
                    "Пустые короба", MessageBoxImage.Question, "Сохранить"))
                return;

            var path = PickSavePath("Файл наполнения коробов для WB", shipment.Name);
            if (path is null) return;

            // The file is written first; MarkExportedAsync then sets the status that UpdateSteps
            // reads to mark step 4 done.
            WbBoxFile.Write(path, rows);
            await _service.MarkExportedAsync(shipment.Id);
            await LoadShipmentAsync(CurrentBox?.Id);

            ShowMessage($"Файл сохранён: {Path.GetFileName(path)}. Загрузите его в кабинете WB.", ScanState.Ok);
            Toasts.FileSaved(path);
        });
    }

    // --- короба ---

    [RelayCommand]
    private async Task AddBoxAsync()
    {
        if (SelectedShipment is not { } shipment) return;

        var box = await _service.AddBoxAsync(shipment.Id);
        // Reloading with the new box id makes it the current box.
        await LoadShipmentAsync(box.Id);
        ShowMessage($"Короб {box.Position} создан и выбран.", ScanState.Ok);
    }

    [RelayCommand]
    private async Task DeleteBoxAsync()
    {
        if (CurrentBox is not { } box) return;

        var text = box.Quantity > 0
            ? $"Удалить {box.Title.ToLower()} вместе с товарами ({box.Quantity} шт.)?"
            : $"Удалить {box.Title.ToLower()}?";

        if (box.WbBoxBarcode is not null)
            text += $"\n\nК коробу привязан ШК {box.WbBoxBarcode}.";

        if (!Confirm(text, "Удаление короба",
                MessageBoxImage.Warning, "Удалить", danger: true))
            return;

        // Лишний последний короб удаляют без лишних вопросов: номера
        // остальных не меняются и печатать этикетки заново не нужно.
        var isLast = Boxes.LastOrDefault()?.Id == box.Id;

        // No question is asked when the last box goes or when no box has a WB code yet, because no
        // printed number can change then; otherwise the user chooses. Example: boxes 1–5 with
        // codes, delete box 3: the prompt says box 5 becomes box 4.
        var renumber = isLast ||
                       Boxes.All(b => b.WbBoxBarcode is null) ||
                       Confirm(
                           "Перенумеровать остальные короба? Короб " +
                           $"{Boxes[^1].Position} станет коробом {Boxes[^1].Position - 1}.\n\n" +
                           "Да — если этикетки коробов ещё НЕ печатали.\n" +
                           "Нет — если этикетки уже напечатаны и наклеены: номера на них должны остаться прежними.",
                           "Номера коробов", MessageBoxImage.Question, "Перенумеровать", "Оставить номера");

        await _service.DeleteBoxAsync(box.Id, renumber);
        // Cleared outside the guard so the goods list empties at once, and the reload below keeps
        // no box selected.
        CurrentBox = null;
        await LoadShipmentAsync();

        // The note about unchanged numbers is added only when the user chose to keep them.
        ShowMessage($"{box.Title} удалён." + (renumber | isLast ? "" : " Номера остальных коробов не изменились."), ScanState.Ok);
    }

    [RelayCommand]
    private async Task RenumberBoxesAsync()
    {
        if (SelectedShipment is not { } shipment) return;

        // The question is asked only when at least one box has a WB code; otherwise renumbering
        // runs straight away.
        if (Boxes.Any(b => b.WbBoxBarcode is not null) &&
            !Confirm(
                "Перенумеровать короба по порядку, без пропусков?\n\n" +
                "Если этикетки коробов уже напечатаны, номера на них перестанут совпадать — тогда их нужно перепечатать.",
                "Номера коробов", MessageBoxImage.Question, "Перенумеровать", "Отмена"))
            return;

        await _service.RenumberAsync(shipment.Id);
        await LoadShipmentAsync(CurrentBox?.Id);
        ShowMessage("Короба перенумерованы по порядку.", ScanState.Ok);
    }

    [RelayCommand]
    private async Task DuplicateBoxAsync()
    {
        if (CurrentBox is not { } box) return;

        var input = TextPromptWindow.Ask(
            "Размножить короб",
            $"СКОЛЬКО ЕЩЁ ТАКИХ КОРОБОВ, КАК {box.Title.ToUpper()}?",
            "1", "Создать");
        if (input is null) return;

        // Only the number format is checked here; any limits on the count are left to the service,
        // whose ShipmentException is shown by Try.
        if (!int.TryParse(input.Trim(), out var copies))
        {
            ShowError("Введите число.");
            return;
        }

        await Try(async () =>
        {
            // Returns the position of the first new box; e.g. first 7 with 3 copies gives the
            // range "7–9" in the message.
            var first = await _service.DuplicateBoxAsync(box.Id, copies);
            await LoadShipmentAsync(box.Id);

            ShowMessage(copies == 1
                    ? $"Создан короб {first} с тем же содержимым."
                    : $"Созданы короба {first}–{first + copies - 1} с тем же содержимым.",
                ScanState.Ok);
        });
    }

    [RelayCommand]
    private async Task ToggleMixAsync(BoxRow box)
    {
        if (!box.CanToggleMix) return;

        await _service.SetForceMixAsync(box.Id, !box.ForceMix);
        await LoadShipmentAsync(CurrentBox?.Id);

        // Read after the reload because changing one box can shift the mix numbers of other boxes.
        var number = Boxes.FirstOrDefault(b => b.Id == box.Id)?.MixNumber;
        ShowMessage(number is { }
            ? $"{box.Title} — микс № {number}: на этикетке будет «КОРОБ-{number}». " +
              "Номера остальных миксов могли сдвинуться."
            : $"{box.Title}: на этикетке будет артикул. " +
              "Номера остальных миксов могли сдвинуться.", ScanState.Ok);
    }

    [RelayCommand]
    private async Task AddByArticleAsync()
    {
        if (CurrentBox is not { } box || _cabinets.Active is not { } cabinet)
        {
            ShowError("Сначала выберите короб.");
            return;
        }

        var window = new ArticlePickerWindow(
            box.Title,
            query => _service.FindProductsAsync(cabinet.Id, query))
        {
            Owner = Application.Current.MainWindow,
        };

        if (window.ShowDialog() != true) return;

        await _service.AddItemsAsync(box.Id, window.Result);
        await LoadShipmentAsync(box.Id);
        ShowMessage($"Добавлено в {box.Title.ToLower()}: {window.Result.Sum(r => r.Quantity)} шт.", ScanState.Ok);
    }

    // --- скан ---

    [RelayCommand]
    private async Task ScanAsync()
    {
        var barcode = ScanText;
        // The field is cleared before any check so the scanner's next code always lands in an
        // empty box.
        ScanText = "";

        if (SelectedShipment is not { } shipment || string.IsNullOrWhiteSpace(barcode)) return;

        // The service decides whether the code is a box code or a product and reports the result
        // kind and the box it applies to.
        var result = await _service.ScanAsync(shipment.Id, CurrentBox?.Id, barcode);

        switch (result.Kind)
        {
            case ScanKind.BoxSelected:
                // Set outside the guard, so OnCurrentBoxChanged loads this box's goods.
                CurrentBox = Boxes.FirstOrDefault(b => b.Id == result.BoxId);
                ShowMessage(
                    result.Message,
                    ScanState.Ok,
                    CurrentBox is not { } box
                        ? null
                        : new ScanCard(
                            ScanCardKind.Place, box.Title,
                            box.HasCode ? $"ШК {box.CodeText} · {box.Details}" : box.Details,
                            "Короб выбран — сканируйте товары"));
                ScanSounds.Box();
                break;

            case ScanKind.ItemAdded:
                // For ItemAdded the result carries both box id and barcode; pushing them lets
                // UndoLastScanAsync remove exactly this unit later.
                _undo.Push((result.BoxId!.Value, result.Barcode!));
                // Passing the scanned box id makes it the current box, so Items below holds that
                // box's goods once the awaited reload ends.
                await LoadShipmentAsync(result.BoxId);

                // The card is built from the reloaded rows so its counts already include the
                // scanned unit.
                var added = Items.FirstOrDefault(i => i.Barcode == result.Barcode);
                ShowMessage(result.Message, ScanState.Ok, added is null || CurrentBox is not { } current ? null : new ScanCard(
                    ScanCardKind.Item,
                    added.TechSize.Length > 0 ? $"{added.VendorCode} · {added.TechSize}" : added.VendorCode,
                    added.Title,
                    $"+1 в {current.Title.ToLower()} · всего в коробе {current.Quantity} шт.",
                    added.PhotoUrl,
                    added.Quantity.ToString(),
                    "этого товара",
                    "+1"));
                ScanSounds.Ok();
                break;

            // Every other result kind is shown as an error with its sound.
            default:
                ShowError(result.Message);
                break;
        }
    }

    /// <summary>Отменить последний скан: убрать товар из короба.</summary>
    [RelayCommand]
    private async Task UndoLastScanAsync()
    {
        if (!_undo.TryPop(out var last))
        {
            ShowError("Отменять нечего.");
            return;
        }

        // Undo is one step at a time; repeated calls walk back through earlier scans, even across
        // boxes.
        await _service.UndoAddAsync(last.BoxId, last.Barcode);
        await LoadShipmentAsync(last.BoxId);
        ShowMessage($"Отменён скан {last.Barcode}.", ScanState.Ok);
    }

    // --- строки короба ---

    [RelayCommand]
    private async Task IncreaseAsync(ItemRow item)
    {
        await ChangeQuantityAsync(item, item.Quantity + 1);
    }

    [RelayCommand]
    private async Task DecreaseAsync(ItemRow item)
    {
        await ChangeQuantityAsync(item, item.Quantity - 1);
    }

    [RelayCommand]
    private async Task RemoveItemAsync(ItemRow item)
    {
        await ChangeQuantityAsync(item, 0);
    }

    /// <summary>
    /// Quantities are clamped at zero, so Decrease on a row of 0 sends 0 rather than -1; RemoveItem
    /// relies on 0 as well.
    /// </summary>
    public async Task ChangeQuantityAsync(ItemRow item, int quantity)
    {
        if (CurrentBox is not { } box) return;

        await _service.SetQuantityAsync(box.Id, item.Barcode, Math.Max(0, quantity));
        await LoadShipmentAsync(box.Id);
    }

    // --- загрузка ---

    private async Task LoadShipmentsAsync(int? selectId = null)
    {
        var cabinet = _cabinets.Active;
        HasCabinet = cabinet is not null;

        // With no active cabinet the list stays empty and the screen shows no shipment.
        var list = cabinet is null ? [] : await _service.ListAsync(cabinet.Id);

        // Guarded so that setting SelectedShipment here does not fire LoadShipmentAsync. The one
        // explicit load follows after the guard is released.
        var before = SelectedShipment?.Id;
        _loading = true;
        try
        {
            Shipments.Clear();
            foreach (var s in list) Shipments.Add(s);

            // Prefers the requested id, falls back to the first shipment, and ends with null when
            // the list is empty.
            SelectedShipment = Shipments.FirstOrDefault(s => s.Id == selectId) ?? Shipments.FirstOrDefault();
            // Undo entries hold box ids of the shipment selected before.
            if (SelectedShipment?.Id != before) _undo.Clear();
        }
        finally
        {
            _loading = false;
        }

        // The single load for the new selection, run after the guard is released.
        await LoadShipmentAsync();
    }

    /// <summary>
    /// All data is fetched first and only then the guard is set, so no await happens while
    /// collections are half rebuilt.
    /// </summary>
    private async Task LoadShipmentAsync(int? keepBoxId = null)
    {
        HasShipment = SelectedShipment is not null;

        var shipment = SelectedShipment is null ? null : await _service.GetAsync(SelectedShipment.Id);
        var cabinet = _cabinets.Active;

        // Product info for every barcode of the shipment is needed for vendor codes, line counts
        // and mix numbers.
        var info = shipment is null || cabinet is null
            ? new Dictionary<string, ProductInfo>()
            : await _service.GetProductInfoAsync(
                cabinet.Id, shipment.Boxes.SelectMany(b => b.Items).Select(i => i.Barcode));

        _loading = true;
        try
        {
            // An explicit box id wins over the current selection, so commands can move the
            // selection to a new or scanned box.
            var currentId = keepBoxId ?? CurrentBox?.Id;

            Boxes.Clear();

            if (shipment is not null)
            {
                // Mix numbers depend on every box of the shipment, so they are computed once for
                // all boxes before the rows are built.
                var mixNumbers = FboShipmentService.MixNumbers(shipment.Boxes, info);

                foreach (var box in shipment.Boxes)
                {
                    // Lines are distinct vendor codes, with the barcode standing in when none is
                    // known; two sizes of one article in a box count as one line.
                    var lineCount = box.Items
                        .Select(i => info.GetValueOrDefault(i.Barcode)?.VendorCode ?? i.Barcode)
                        .Distinct()
                        .Count();

                    Boxes.Add(new BoxRow(
                        box.Id,
                        box.Position,
                        box.WbBoxBarcode,
                        box.Items.Sum(i => i.Quantity),
                        lineCount,
                        box.ForceMix,
                        mixNumbers.TryGetValue(box.Id, out var n) ? n : null));
                }
            }

            // Re-selected by id among the new rows; if the box no longer exists nothing is
            // selected.
            CurrentBox = Boxes.FirstOrDefault(b => b.Id == currentId);
            // True when any position differs from its place in the list, e.g. positions 1, 2, 4
            // give 4 at index 2, where 3 is expected.
            HasNumberGaps = Boxes.Where((b, i) => b.Position != i + 1).Any();

            var filledBoxes = Boxes.Count(b => b.Quantity > 0);
            var totalItems = Boxes.Sum(b => b.Quantity);

            Totals = shipment is null
                ? ""
                : $"Коробов: {Boxes.Count} · с товаром: {filledBoxes} · товаров: {totalItems} шт.";

            UpdateSteps(shipment);

            // в списке поставок по ходу работы меняются и короба, и товары
            if (SelectedShipment is { } summary)
            {
                var index = Shipments.IndexOf(summary);
                if (index >= 0)
                {
                    // A copy of the summary record with fresh counts, so the list row and
                    // selection show current totals.
                    var updated = summary with
                    {
                        Boxes = Boxes.Count,
                        FilledBoxes = filledBoxes,
                        Items = totalItems,
                    };
                    Shipments[index] = updated;
                    // Set under the guard, so replacing the selected row does not start another
                    // load.
                    SelectedShipment = updated;
                }
            }
        }
        finally
        {
            _loading = false;
        }

        // Passing the same snapshot avoids reading the shipment again for the goods list.
        await LoadItemsAsync(shipment);
    }

    /// <summary>
    /// Товары выбранного короба. <paramref name="shipment"/> — тот же срез, что уже
    /// загружен в <see cref="LoadShipmentAsync"/>; передав его, короб не читается из
    /// БД во второй раз.
    /// </summary>
    private async Task LoadItemsAsync(Shipment? shipment = null)
    {
        // The list is cleared and the ticket taken before any await, so a newer call always wins.
        Items.Clear();
        var load = ++_itemLoads;

        // With no box, cabinet or shipment the list stays empty and only focus returns to the scan
        // field.
        if (CurrentBox is not { } box || _cabinets.Active is not { } cabinet || SelectedShipment is null)
        {
            FocusScanRequested?.Invoke();
            return;
        }

        shipment ??= await _service.GetAsync(SelectedShipment.Id);

        var items = shipment?.Boxes.FirstOrDefault(b => b.Id == box.Id)?.Items ?? [];

        var info = await _service.GetProductInfoAsync(
            cabinet.Id, items.Select(i => i.Barcode));
        // A load overtaken by a newer one (another box, a reload) leaves the list to it.
        if (load != _itemLoads) return;

        foreach (var item in items)
        {
            var product = info.GetValueOrDefault(item.Barcode);

            Items.Add(new ItemRow(
                item.Barcode,
                product?.VendorCode ?? "не найден в номенклатуре",
                product?.TechSize ?? "",
                product?.Title ?? "",
                item.Quantity,
                product?.PhotoUrl));
        }

        FocusScanRequested?.Invoke();
    }

    /// <summary>
    /// Если выгрузка совпадает с текущим составом — продолжаем без вопросов.
    /// Иначе спрашиваем: WB принимает только то, что в файле, и расходимость
    /// потом не исправишь.
    /// </summary>
    private async Task<bool> ConfirmCompositionAsync(int shipmentId)
    {
        var diff = await _service.CompareWithExportedAsync(shipmentId);
        if (!diff.HasChanges) return true;

        // At most eight changes are listed; e.g. 11 changes show eight lines and "… и ещё 3".
        var details = string.Join("\n", diff.Changes.Take(8)) +
                      (diff.Changes.Count > 8 ? $"\n… и ещё {diff.Changes.Count - 8}" : "");

        return Confirm(
            $"Состав поставки изменился после выгрузки в WB: было {diff.ExportedTotal} шт., сейчас {diff.CurrentTotal} шт.\n\n" +
            $"{details}\n\n" +
            "WB примет только то количество, что загружено в кабинет. Лучше выгрузить состав заново и обновить его в WB.\n\n" +
            "Всё равно продолжить?",
            "Состав изменился", MessageBoxImage.Warning, "Продолжить");
    }

    // --- ошибки, выбор файлов ---

    private async Task Try(Func<Task> action)
    {
        // Only these two exception types become on-screen errors; any other exception leaves the
        // command.
        try
        {
            await action();
        }
        catch (ShipmentException ex)
        {
            ShowError(ex.Message);
        }
        catch (WbBoxFileException ex)
        {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Returns null both when the dialog is cancelled and when the file cannot be read; in the
    /// second case the error is already shown.
    /// </summary>
    private List<WbBoxRow>? PickWbFile(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = "Excel (*.xlsx)|*.xlsx",
            InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        };
        if (dialog.ShowDialog() != true) return null;

        try
        {
            return WbBoxFile.Read(dialog.FileName);
        }
        catch (WbBoxFileException ex)
        {
            ShowError(ex.Message);
            return null;
        }
    }

    private static string? PickSavePath(string title, string fileName)
    {
        // Shipment names may contain characters a file name cannot hold; each one becomes an
        // underscore, e.g. "A/B" gives "A_B.xlsx".
        foreach (var c in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(c, '_');

        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = fileName + ".xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Defaults give a plain yes/cancel question; danger marks destructive confirmations.
    /// </summary>
    private static bool Confirm(
        string text,
        string caption,
        MessageBoxImage icon,
        string yes = "Да",
        string no = "Отмена",
        bool danger = false)
        => AppDialog.Confirm(text, caption, yes, no, danger, icon);

    private void ShowMessage(string text, ScanState state, ScanCard? card = null)
    {
        ScanCard = card;
        ScanMessage = text;
        ScanState = state;
    }

    /// <summary>
    /// Errors use the same message area as scans and add the error sound for the scanner operator.
    /// </summary>
    private void ShowError(string text)
    {
        ShowMessage(text, ScanState.Error);
        ScanSounds.Error();
    }

    // --- шаги и памятка ---

    private static bool LabelsPrinted(int shipmentId)
        => AppSettings.Load().FboLabelsPrinted.Contains(shipmentId);

    /// <summary>
    /// Settings are loaded and saved on each change; an unchanged flag returns early without
    /// writing.
    /// </summary>
    private static void SetLabelsPrinted(int shipmentId, bool printed)
    {
        var settings = AppSettings.Load();
        if (settings.FboLabelsPrinted.Contains(shipmentId) == printed) return;

        if (printed) settings.FboLabelsPrinted.Add(shipmentId);
        else settings.FboLabelsPrinted.Remove(shipmentId);

        // The list is capped at 200 ids by dropping entries from the front, e.g. 201 entries lose
        // the one at index 0.
        if (settings.FboLabelsPrinted.Count > 200)
            settings.FboLabelsPrinted.RemoveRange(0, settings.FboLabelsPrinted.Count - 200);

        settings.Save();
    }

    private void UpdateSteps(Shipment? shipment)
    {
        Steps.Clear();
        if (shipment is null) return;

        var filledCount = Boxes.Count(b => b.Quantity > 0);
        var filledWithCode = Boxes.Count(b => b.Quantity > 0 && b.WbBoxBarcode is not null);
        var anyCode = Boxes.Any(b => b.WbBoxBarcode is not null);
        // False when no box has goods, so an empty shipment never counts as having its codes.
        var allFilledHaveCodes = filledCount > 0 && filledWithCode == filledCount;

        // The composition step counts as done when it was exported, or when every box with goods
        // already has a WB code.
        var compositionDone = shipment.CompositionExportedAt is not null || (allFilledHaveCodes && anyCode);
        // Labels and the fill file count as done only while every box with goods has a code, so a
        // new box without a code reopens them.
        var labelsDone = allFilledHaveCodes && LabelsPrinted(shipment.Id);
        var fillFileDone = allFilledHaveCodes && shipment.Status == ShipmentStatus.Exported;

        var done = new[] { compositionDone, allFilledHaveCodes, labelsDone, fillFileDone };
        // The current step is the first one not done; with no goods nothing is highlighted, and
        // when all are done IndexOf gives -1 too.
        var current = filledCount == 0 ? -1 : Array.IndexOf(done, false);

        StepState State(int index)
        {
            if (done[index]) return StepState.Done;
            return index == current ? StepState.Current : StepState.Todo;
        }

        Steps.Add(new FboStep(1, "Состав для WB",
            shipment.CompositionExportedAt is { } exported
                ? $"выгружен {exported:dd.MM HH:mm}"
                : compositionDone ? "не нужен: ШК уже есть" : "Excel: штрихкод и количество", State(0),
            "Штрихкоды и количество — загрузить в кабинете WB на первом шаге создания поставки"));
        Steps.Add(new FboStep(2, "ШК коробов из WB",
            filledCount == 0 ? "файл из кабинета WB" : $"привязано {filledWithCode} из {filledCount}", State(1),
            "Файл ШК коробов из кабинета WB: ШК раздаются коробам с товаром по порядку номеров"));
        Steps.Add(new FboStep(3, "Этикетки коробов",
            labelsDone ? "отправлены на печать" : "40×58, любой принтер", State(2),
            "Этикетки 40×58: артикул для моно-коробов, «КОРОБ-N» для микса"));
        Steps.Add(new FboStep(4, "Файл наполнения",
            fillFileDone ? "выгружен" : "Excel для кабинета WB", State(3),
            "Файл наполнения коробов — загрузить в кабинете WB"));
    }

    /// <summary>
    /// Each step button runs the command of its number; any other number does nothing.
    /// </summary>
    [RelayCommand]
    private async Task RunStepAsync(FboStep step)
    {
        switch (step.Number)
        {
            case 1: await ExportCompositionAsync(); break;
            case 2: await ImportBoxCodesAsync(); break;
            case 3: await PrintLabelsAsync(); break;
            case 4: await ExportAsync(); break;
        }
    }
}
