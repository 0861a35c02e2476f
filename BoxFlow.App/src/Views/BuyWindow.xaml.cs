/*
 * A modal payment dialog opened through the static Show. It first lists fallback plans with the
 * buttons disabled, then Loaded swaps in the plans returned by the manager. Picking a plan creates
 * a payment, remembers the current expiry, opens the payment URL in the browser and starts a
 * 5-second poll for up to 20 minutes. Each poll or manual check refreshes the licence state and
 * counts the payment as received once the token's expiry passes the remembered value and the state
 * allows work. Polling stops on success, on timeout and when the window closes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using BoxFlow.Core.Licensing;

namespace BoxFlow.App.Views;

/// <summary>
/// Окно оплаты.
///
/// Список тарифов приходит с сервера — менять цены можно без обновлений программы.
/// Если подключиться не вышло, показываются тарифы, вшитые в код: запасной
/// вариант, по которому цену уже не поменять.
///
/// Оплата идёт во внешнем браузере: нужная система поддержки карт и документы,
/// а программе незачем вводить карту. После оплаты окно само проверяет статус —
/// каждые несколько секунд, чтобы не заставлять жать кнопку.
/// </summary>
public partial class BuyWindow : Window
{
    private readonly LicenseManager _manager;
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// This is the expiry recorded before payment, or DateTime.MinValue without a token, in which
    /// case any later token counts as paid.
    /// </summary>
    private DateTime _expiresBefore;
    /// <summary>
    /// Polling deadline, set 20 minutes after the payment page opens.
    /// </summary>
    private DateTime _pollUntil;

    private BuyWindow(LicenseManager manager)
    {
        InitializeComponent();
        _manager = manager;
        ShowPlans(LicensePlans.Fallback);
        // Plan buttons stay disabled until the Loaded handler has replaced the fallback list.
        Plans.IsEnabled = false;

        Loaded += async (_, _) =>
        {
            var (plans, fresh) = await _manager.GetPlansAsync();
            ShowPlans(plans);
            Plans.IsEnabled = true;
            // When fresh is false the buttons are still enabled, and only the warning tells the
            // user that payment will fail.
            if (!fresh) ShowMessage("Нет связи с сервером — цены могут быть неактуальны, оплата сейчас не пройдёт. Проверьте интернет.");
        };
        ShowCurrent();

        _poll.Tick += async (_, _) => await CheckPaidAsync(auto: true);
        // Closing the window stops the poll, so ticks do not keep refreshing after the dialog is
        // gone.
        Closed += (_, _) => _poll.Stop();
    }

    /// <summary>
    /// The monthly price is rounded to whole roubles and grouped with a space; for example 12000
    /// over 12 months gives "1 000 ₽ в месяц".
    /// </summary>
    private void ShowPlans(IReadOnlyList<LicensePlan> plans)
        => Plans.ItemsSource = plans.Select(p => new
        {
            p.Months,
            p.Title,
            p.PriceRub,
            PerMonth = $"{(int)Math.Round((double)p.PriceRub / p.Months):# ###} ₽ в месяц",
        }).ToList();

    public static void Show(LicenseManager manager)
    {
        new BuyWindow(manager)
        { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    private void ShowCurrent()
    {
        var token = _manager.State.Token;
        // Without a token the text is empty; otherwise it shows the email with the trial or
        // licence end in local time, or the expired note.
        CurrentText.Text = token is null ? "" :
            $"{token.Email} · " +
            (token.ExpiresUtc > DateTime.UtcNow
                ? (token.IsTrial ? "пробный период до " : "лицензия до ") + token.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                : "срок закончился");
    }

    private async void OnPlan(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the month count as a boxed int.
        var months = (int)((System.Windows.Controls.Button)sender).Tag;
        Plans.IsEnabled = false;
        ShowMessage("Создаём платёж…");
        // The finally block re-enables the plan buttons on every path, including failure and
        // exceptions.
        try
        {
            var result = await _manager.CreatePaymentAsync(months);
            // A failed result and a missing URL both end here, with the server's message preferred
            // over the generic one.
            if (!result.Ok || result.PaymentUrl is null)
            {
                ShowMessage(result.Message ?? "Не удалось создать платёж. Попробуйте позже.");
                return;
            }

            // The expiry is recorded before the browser opens, so later checks compare against the
            // pre-payment value.
            _expiresBefore = _manager.State.Token?.ExpiresUtc ?? DateTime.MinValue;
            // UseShellExecute lets the OS open the URL in the default browser.
            Process.Start(new ProcessStartInfo(result.PaymentUrl) { UseShellExecute = true });
            ShowMessage("Страница оплаты открылась в браузере. После оплаты вернитесь сюда — окно само увидит оплату.");
            CheckButton.Visibility = Visibility.Visible;
            _pollUntil = DateTime.UtcNow.AddMinutes(20);
            _poll.Start();
        }
        finally { Plans.IsEnabled = true; }
    }

    private async void OnCheck(object sender, RoutedEventArgs e) => await CheckPaidAsync(auto: false);

    private async Task CheckPaidAsync(bool auto)
    {
        // Automatic ticks past the deadline stop the timer, while the manual check keeps working.
        if (auto && DateTime.UtcNow > _pollUntil) { _poll.Stop(); return; }
        var state = await _manager.RefreshAsync();
        var token = state.Token;
        // Оплата засчитана, если срок действия сдвинулся вперёд.
        if (token is not null && token.ExpiresUtc > _expiresBefore && state.CanWork)
        {
            _poll.Stop();
            ShowCurrent();
            ShowMessage($"Оплата получена. Лицензия действует до {token.ExpiresUtc.ToLocalTime():dd.MM.yyyy}. Спасибо!");
            CheckButton.Visibility = Visibility.Collapsed;
            CloseButton.Content = "Готово";
        }
        else if (!auto)
        {
            // Only a manual check reports a missing payment, so automatic ticks stay silent.
            ShowMessage("Оплата пока не поступила. Если вы уже оплатили, подождите минуту и нажмите «Проверить оплату» ещё раз.");
        }
    }

    private void ShowMessage(string text)
    {
        MessageText.Text = text;
        MessageBorder.Visibility = Visibility.Visible;
    }
}
