/*
 * Turns the license manager's state into bindable status text, warning flags, block messages and
 * button availability. The constructor sends manager change events to the creating thread's
 * dispatcher and starts a one-minute timer that re-evaluates the state, refreshing over the
 * network once the last refresh is over six hours old. Events, timer ticks and the Buy, Refresh
 * and Register commands all end in Update, which recomputes every property from the current state.
 * With a null manager nothing is wired and Update returns at once.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using BoxFlow.App.Services;
using BoxFlow.Core.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BoxFlow.App.ViewModels;

/// <summary>Показ состояния лицензии, окно регистрации и покупки.</summary>
public partial class LicenseViewModel : ObservableObject
{
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(6);

    /// <summary>
    /// Null means licensing is off: Enabled is false and each command skips its work.
    /// </summary>
    private readonly LicenseManager? _manager;
    private readonly DispatcherTimer _timer;

    // status
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _statusWarning;

    // full-edition режим вместо блокировки
    [ObservableProperty] private bool _isBlocked;
    [ObservableProperty] private bool _isFull = true;
    [ObservableProperty] private bool _isFreeMode;
    [ObservableProperty] private string _buyText = "Продлить";
    [ObservableProperty] private string _lockedReason = "";

    [ObservableProperty] private string _blockTitle = "";
    [ObservableProperty] private string _blockMessage = "";
    [ObservableProperty] private bool _canBuy;
    [ObservableProperty] private bool _canCheck;
    [ObservableProperty] private bool _canTransfer;
    [ObservableProperty] private bool _isChecking;
    private DateTime _lastRefreshUtc;

    public LicenseViewModel(LicenseManager? manager)
    {
        _manager = manager;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        if (manager is null) return;

        // Captured here so Changed handlers raised on other threads run Update on the thread that
        // created the view model.
        var dispatcher = Dispatcher.CurrentDispatcher;
        manager.Changed += (_, _) => dispatcher.BeginInvoke(Update);
        _timer.Tick += async (_, _) =>
        {
            manager.Evaluate();
            // состояние может устареть — пере-проверяем раз в 6ч
            if (DateTime.UtcNow - _lastRefreshUtc > RefreshEvery)
                await RefreshAsync();
            Update();
        };
        _timer.Start();
        // Without this, the unset default value would make the first tick's age check exceed six
        // hours and refresh at once.
        _lastRefreshUtc = DateTime.UtcNow;
        Update();
    }

    /// <summary>Лицензия включена (апплай-сборка) — разделы могут блокироваться.</summary>
    public bool Enabled => _manager is not null;

    private void Update()
    {
        if (_manager is null) return;
        var state = _manager.State;
        var now = DateTime.UtcNow;
        int days = state.DaysLeft(now);
        var till = state.Token?.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy") ?? "";

        StatusText = state.Status switch
        {
            LicenseStatus.Active when state.Token!.IsTrial => $"Пробный период: {DaysText(days)}",
            LicenseStatus.Active => $"Лицензия до {till}",
            LicenseStatus.Expired or LicenseStatus.Moved => "Бесплатная версия",
            LicenseStatus.NotRegistered => "Нет лицензии",
            _ => "Нужна проверка лицензии",
        };
        // While working, warn when fewer than 5 days are left (3 days gives true); otherwise warn
        // only if free use is denied too.
        StatusWarning = state.CanWork ? days < 5 : !state.CanUseFree;

        IsFull = state.CanWork;
        IsFreeMode = !state.CanWork && state.CanUseFree;
        Services.Edition.IsFree = IsFreeMode;   // free-модель: разделы наружу

        // Renewal wording is used only for a paid token that still works; a trial, an expired
        // license or no token gets the purchase wording.
        BuyText = state.Token is { IsTrial: false } && state.CanWork
            ? "Продлить" : "Купить полную версию";

        LockedReason = state.Status switch
        {
            LicenseStatus.Expired => state.Token!.IsTrial
                ? "Пробный период закончился. Раздел работает в полной версии."
                : "Срок лицензии закончился. Раздел снова откроется после продления — все данные на месте.",
            LicenseStatus.Moved => state.Message
                ?? "Лицензия перенесена на другой компьютер. Перенесите её сюда или купите ещё одну.",
            LicenseStatus.OfflineTooLong => state.Message ?? "Нужна проверка лицензии через интернет.",
            _ => "Раздел работает в полной версии.",
        };

        // Full blocking applies only when even free use is denied; NotRegistered then gets
        // registration wording and other statuses get the manager's message.
        IsBlocked = !state.CanUseFree;     // только угроза → полная блокировка
        bool none = state.Status == LicenseStatus.NotRegistered;
        BlockTitle = none ? "Нужна регистрация" : "Проверьте дату и время";
        BlockMessage = none
            ? "Зарегистрируйтесь или перенесите лицензию на этот компьютер."
            : state.Message ?? "";
        CanBuy = state.Status == LicenseStatus.Expired;
        CanCheck = state.Status is LicenseStatus.Expired or LicenseStatus.OfflineTooLong or LicenseStatus.ClockRolledBack;
        CanTransfer = state.Status is LicenseStatus.NotRegistered or LicenseStatus.Moved;
    }

    /// <summary>
    /// Picks the Russian plural form: 1 or less (including negatives) is the last day, 2 to 4 use
    /// one form and 5 or more another; 3 gives "осталось 3 дня".
    /// </summary>
    private static string DaysText(int days) => days switch
    {
        <= 1 => "последний день",
        <= 4 => $"осталось {days} дня",
        _ => $"осталось {days} дней",
    };

    [RelayCommand]
    private void Buy()
    {
        if (_manager is not null)
            Views.BuyWindow.Show(_manager);
        Update();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // IsChecking keeps a timer tick and the command from overlapping; the finally block clears
        // it and runs Update even if the refresh throws.
        if (_manager is null || IsChecking) return;
        IsChecking = true;
        try
        {
            // Stamped before awaiting, so a failed refresh still waits six hours before the timer
            // tries again.
            _lastRefreshUtc = DateTime.UtcNow;
            await _manager.RefreshAsync();
        }
        finally
        {
            IsChecking = false;
            Update();
        }
    }

    [RelayCommand]
    private void Register()
    {
        if (_manager is not null)
            // free-модель: работа есть всегда — «Отказаться» просто закрывает
            Views.RegistrationWindow.Show(
                _manager, atStartup: false, transfer: _manager.State.Status == LicenseStatus.Moved);
        Update();
    }

}
