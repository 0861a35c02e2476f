using System.Windows;

namespace BoxFlow.App.Views;

/// <summary>
/// Выбор GTIN перед печатью: у штрихкода свободные коды ЧЗ есть под несколькими GTIN,
/// оператор решает, из какого брать.
/// </summary>
public partial class GtinChoiceWindow : Window
{
    private GtinChoiceWindow(string caption, List<(string code, string title)> options)
    {
        InitializeComponent();
        Header.Text = $"{caption}: свободные коды ЧЗ есть под несколькими GTIN. Из какого брать коды?";
        Options.ItemsSource = options.Select(o => o.title).ToList();
        // The caller lists the GTIN with the most free codes first, so it is preselected.
        Options.SelectedIndex = 0;
    }

    /// <summary>Выбранный GTIN; null — печать отменили.</summary>
    public static string? Ask(string caption, List<(string code, string title)> options)
    {
        var window = new GtinChoiceWindow(caption, options) { Owner = Application.Current.MainWindow };
        return window.ShowDialog() == true && window.Options.SelectedIndex >= 0
            ? options[window.Options.SelectedIndex].code
            : null;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (Options.SelectedIndex >= 0) DialogResult = true;
    }
}
