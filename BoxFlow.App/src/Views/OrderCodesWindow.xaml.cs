/*
 * Modal dialog where the user enters a number of codes per line, sees a running total, and
 * confirms a paid order. Ask builds the window over the caller's list, shows it, and returns the
 * lines with a positive quantity on success or null otherwise. OnOrder checks, in order, the
 * quantity range, that at least one line is nonzero, that each chosen line has a GTIN, and that
 * bought GTINs use only the remark method. It then asks a Yes/No question that defaults to No, and
 * only Yes closes the dialog with success.
 */
using System.Windows;
using System.Windows.Controls;
using BoxFlow.App.Services;
using BoxFlow.Core.ChestnyZnak;

namespace BoxFlow.App.Views;

public partial class OrderCodesWindow : Window
{
    /// <summary>
    /// Per-line upper bound checked in OnOrder, for example 10001 on one line is rejected.
    /// </summary>
    private const int MaxCodesPerSize = 10000;

    /// <summary>
    /// The same list is the grid's ItemsSource, and Ask filters the same line objects after the
    /// dialog closes.
    /// </summary>
    private readonly IReadOnlyList<OrderCodeLine> _lines;

    private OrderCodesWindow(string intro, IReadOnlyList<OrderCodeLine> lines, bool sandbox)
    {
        InitializeComponent();
        _lines = lines;
        Intro.Text = intro;
        Lines.ItemsSource = lines;
        SandboxNote.Visibility = sandbox ? Visibility.Visible : Visibility.Collapsed;
        UpdateTotal();
    }

    /// <summary>
    /// Окно заказа. Возвращает позиции с количеством &gt; 0 или <c>null</c>, если отменили.
    /// Платно — требует явного подтверждения.
    /// </summary>
    public static IReadOnlyList<OrderCodeLine>? Ask(string intro, IReadOnlyList<OrderCodeLine> lines, bool sandbox)
    {
        var window = new OrderCodesWindow(intro, lines, sandbox) { Owner = Application.Current.MainWindow };
        // ShowDialog returns bool?, so both false and null give null here.
        return window.ShowDialog() != true ? null : lines.Where(l => l.Quantity > 0).ToList();
    }

    private void OnQtyChanged(object sender, TextChangedEventArgs e) => UpdateTotal();

    private void UpdateTotal()
    {
        // Negative entries count as zero, for example quantities 5, -3 and 2 show 7.
        Total.Text = $"Всего кодов: {_lines.Sum(l => Math.Max(l.Quantity, 0))}";
    }

    private void OnOrder(object sender, RoutedEventArgs e)
    {
        if (_lines.Any(l => l.Quantity < 0 || l.Quantity > MaxCodesPerSize))
        {
            Error.Text = $"Количество — от 0 до {MaxCodesPerSize} на размер.";
            return;
        }

        var chosen = _lines.Where(l => l.Quantity > 0).ToList();
        if (chosen.Count == 0)
        {
            Error.Text = "Укажите количество кодов.";
            return;
        }

        // This check must come before the bought-GTIN check, which reads l.Gtin.Kind and would
        // fail on a null GTIN.
        var noGtin = chosen.FirstOrDefault(l => l.Gtin == null);
        if (noGtin != null)
        {
            Error.Text = $"{noGtin.Caption}: выберите GTIN.";
            return;
        }

        // Покупным GTIN можно заказывать только перемаркировку — проще остановить здесь,
        // рядом с полем.
        var boughtWrong = chosen.FirstOrDefault(l =>
            l.Gtin.Kind == GtinKind.Bought && l.Method != CzReleaseMethod.Remark);
        if (boughtWrong != null)
        {
            Error.Text = $"{boughtWrong.Caption}: GTIN покупной — по нему можно заказать только перемаркировку.";
            return;
        }

        if (AppDialog.Show($"Заказать в Честном знаке {chosen.Sum(l => l.Quantity)} кодов? " +
                "Отменить заказ после этого нельзя — коды будут оплачены.",
            "Заказ кодов", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // Setting DialogResult closes the modal window, and Ask receives true.
        DialogResult = true;
    }
}
