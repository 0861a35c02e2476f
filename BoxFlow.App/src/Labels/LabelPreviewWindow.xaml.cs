/*
 * Shows box labels enlarged for on-screen preview before printing. The constructor stores the
 * labels and job name, loads settings, writes mono/mix counts into the headers and sets the rotate
 * checkbox from the saved setting. The rotate choice is saved as soon as it changes, and
 * LabelPrinter.Print reads it. Printed and DialogResult are set only when printing reports
 * success.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BoxFlow.App.Services;
using BoxFlow.Core.Labels;

namespace BoxFlow.App.Labels;

/// <summary>
/// Просмотр этикеток коробов перед печатью и кнопка печати.
/// </summary>
public partial class LabelPreviewWindow : Window
{
    private readonly IReadOnlyList<BoxLabel> _labels;
    private readonly AppSettings _settings;
    private readonly string _jobName;

    /// <summary>
    /// This stays false if the operator cancels the printer dialog.
    /// </summary>
    public bool Printed { get; private set; }

    public LabelPreviewWindow(IReadOnlyList<BoxLabel> labels, string jobName)
    {
        InitializeComponent();
        _labels = labels;
        _jobName = jobName;
        _settings = AppSettings.Load();

        // Mix boxes are counted by subtraction: with 10 labels, 7 of them mono, the subheader
        // shows 3 mix boxes.
        var mono = labels.Count(l => !l.IsMix);
        Header.Text = $"{labels.Count} этикеток · 40×58 мм";
        SubHeader.Text = $"Моно-коробов: {mono}, микс-коробов: {labels.Count - mono}. " +
                         "Сначала идут моно-короба по артикулу, затем микс-короба по номерам.";
        RotateBox.IsChecked = _settings.LabelRotate;
        Render();
    }

    private void Render()
    {
        // Clearing first lets Render run again without duplicating entries.
        LabelsList.Items.Clear();
        foreach (var label in _labels)
        {
            // На экране этикетка крупнее, чем на бумаге.
            var view = BoxLabelView.Create(label);
            LabelsList.Items.Add(new Border
            {
                Child = new Viewbox { Child = view, Width = view.Width * 1.6 },
                BorderBrush = (Brush)FindResource("BorderStrongBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(8),
                Background = Brushes.White,
                ToolTip = "ШК " + label.BoxBarcode,
            });
        }
    }

    private void OnRotateChanged(object sender, RoutedEventArgs e)
    {
        // _settings is assigned after InitializeComponent, so the handler returns early if it
        // fires before the constructor finishes.
        if (_settings == null) return;
        _settings.LabelRotate = RotateBox.IsChecked == true;
        _settings.Save();
    }

    private void OnPrint(object sender, RoutedEventArgs e)
    {
        // Print returns false on cancel, and the window then stays open.
        if (LabelPrinter.Print(_labels, _settings, _jobName))
        {
            Printed = true;
            DialogResult = true;
        }
    }
}
