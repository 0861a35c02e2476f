using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TextBox = System.Windows.Controls.TextBox;

namespace BoxFlow.App.Views;

/// <summary>
/// После нажатия кнопки в разделе фокус уходит с поля сканирования GTIN, а сканер вводит текст
/// туда, где стоит фокус. Поэтому когда кнопка отработала (а не раскрыла выпадающий список
/// или выбор даты), фокус возвращается в поле сканирования.
/// </summary>
internal static class ScanFocus
{
    /// <summary>
    /// Attach once per view; focusScan is called after every ordinary button click inside it.
    /// </summary>
    public static void ReturnAfterClicks(UserControl view, Action focusScan)
    {
        view.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            // кнопка из шаблона выпадающего списка или выбора даты только раскрывает его —
            // фокус не трогаем.
            var click = e.OriginalSource as FrameworkElement;
            // Only clicks from a ComboBox or DatePicker template are skipped; any other templated
            // button still returns focus.
            if (click?.TemplatedParent is ComboBox or DatePicker)
                return;

            if (click?.ContextMenu is not null)   // меню открывается отдельным окном
                return;

            // Runs after the button's own Click handlers, because this handler sits on the view
            // and the event bubbles up to it.
            focusScan();
        }), true); // handledEventsToo: кнопки сами помечают Click обработанным
    }
}
