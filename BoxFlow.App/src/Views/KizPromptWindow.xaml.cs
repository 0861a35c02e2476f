/*
 * Asks for the marking code of one order item in a modal dialog and reports the outcome through
 * the static Ask. Input is normalized first, and a rejected code never reaches the save delegate.
 * The delegate returns null on success or an error message; the message is shown in the window,
 * which stays open for another scan. The _saving flag blocks repeated submissions and, with the
 * Closing handler, keeps the window open while a save is awaited.
 */
using System.Windows;
using System.Windows.Input;
using BoxFlow.App.Services;
using BoxFlow.Core.Fbs;
using BoxFlow.Data;

namespace BoxFlow.App.Views;

/// <summary>Итог запроса КИЗ: окно закрыли, товар пропустили или код сохранён.</summary>
public enum KizResult { Cancelled, Skipped, Saved }

/// <summary>
/// Запрос КИЗ (код DataMatrix Честного знака) для товара заказа. Код сканируется в поле ввода
/// и сохраняется по Enter или кнопке; ошибка сохранения показывается в окне, товар можно пропустить.
/// </summary>
public partial class KizPromptWindow : Window
{
    /// <summary>
    /// Persists a normalized code: null means success, and any other string is an error to show to
    /// the user.
    /// </summary>
    private readonly Func<string, Task<string?>> _save;
    /// <summary>
    /// Stays Cancelled unless Skip or a successful save changes it, so closing the window any other
    /// way reports Cancelled.
    /// </summary>
    private KizResult _result = KizResult.Cancelled;
    private bool _saving;

    private KizPromptWindow(FbsOrderView order, Func<string, Task<string?>> save, string? progress)
    {
        InitializeComponent();
        _save = save;
        // An empty size leaves just the article, with no " · " separator after it.
        ArticleText.Text = order.TechSize.Length > 0 ? $"{order.Article} · {order.TechSize}" : order.Article;
        TitleText.Text = order.Title;
        Photo.Source = PhotoUrlConverter.Load(order.PhotoUrl, 200);
        if (progress is not null) Title = $"Честный знак — {progress}";

        HintText.Text = (progress is null ? "" : progress + ". ") + (order.NeedsSgtin
            ? "WB требует КИЗ для этого товара: без него поставку не передать в доставку."
            : "Для этого товара КИЗ можно указать (WB не требует его обязательно).");

        Loaded += (_, _) => InputBox.Focus();
        // While a save is awaited the window stays open, so its result is never lost as Cancelled.
        Closing += (_, e) => e.Cancel = _saving && _result != KizResult.Saved;
    }

    /// <summary>
    /// Blocks until the dialog closes, then returns whatever _result holds at that moment.
    /// </summary>
    public static KizResult Ask(FbsOrderView order, Func<string, Task<string?>> save, string? progress = null)
    {
        var window = new KizPromptWindow(order, save, progress) { Owner = Application.Current.MainWindow };
        window.ShowDialog();
        return window._result;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        OnOk(sender, e);
    }

    private async void OnOk(object sender, RoutedEventArgs e)
    {
        // Ignores Enter or clicks that arrive while a previous save is still being awaited.
        if (_saving) return;

        var code = Kiz.Normalize(InputBox.Text);
        if (code is null)
        {
            ShowError("Это не код Честного знака. Сканируйте квадратный код DataMatrix на товаре, а не штрихкод.");
            return;
        }

        _saving = true;
        OkButton.IsEnabled = SkipButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            var error = await _save(code);
            if (error is not null)
            {
                ShowError(error);
                return;
            }

            // This is set before DialogResult because the Closing handler still sees _saving as
            // true and would cancel the close unless the result is already Saved.
            _result = KizResult.Saved;
            DialogResult = true;
        }
        finally
        {
            _saving = false;
            OkButton.IsEnabled = SkipButton.IsEnabled = true;
        }
    }

    private void OnSkip(object sender, RoutedEventArgs e)
    {
        _result = KizResult.Skipped;
        DialogResult = true;
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
        // The field is cleared so the next scan replaces the rejected text instead of being
        // appended to it.
        InputBox.Clear();
        InputBox.Focus();
        ScanSounds.Error();
    }
}
