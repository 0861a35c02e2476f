/*
 * Modal dialog with two modes: a new registration, or a license transfer by e-mail plus a
 * six-digit code sent to that address. SetMode swaps the panels, title and button text.
 * UpdateSubmit recomputes the enabled state of both buttons from the inputs and the busy flag on
 * each input change. Submit calls LicenseManager.TransferAsync or RegisterAsync through RunAsync,
 * which locks the form and either closes the window with success or shows the reason. A
 * registration answer of "email_exists" switches to transfer mode with the e-mail filled in. Show
 * returns true only when the dialog closed with success.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using BoxFlow.App.Services;
using BoxFlow.Core.Licensing;

namespace BoxFlow.App.Views;

public partial class RegistrationWindow : Window
{
    public const string SiteUrl = "https://boxflow.example/";

    private static readonly Regex EmailRegex = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$");

    private readonly LicenseManager _manager;
    /// <summary>
    /// Chooses which inputs UpdateSubmit checks and which service call OnSubmit makes.
    /// </summary>
    private bool _transferMode;
    /// <summary>
    /// True while a server call is pending, and it disables both the submit and send-code buttons.
    /// </summary>
    private bool _busy;

    private RegistrationWindow(LicenseManager manager, bool atStartup, bool transfer)
    {
        InitializeComponent();
        _manager = manager;
        TrialText.Text = "Пробный период 3 дня — все разделы, начнётся " +
            "сразу после отправки. Потом бесплатно, без срока: УПД для WB, вывод из оборота и " +
            "номенклатура. Лицензия работает на одном компьютере, ТСД — бесплатно.";
        CancelButton.Content = atStartup ? "Выйти" : "Отмена";

        // Prefills the transfer e-mail from the last one the manager knows, or leaves it empty
        // when there is none.
        TransferEmailBox.Text = manager.LastEmail ?? "";
        SetMode(transfer);

        // Focus is set once the window has loaded, on the first field of the active mode.
        Loaded += (_, _) => (transfer ? (Control)TransferEmailBox : NameBox).Focus();
    }

    /// <summary>Приветствие при первом запуске или перенос лицензии (с кнопки в настройках).</summary>
    public static bool Show(LicenseManager manager, bool atStartup, bool transfer = false)
    {
        var window = new RegistrationWindow(manager, atStartup, transfer);
        // An owner is set only outside startup and when the main window is visible; otherwise the
        // window stays ownerless.
        if (!atStartup && Application.Current.MainWindow is { IsVisible: true } owner)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        return window.ShowDialog() == true;
    }

    private void SetMode(bool transfer)
    {
        _transferMode = transfer;
        RegisterPanel.Visibility = transfer ? Visibility.Collapsed : Visibility.Visible;
        TransferPanel.Visibility = transfer ? Visibility.Visible : Visibility.Collapsed;
        SubmitButton.Content = transfer ? "Перенести сюда" : "Отправить";
        Title = transfer ? "BoxFlow — перенос лицензии" : "BoxFlow — регистрация";
        HideMessage();
        UpdateSubmit();
    }

    private void OnShowTransfer(object sender, RoutedEventArgs e)
    {
        // Если e-mail уже ввели при регистрации — перенесём его в форму переноса, чтобы не вводить
        // дважды.
        if (TransferEmailBox.Text.Length == 0)
            TransferEmailBox.Text = EmailBox.Text.Trim();
        SetMode(true);
    }

    private void OnShowRegister(object sender, RoutedEventArgs e) => SetMode(false);

    private void OnInputChanged(object sender, RoutedEventArgs e) => UpdateSubmit();

    private void UpdateSubmit()
    {
        // Input events can fire while InitializeComponent is still building the controls, before
        // SubmitButton is assigned, and this returns early then.
        if (SubmitButton == null)
            return;

        // Transfer needs a valid e-mail and exactly six digits after trimming. Registration needs
        // a name of at least two characters, a valid e-mail, a 10–15 digit phone and all three
        // boxes checked.
        SubmitButton.IsEnabled = !_busy && (_transferMode
            ? IsEmail(TransferEmailBox.Text) && Regex.IsMatch(CodeBox.Text.Trim(), @"^\d{6}$")
            : NameBox.Text.Trim().Length >= 2 && IsEmail(EmailBox.Text)
                && PhoneDigits(PhoneBox.Text) != null
                && OfferCheck.IsChecked == true && PolicyCheck.IsChecked == true
                && PersonalDataCheck.IsChecked == true);

        // Sending a code depends only on the transfer e-mail, whatever the mode.
        SendCodeButton.IsEnabled = !_busy && IsEmail(TransferEmailBox.Text);
    }

    private static bool IsEmail(string text) => EmailRegex.IsMatch(text.Trim());

    /// <summary>Цифры с маски телефона → вид +79001234567. От 10 до 15 цифр, иначе не телефон.</summary>
    private static string? PhoneDigits(string text)
    {
        // For example "8 (900) 123-45-67" gives 89001234567; it has 11 digits starting with 8, so
        // it becomes 79001234567 and then "+79001234567".
        var digits = new string(text.Where(char.IsDigit).ToArray());
        if (digits.Length == 11 && digits[0] == '8')
            digits = "7" + digits[1..];

        return digits.Length is >= 10 and <= 15 ? "+" + digits : null;
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        // Re-checks the enabled state, so nothing runs while busy or with invalid input.
        if (!SubmitButton.IsEnabled)
            return;

        if (_transferMode)
        {
            await RunAsync(() => _manager.TransferAsync(TransferEmailBox.Text.Trim(), CodeBox.Text.Trim()));
            return;
        }

        // PhoneDigits is non-null here, because the button is enabled only when it is.
        var form = new RegistrationForm(NameBox.Text.Trim(), EmailBox.Text.Trim(), PhoneDigits(PhoneBox.Text));
        var result = await RunAsync(() => _manager.RegisterAsync(form));
        // RunAsync returns null on success, so only failed registration answers reach this check.
        if (result?.Status == "email_exists")
        {
            // Регистрировались на сайте — переводим в перенос, e-mail уже подставлен.
            TransferEmailBox.Text = form.Email;
            SetMode(true);
            ShowMessage(result.Message ?? "", error: false);
        }
    }

    private async void OnSendCode(object sender, RoutedEventArgs e)
    {
        // The finally block re-enables the buttons even if the call throws.
        SetBusy(true);
        try
        {
            var result = await _manager.SendCodeAsync(TransferEmailBox.Text.Trim());
            ShowMessage(result.Message ?? "", error: !result.Ok);
            if (result.Ok)
                CodeBox.Focus();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Общий для регистрации и переноса путь: блокируем форму, дергаем сервис, и либо
    /// закрываем окно с успехом (показав уведомление, если пришлось), либо пишем причину.
    /// </summary>
    private async Task<LicenseApiResult?> RunAsync(Func<Task<LicenseApiResult>> call)
    {
        SetBusy(true);
        try
        {
            var result = await call();
            // On failure the window stays open and the result goes back to the caller.
            if (!result.Ok)
            {
                ShowMessage(result.Message ?? "Не получилось. Попробуйте ещё раз.", error: true);
                return result;
            }

            // A successful answer carrying the trial_used notice shows its message before the
            // window closes.
            if (result.Notice == "trial_used" && result.Message != null)
                AppDialog.Show(this, result.Message, "BoxFlow", MessageBoxButton.OK, MessageBoxImage.Information);

            DialogResult = true;
            // Null tells the caller the call succeeded and the dialog is closing.
            return null;
        }
        finally
        {
            // IsLoaded: окно могли закрыть с диалогом уведомления поверх — после этого его
            // кнопки уже не восстанавливаем.
            if (IsLoaded)
                SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Null returns the window to the default cursor.
        Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
        UpdateSubmit();
    }

    private void ShowMessage(string text, bool error)
    {
        MessageText.Text = text;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(error ? "ErrorBrush" : "SuccessBrush");
        MessageBorder.Background = (System.Windows.Media.Brush)FindResource(
            error ? "ErrorSoftBrush" : "SuccessSoftBrush");
        MessageBorder.Visibility = Visibility.Visible;
    }

    private void HideMessage() => MessageBorder.Visibility = Visibility.Collapsed;

    private void OnLink(object sender, RequestNavigateEventArgs e)
    {
        // Relative links are resolved against SiteUrl, for example "privacy" becomes SiteUrl
        // followed by privacy.
        var uri = e.Uri.IsAbsoluteUri ? e.Uri : new Uri(new Uri(SiteUrl), e.Uri);
        // UseShellExecute opens the address in the system's default handler instead of starting it
        // as an executable.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
        {
            UseShellExecute = true
        });
        // Marking the event handled stops the hyperlink's own navigation.
        e.Handled = true;
    }
}
