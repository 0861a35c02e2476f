/*
 * Builds the app shell's navigation and cabinet picker from the injected page view models.
 * SelectedSection is the one source of truth, and SelectedMainSection and IsSettingsSelected are
 * derived from it by comparing it to SettingsSection by reference. Handlers attached in the
 * constructor keep several things in step with their sources: the FBS badge, the locks on paid
 * sections, UiScale and the cabinet list. Commands and AppNav requests only change
 * SelectedSection. While the cabinet list is being rebuilt, a guard flag stops the restored
 * selection from being written back as a new active cabinet.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using BoxFlow.App.Services;
using BoxFlow.Core.Models;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BoxFlow.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly CabinetService _cabinets;
    /// <summary>
    /// True only during the synchronous rebuild in ReloadCabinetsAsync, so refilling the list
    /// doesn't trigger SetActiveAsync.
    /// </summary>
    private bool _reloading;

    public IReadOnlyList<NavItem> Sections { get; }
    /// <summary>Меню без «Настроек» — оно живёт внизу боковой панели.</summary>
    public ICollectionView MainSections { get; }
    public NavItem SettingsSection { get; }
    public LicenseViewModel License { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedMainSection), nameof(IsSettingsSelected))]
    private NavItem _selectedSection;

    /// <summary>Выбор в боковом списке; нижний «Настройки» сюда не входит.</summary>
    public NavItem? SelectedMainSection
    {
        // When Settings is open this returns null, so the side list shows no selection.
        get => ReferenceEquals(SelectedSection, SettingsSection) ? null : SelectedSection;
        // Null is ignored, so a bound list that clears its selection can't overwrite the open
        // section.
        set { if (value != null) SelectedSection = value; }
    }
    /// <summary>Открыты «Настройки» в каркасе.</summary>
    public bool IsSettingsSelected => ReferenceEquals(SelectedSection, SettingsSection);

    public ObservableCollection<Cabinet> Cabinets { get; } = [];
    [ObservableProperty] private Cabinet? _selectedCabinet;

    /// <summary>Общий масштаб интерфейса; повторяет ThemeManager.Scale.</summary>
    [ObservableProperty] private double _uiScale = 1.0;
    [ObservableProperty] private bool _isMenuCollapsed;

    public MainViewModel(
        CabinetService cabinets,
        FboViewModel fbo,
        FbsViewModel fbs,
        StorageViewModel storage,
        NomenclatureViewModel nomenclature,
        LabelsViewModel labels,
        UpdViewModel upd,
        WithdrawViewModel withdraw,
        SettingsViewModel settings,
        LicenseViewModel license)
    {
        _cabinets = cabinets;
        License = license;
        var fbsItem = new NavItem("Поставки FBS", "Сборочные задания: сборка сканом, стикеры, передача в доставку", fbs,
            "ShoppingBag", "СБОРКА")
        {
            HeaderActions = fbs,
            Paid = ["Сборка сканом: товар → заказ → стикер WB печатается сам",
                    "Код Честного знака уходит в WB как КИЗ прямо при сборке",
                    "Поставки, передача в доставку и лист подбора по адресам склада",
                    "Счётчик новых заказов прямо в меню"],
        };
        SettingsSection = new NavItem("Настройки", "Кабинеты WB, оформление, Честный знак", settings, "Settings");
        Sections =
        [
            new NavItem("Поставки FBO", "Короба и файл наполнения для склада WB", fbo, "Package", "СБОРКА")
            {
                Paid = ["Короба сканом: ШК коробов WB, моно и миксы",
                        "Файл наполнения для WB — штрихкоды текстом, без ошибок «ШК не найден»",
                        "Этикетки коробов 58×40"],
            },
            fbsItem,
            new NavItem("Склад", "Адреса хранения: стеллаж, полка, ячейка — маршрут сборки", storage, "Warehouse", "СКЛАД")
            {
                Paid = ["Адреса хранения: стеллаж, полка, ячейка",
                        "Раскладка сканом и этикетки полок с QR",
                        "Маршрут сборки FBS по адресам — меньше ходить по складу"],
            },
            new NavItem("Номенклатура", "Товары и штрихкоды из WB", nomenclature, "LayoutList", "СКЛАД"),
            new NavItem("Этикетки", "ШК товаров для маркировки и возвратов: свои шаблоны любого размера", labels, "Tag", "СКЛАД")
            {
                Paid = ["Свои шаблоны этикеток любого размера",
                        "Печать с кодами Честного знака: заказ кодов в СУЗ и ввод в оборот",
                        "Свой шаблон для каждой категории товаров"],
            },
            new NavItem("УПД для WB", "УПД по маркировке после приёмки: проверка кодов и отправка через ЭДО Лайт", upd, "FileText", "ЧЕСТНЫЙ ЗНАК", HideHeader: true),
            new NavItem("Вывод из оборота", "Проданные FBS-товары из отчёта WB → вывод их кодов из оборота в Честном знаке (дистанционная продажа)", withdraw, "PackageMinus", "ЧЕСТНЫЙ ЗНАК"),
            SettingsSection,
        ];
        // Shortcuts follow list order with Settings last: the seven main sections get Ctrl+1 to
        // Ctrl+7, and Settings gets Ctrl+8.
        for (var i = 0; i < Sections.Count; i++)
            Sections[i].Shortcut = $"Ctrl+{i + 1}";

        // Takes a snapshot list without Settings. Grouping by Group puts items that share a label,
        // such as "СКЛАД", under one header.
        MainSections = new ListCollectionView(Sections.Where(s => !ReferenceEquals(s, SettingsSection)).ToList());
        MainSections.GroupDescriptions.Add(new PropertyGroupDescription(nameof(NavItem.Group)));

        // With no active cabinet, the app opens on Settings. Assigning the backing fields skips
        // change notifications and the generated On…Changed hooks.
        _selectedSection = cabinets.Active is null ? SettingsSection : Sections[0];
        // Setting the field directly means loading the value doesn't immediately save it back
        // through OnIsMenuCollapsedChanged.
        _isMenuCollapsed = AppSettings.Load().MenuCollapsed;

        _uiScale = ThemeManager.Scale;
        ThemeManager.ScaleChanged += () => UiScale = ThemeManager.Scale;

        // Значок меню ставим сразу и обновляем при каждой смене счётчика новых заказов.
        fbsItem.Badge = fbs.NewCount > 0 ? fbs.NewCount.ToString() : "";
        // A count of zero gives an empty badge, so HasBadge becomes false and the badge is hidden.
        fbs.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FbsViewModel.NewCount))
                fbsItem.Badge = fbs.NewCount > 0 ? fbs.NewCount.ToString() : "";
        };

        // Sets the locks once for the current license. After that they are recomputed only when
        // IsFull changes.
        UpdateLocks();
        license.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(LicenseViewModel.IsFull)) UpdateLocks(); };

        // Переход в раздел по команде извне (строки дашборда).
        AppNav.Requested += key =>
        {
            // Sections are found by content type or held reference. Unknown keys give null and
            // leave the selection unchanged.
            NavItem? item = key switch
            {
                AppNav.Settings => SettingsSection,
                AppNav.Fbo => Sections.FirstOrDefault(s => s.Content is FboViewModel),
                AppNav.Fbs => fbsItem,
                AppNav.Labels => Sections.FirstOrDefault(s => s.Content is LabelsViewModel),
                _ => null,
            };
            if (item is not null) SelectedSection = item;
        };

        // Любое изменение кабинетов — перечитываем список.
        _cabinets.CabinetsChanged += async (_, _) => await ReloadCabinetsAsync();
        // The first load is fire-and-forget; the constructor doesn't wait for the cabinet list.
        _ = ReloadCabinetsAsync();
    }

    private void UpdateLocks()
    {
        // A section locks only if it has a Paid list and the license isn't full, so Номенклатура
        // is never locked.
        foreach (var s in Sections) s.IsLocked = s.IsPaid && !License.IsFull;
    }

    [RelayCommand]
    private void OpenSettings() => SelectedSection = SettingsSection;

    [RelayCommand]
    private void GoToSection(string? index)
    {
        // The parameter is a zero-based index string, so "0" opens FBO (Ctrl+1) and "7" opens
        // Settings. Non-numbers and "8" or above do nothing.
        if (int.TryParse(index, out var i) && i >= 0 && i < Sections.Count)
            SelectedSection = Sections[i];
    }

    [RelayCommand]
    private void ToggleMenu() => IsMenuCollapsed = !IsMenuCollapsed;

    private async Task ReloadCabinetsAsync()
    {
        // The await happens before the flag is set, so the flag covers only the synchronous
        // rebuild below.
        var all = await _cabinets.ListAsync();
        _reloading = true;
        try
        {
            Cabinets.Clear();
            foreach (var c in all) Cabinets.Add(c);
            // If there is no active cabinet, or it isn't in the list, the selection becomes null.
            SelectedCabinet = Cabinets.FirstOrDefault(c => c.Id == _cabinets.Active?.Id);
        }
        finally { _reloading = false; }
    }

    partial void OnSelectedCabinetChanged(Cabinet? value)
    {
        // Only user changes made outside a reload persist; the call isn't awaited.
        if (!_reloading && value is not null) _ = _cabinets.SetActiveAsync(value.Id);
    }

    partial void OnIsMenuCollapsedChanged(bool value)
    {
        // Reads the stored settings, changes only MenuCollapsed and saves them.
        var s = AppSettings.Load();
        s.MenuCollapsed = value;
        s.Save();
    }
}
