using System.Collections.ObjectModel;
using System.Windows;
using BoxFlow.App.Labels;
using BoxFlow.App.Services;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BoxFlow.App.ViewModels;

/// <summary>
/// Склад: адреса хранения (стеллаж, полка, ячейка) и раскладка сканом. Скан этикетки адреса
/// открывает адрес, скан товара привязывает его к открытому адресу. Этикетки полок с QR.
/// </summary>
public partial class StorageViewModel : ObservableObject
{
    private readonly StorageService _service;
    private readonly CabinetService _cabinets;

    private bool _loading;

    /// <summary>Все адреса по порядку обхода; галочка — в печать этикеток.</summary>
    public ObservableCollection<AddressRow> Addresses { get; } = [];

    /// <summary>Что лежит на открытом адресе.</summary>
    public ObservableCollection<LocationView> Items { get; } = [];

    [ObservableProperty]
    private AddressRow? _selectedAddress;

    /// <summary>Открытый адрес: на него привязывается отсканированный товар.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCurrentAddress))]
    private AddressView? _currentAddress;

    public bool HasCurrentAddress => CurrentAddress is not null;

    [ObservableProperty]
    private string _scanText = "";

    [ObservableProperty]
    private string _scanMessage = "";

    [ObservableProperty]
    private ScanState _scanState = ScanState.None;

    [ObservableProperty]
    private ScanCard? _scanCard;

    [ObservableProperty]
    private bool _hasCabinet;

    /// <summary>Привязывать весь артикул (все размеры), а не только отсканированный размер.</summary>
    [ObservableProperty]
    private bool _wholeArticle;

    // Новый диапазон адресов: стеллаж, полки с/по, ячейки с/по (ячейки можно не указывать).
    [ObservableProperty] private string _newRack = "";
    [ObservableProperty] private string _shelfFrom = "1";
    [ObservableProperty] private string _shelfTo = "1";
    [ObservableProperty] private string _cellFrom = "";
    [ObservableProperty] private string _cellTo = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PrintText))]
    private int _checkedCount;

    public string PrintText => CheckedCount > 0 ? $"Печать этикеток ({CheckedCount})" : "Печать этикеток";

    /// <summary>Попросить экран вернуть фокус в поле скана.</summary>
    public event Action? FocusScanRequested;

    public StorageViewModel(StorageService service, CabinetService cabinets)
    {
        _service = service;
        _cabinets = cabinets;

        // Addresses are shared by all cabinets; what lies on them belongs to the active one.
        _cabinets.ActiveChanged += async (_, _) => await LoadAsync(CurrentAddress?.Id);
        _ = LoadAsync();
    }

    partial void OnSelectedAddressChanged(AddressRow? value)
    {
        // Programmatic selection during a reload must not open the address again.
        if (_loading || value is null) return;
        _ = OpenAsync(value.Address);
    }

    // --- адреса ---

    [RelayCommand]
    private async Task AddAddressesAsync()
    {
        if (!int.TryParse(ShelfFrom.Trim(), out var shelfFrom) || !int.TryParse(ShelfTo.Trim(), out var shelfTo))
        {
            ShowError("Полки: укажите номера числами, например с 1 по 5.");
            return;
        }

        int? cellFrom = null, cellTo = null;
        if (CellFrom.Trim().Length > 0 || CellTo.Trim().Length > 0)
        {
            if (!int.TryParse(CellFrom.Trim(), out var from) || !int.TryParse(CellTo.Trim(), out var to))
            {
                ShowError("Ячейки: укажите номера числами или оставьте оба поля пустыми.");
                return;
            }
            (cellFrom, cellTo) = (from, to);
        }

        await Try(async () =>
        {
            var added = await _service.AddAddressesAsync(NewRack, shelfFrom, shelfTo, cellFrom, cellTo);
            await LoadAsync(CurrentAddress?.Id);
            ShowMessage(added == 0 ? "Все эти адреса уже есть." : $"Добавлено адресов: {added}.", ScanState.Ok);
        });
    }

    [RelayCommand]
    private async Task DeleteAddressAsync(AddressRow row)
    {
        if (!AppDialog.Confirm(
                row.Items > 0
                    ? $"На адресе {row.Code} товаров: {row.Items}. Их привязка к адресу тоже удалится."
                    : $"Адрес {row.Code} удалится из списка.",
                $"Удалить адрес {row.Code}?", "Удалить", danger: true, image: MessageBoxImage.Warning))
            return;

        await _service.DeleteAddressAsync(row.Id);
        await LoadAsync(CurrentAddress?.Id == row.Id ? null : CurrentAddress?.Id);
        ShowMessage($"Адрес {row.Code} удалён.", ScanState.Ok);
    }

    /// <summary>Отметить все адреса для печати, а если все уже отмечены — снять отметки.</summary>
    [RelayCommand]
    private void CheckAll()
    {
        var check = Addresses.Any(a => !a.IsChecked);
        foreach (var row in Addresses) row.IsChecked = check;
    }

    /// <summary>Этикетки 58×40 с QR для отмеченных адресов.</summary>
    [RelayCommand]
    private void PrintLabels()
    {
        var rows = Addresses.Where(a => a.IsChecked).ToList();
        if (rows.Count == 0)
        {
            ShowError("Отметьте адреса, для которых нужны этикетки.");
            return;
        }

        var labels = rows.Select(r => LocationLabelView.Create(r.Address)).ToList();
        if (LabelPrinter.PrintHorizontal(labels, AppSettings.Load(), $"Этикетки адресов ({labels.Count})"))
            ShowMessage($"Этикетки адресов отправлены на печать: {labels.Count} шт.", ScanState.Ok);
    }

    // --- скан ---

    [RelayCommand]
    private async Task ScanAsync()
    {
        // The field is cleared before the await so the next scan can start at once.
        var text = ScanText;
        ScanText = "";
        if (string.IsNullOrWhiteSpace(text)) return;

        // Этикетка адреса (QR «BFL…» или код вида A-1-3) открывает адрес.
        var address = await _service.FindAddressAsync(text);
        if (address is not null)
        {
            await OpenAsync(address);
            ShowMessage("", ScanState.Ok, new ScanCard(
                ScanCardKind.Place, address.Code, LocationLabelView.Where(address), "Адрес открыт — сканируйте товары",
                CounterValue: Items.Count.ToString(), CounterLabel: "мест на адресе"));
            ScanSounds.Box();
            return;
        }

        if (_cabinets.Active is not { } cabinet) return;
        if (CurrentAddress is not { } current)
        {
            ShowError("Сначала отсканируйте этикетку адреса или выберите адрес в списке.");
            return;
        }

        await Try(async () =>
        {
            var before = Items.Select(i => i.Id).ToHashSet();
            var result = await _service.BindBarcodeAsync(cabinet.Id, current.Id, text, WholeArticle);
            await LoadAsync(current.Id);

            // The new place is the one that was not on the address before the scan.
            var added = Items.FirstOrDefault(i => !before.Contains(i.Id));
            ShowMessage(result.Message, ScanState.Ok, !result.Ok || added is null ? null : new ScanCard(
                ScanCardKind.Item,
                $"{added.Article} · {added.SizeText}",
                added.Name,
                result.Message,
                CounterValue: Items.Count.ToString(),
                CounterLabel: "мест на адресе",
                Delta: "+1"));
            ScanSounds.Ok();
        });
    }

    // --- товары на адресе ---

    [RelayCommand]
    private async Task UnbindAsync(LocationView item)
    {
        await _service.UnbindAsync(item.Id);
        await LoadAsync(CurrentAddress?.Id);
        ShowMessage($"{item.Article} · {item.SizeText} убран с адреса {CurrentAddress?.Code}.", ScanState.Ok);
    }

    [RelayCommand]
    private async Task MakePrimaryAsync(LocationView item)
    {
        await _service.MakePrimaryAsync(item.Id);
        await LoadAsync(CurrentAddress?.Id);
        ShowMessage($"{CurrentAddress?.Code} — основное место для {item.Article} · {item.SizeText}.", ScanState.Ok);
    }

    // --- загрузка ---

    private async Task OpenAsync(AddressView address)
    {
        CurrentAddress = address;
        // A scanned address is also shown as selected in the list.
        _loading = true;
        try { SelectedAddress = Addresses.FirstOrDefault(a => a.Id == address.Id); }
        finally { _loading = false; }
        await LoadItemsAsync();
    }

    /// <summary>Перечитывает адреса (отметки сохраняются) и товары открытого адреса.</summary>
    private async Task LoadAsync(int? openId = null)
    {
        HasCabinet = _cabinets.Active is not null;
        var list = await _service.ListAddressesAsync();
        var checkedIds = Addresses.Where(a => a.IsChecked).Select(a => a.Id).ToHashSet();

        _loading = true;
        try
        {
            Addresses.Clear();
            foreach (var a in list)
                Addresses.Add(new AddressRow(a, checkedIds.Contains(a.Id), _ => CheckedCount = Addresses.Count(x => x.IsChecked)));
            CheckedCount = Addresses.Count(x => x.IsChecked);

            // The open address is taken from the fresh list, so its item count is current; a
            // deleted address closes.
            CurrentAddress = list.FirstOrDefault(a => a.Id == openId);
            SelectedAddress = Addresses.FirstOrDefault(a => a.Id == openId);
        }
        finally
        {
            _loading = false;
        }

        await LoadItemsAsync();
    }

    private async Task LoadItemsAsync()
    {
        Items.Clear();
        if (CurrentAddress is { } address && _cabinets.Active is { } cabinet)
            foreach (var item in await _service.GetAddressItemsAsync(cabinet.Id, address.Id))
                Items.Add(item);
        FocusScanRequested?.Invoke();
    }

    // --- сообщения ---

    private async Task Try(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (StorageException ex)
        {
            ShowError(ex.Message);
        }
    }

    private void ShowMessage(string text, ScanState state, ScanCard? card = null)
    {
        ScanCard = card;
        ScanMessage = text;
        ScanState = state;
    }

    private void ShowError(string text)
    {
        ShowMessage(text, ScanState.Error);
        ScanSounds.Error();
    }
}
