/*
 * Shows a modal dialog in the app's own theme (AppDialogWindow) and returns the button the user
 * chose as a MessageBoxResult. If building or showing that window throws InvalidOperationException
 * or XamlParseException, the standard MessageBox is shown instead. The ownerless overload and
 * Confirm both end up in the owner overload. With no owner given, the owner is the active visible
 * window, or else the visible main window; with neither, the dialog has no owner and is centred on
 * screen.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using BoxFlow.App.Views;

namespace BoxFlow.App.Services;

/// <summary>Единый точный вызов диалогов в теме BoxFlow (AppDialogWindow) вместо MessageBox; запасной вариант — MessageBox.</summary>
public static class AppDialog
{
    public static MessageBoxResult Show(string text, string caption = "BoxFlow",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None,
        string? yesText = null, string? noText = null, bool danger = false)
        => Show(null, text, caption, buttons, image, defaultResult, yesText, noText, danger);

    public static MessageBoxResult Show(Window? owner, string text, string caption = "BoxFlow",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None,
        string? yesText = null, string? noText = null, bool danger = false)
    {
        try
        {
            owner ??= ActiveWindow();
            var win = new AppDialogWindow(text, caption, buttons, image, defaultResult, yesText, noText, danger);
            // An owner is attached only once it has loaded. Otherwise the dialog stays ownerless
            // and is centred on screen.
            if (owner is { IsLoaded: true }) win.Owner = owner;
            else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.ShowDialog();
            return win.Result;
        }
        catch (Exception ex) when (ex is InvalidOperationException or XamlParseException)
        {
            // The fallback uses the same text, caption, buttons, icon and default. yesText, noText
            // and danger are dropped, so the standard button labels appear.
            return MessageBox.Show(text, caption, buttons, image, defaultResult);
        }
    }

    /// <summary>
    /// The default result is No. The method returns true only when the dialog returns Yes.
    /// </summary>
    public static bool Confirm(string text, string caption, string yesText = "Да", string noText = "Отмена",
        bool danger = false, MessageBoxImage image = MessageBoxImage.Question)
        => Show(text, caption, MessageBoxButton.YesNo, image, MessageBoxResult.No, yesText, noText, danger) == MessageBoxResult.Yes;

    /// <summary>Активное (видимое) окно — чтобы фоновый запрос не цеплял еще скрытое главное окно как владельца.</summary>
    private static Window? ActiveWindow()
    {
        var app = Application.Current;
        if (app == null) return null;
        // The first window that is both active and visible wins. An active but hidden window is
        // skipped.
        var w = app.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive && x.IsVisible);
        if (w == null)
        {
            var main = app.MainWindow;
            if (main == null || !main.IsVisible) return null;
            w = main;
        }
        return w;
    }
}
