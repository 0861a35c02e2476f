/*
 * Loads marking codes from a file, previews one label and prints labels for the selected codes, or
 * for every code if none is selected. Label options are read from AppSettings into the controls at
 * startup. They are written back on print and on close, provided they pass validation.
 * UpdatePreview and OnPrint both read options through ReadOptions, which checks ranges, and
 * invalid input disables printing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BoxFlow.App.Labels;
using BoxFlow.App.Services;
using System.Windows.Media;
using BoxFlow.Core.Labels;
using Microsoft.Win32;

namespace BoxFlow.App.Views;

// Печать кодов маркировки из файла Честного знака.
public partial class KizPrintWindow : Window
{
    /// <summary>
    /// Settings are loaded once per window, and SaveOptions writes back to this same instance.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// The list is replaced as a whole each time a file is opened.
    /// </summary>
    private List<CodeRow> _rows = new();
    /// <summary>
    /// Stays true while the constructor fills the controls, so change events fired by those
    /// assignments don't render a preview from half-set options.
    /// </summary>
    private bool _loading = true;

    private KizPrintWindow()
    {
        InitializeComponent();
        var opts = _settings.KizLabel;
        WidthBox.Text = opts.WidthMm.ToString(CultureInfo.CurrentCulture);
        HeightBox.Text = opts.HeightMm.ToString(CultureInfo.CurrentCulture);
        TextsBox.Text = opts.Texts;
        FontBox.Text = opts.FontSize.ToString(CultureInfo.CurrentCulture);
        BoldBox.IsChecked = opts.Bold;
        TextRightBox.IsChecked = opts.TextRight;
        // Two checkboxes express the single TextRight flag, one for each value.
        TextBelowBox.IsChecked = !opts.TextRight;
        ShowCodeBox.IsChecked = opts.ShowCode;
        RotateBox.IsChecked = opts.Rotate;
        // The flag is cleared before the explicit preview call, because UpdatePreview returns
        // early while it is set.
        _loading = false;
        UpdatePreview();
    }

    public static void Show(Window? owner)
    {
        var win = new KizPrintWindow { Owner = owner ?? Application.Current.MainWindow };
        win.ShowDialog();
    }

    // ------------------------------------------------------------ файл ЧЗ

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Файл кодов Честного знака",
            Filter = "Коды Честного знака|*.csv;*.txt|Все файлы|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;

        string text;
        // Only I/O and access errors are reported here, and any other exception propagates.
        try { text = File.ReadAllText(dlg.FileName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStatus($"Не удалось прочитать файл: {ex.Message}", error: true);
            return;
        }

        var parsed = MarkingFile.Parse(text);
        // Number is the code's 1-based position among the parsed codes, not its line in the file.
        _rows = parsed.Codes.Select((c, i) => new CodeRow(i + 1, c.Code, c.Gtin, c.Serial)).ToList();
        Codes.ItemsSource = _rows;
        FileInfo.Text = $"{Path.GetFileName(dlg.FileName)} — кодов: {_rows.Count}";

        var notes = new List<string>();
        if (parsed.Invalid > 0) notes.Add($"строк не похожих на код ЧЗ: {parsed.Invalid} (пропущены)");
        if (parsed.DuplicatesInFile > 0) notes.Add($"повторов в файле: {parsed.DuplicatesInFile} (каждый код печатается один раз)");
        // An empty result is reported as an error with any notes appended, and notes alone are
        // also shown in the error colour.
        if (_rows.Count == 0) ShowStatus("В файле не нашлось кодов ЧЗ." + (notes.Count > 0 ? " " + string.Join("; ", notes) : ""), error: true);
        else if (notes.Count > 0) ShowStatus(string.Join("; ", notes), error: true);
        else HideStatus();

        UpdatePreview();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();
    private void OnOptionsChanged(object sender, RoutedEventArgs e) { if (!_loading) UpdatePreview(); }

    // ------------------------------------------------------------ предпросмотр

    private KizLabelOptions? ReadOptions(out string? error)
    {
        error = null;
        // Width must be 10–200 and height 10–300, inclusive, and either failure gives the same
        // message.
        if (!TryNumber(WidthBox.Text, 10, 200, out var width) ||
            !TryNumber(HeightBox.Text, 10, 300, out var height))
        {
            error = "Размер этикетки: ширина 10–200 мм, высота 10–300 мм.";
            return null;
        }
        if (!TryNumber(FontBox.Text, 4, 72, out var font))
        {
            error = "Шрифт: от 4 до 72 пт.";
            return null;
        }
        return new KizLabelOptions
        {
            WidthMm = width,
            HeightMm = height,
            Texts = TextsBox.Text,
            FontSize = font,
            Bold = BoldBox.IsChecked == true,
            TextRight = TextRightBox.IsChecked == true,
            ShowCode = ShowCodeBox.IsChecked == true,
            Rotate = RotateBox.IsChecked == true,
        };
    }

    /// <summary>
    /// Commas become dots before the invariant parse, so "12,5" and "12.5" both give 12.5, and
    /// unparsable or out-of-range text returns false.
    /// </summary>
    private static bool TryNumber(string? text, double min, double max, out double value)
        => double.TryParse(text?.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
           && value >= min && value <= max;

    private void UpdatePreview()
    {
        if (_loading) return;
        var opts = ReadOptions(out var error);
        if (opts == null)
        {
            Preview.Content = null;
            PreviewCaption.Text = error;
            PrintButton.IsEnabled = false;
            return;
        }

        // Previews the selected row, otherwise the first row, and falls back to a sample code when
        // no file is loaded, in which case row stays null.
        var row = Codes.SelectedItem as CodeRow ?? _rows.FirstOrDefault();
        var code = row?.Code ?? DataMatrixCode.Sample;
        var elements = KizLabel.Build(opts, code);
        Preview.Content = ProductLabelView.Create(elements, opts.WidthMm, opts.HeightMm,
            Data(code), 203);

        // The first size problem among marking elements takes the caption's place and blocks
        // printing.
        var oversized = elements
            .Where(x => x.Kind == LabelElementKind.Marking)
            .Select(x => ProductLabelView.MarkingProblem(x, 203))
            .FirstOrDefault(p => p != null);
        var count = PrintCodes().Count;
        PreviewCaption.Text = oversized ?? (row == null
            ? "Пример. Откройте файл ЧЗ, чтобы увидеть свои коды."
            : $"Код №{row.Number}. К печати: {count} шт.");
        PreviewCaption.Foreground = (Brush)FindResource(oversized != null ? "ErrorBrush" : "MutedBrush");
        // Printing needs no size problem and at least one code.
        PrintButton.IsEnabled = oversized == null && count > 0;
        PrintButton.Content = count > 0 ? $"Печатать ({count})" : "Печатать";
    }

    // Отмеченные строки. Ничего не отмечено — все.
    private List<CodeRow> PrintCodes()
    {
        // Output follows the order of _rows, not the order of selection.
        var selected = Codes.SelectedItems.OfType<CodeRow>().ToHashSet();
        // When nothing is selected, the method returns _rows itself rather than a copy.
        return selected.Count > 0 ? _rows.Where(selected.Contains).ToList() : _rows;
    }

    /// <summary>
    /// Only the code is filled in, and every other label field is left empty or zero.
    /// </summary>
    private static ProductLabelData Data(string code)
        => new("", "", 0, "", "", "", "", "", null, code);

    // ------------------------------------------------------------ печать

    private void OnPrint(object sender, RoutedEventArgs e)
    {
        var opts = ReadOptions(out var error);
        if (opts == null) { ShowStatus(error!, error: true); return; }
        var rows = PrintCodes();
        if (rows.Count == 0) return;
        // Confirmation is asked only for more than one label, so a single label prints at once.
        if (rows.Count > 1 && AppDialog.Show(this, $"Напечатать {rows.Count} этикеток КИЗ?", "BoxFlow",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;

        // Options are saved before printing, so they persist even if printing fails.
        SaveOptions(opts);
        bool ok;
        try
        {
            // Labels are built inside a callback that receives the printer's dpi, so print layout
            // uses that resolution instead of the preview's 203.
            ok = LabelPrinter.PrintSized(dpi => rows
                    .Select(r => ProductLabelView.Create(KizLabel.Build(opts, r.Code),
                        opts.WidthMm, opts.HeightMm, Data(r.Code), dpi))
                    .ToList(),
                opts.WidthMm, opts.HeightMm, opts.Rotate, _settings, "КИЗ");
        }
        catch (Exception ex)
        {
            // Null characters in the exception message are replaced by spaces before it is shown.
            ShowStatus("Не напечатано: " + ex.Message.Replace('\0', ' '), error: true);
            return;
        }
        // A false result from PrintSized leaves the status unchanged.
        if (ok) ShowStatus($"Отправлено на печать: {rows.Count} шт.", error: false);
    }

    // ------------------------------------------------------------ служебное

    private void SaveOptions(KizLabelOptions opts)
    {
        _settings.KizLabel = opts;
        _settings.Save();
    }

    protected override void OnClosed(EventArgs e)
    {
        // On close, valid options are saved and invalid input is silently discarded.
        var opts = ReadOptions(out _);
        if (opts != null) SaveOptions(opts);
        base.OnClosed(e);
    }

    private void ShowStatus(string text, bool error)
    {
        Status.Text = text;
        Status.Foreground = (Brush)FindResource(error ? "ErrorBrush" : "SuccessBrush");
        Status.Visibility = Visibility.Visible;
    }

    private void HideStatus() => Status.Visibility = Visibility.Collapsed;

    public record CodeRow(int Number, string Code, string? Gtin, string? Serial);
}
