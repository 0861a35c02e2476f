/*
 * Lists the marking codes of one size and lets the user choose one action: reprint selected
 * printed codes, reset label numbering, or delete the free codes. The window carries out none of
 * these itself. Each handler sets Reprint, ResetNumbers or DeleteFree and closes with DialogResult
 * true, and the caller then reads that property. Rows are built once in the constructor, and the
 * free count and the last label number drive the summary text and decide which buttons are
 * enabled.
 */
using System.Windows;
using System.Windows.Controls;
using BoxFlow.App.Services;
using BoxFlow.Data;

namespace BoxFlow.App.Views;

/// <summary>
/// Управление запасом кодов ЧЗ одного размера. Удаляются только свободные коды: напечатанный
/// уже на товаре. Номера этикеток: напечатанный код перепечатывают с его прежним номером,
/// «Начать заново» сбрасывает счёт (следующая этикетка этого артикула опять № 1).
/// </summary>
public partial class MarkingCodesWindow : Window
{
    /// <summary>
    /// A flat grid row in which Status is the display text derived from Printed, while Printed
    /// itself is kept for filtering the selection.
    /// </summary>
    private sealed record Row(int? LabelNo, string Serial, string Status, string Gtin, string SourceFile,
        string Code, bool Printed);

    private readonly List<Row> _rows;
    /// <summary>
    /// Number of unprinted codes, fixed at construction and shown on the delete button and in its
    /// confirmation.
    /// </summary>
    private readonly int _free;
    private readonly int _lastNo;

    /// <summary>Отобранные напечатанные коды с номерами для перепечатки. Читается при DialogResult=true.</summary>
    public List<(string Code, int? LabelNo)> Reprint { get; } = new();

    /// <summary>Пользователь нажал «Начать заново» (уже подтверждено диалогом).</summary>
    public bool ResetNumbers { get; private set; }

    /// <summary>Пользователь подтвердил удаление (DialogResult=true).</summary>
    public bool DeleteFree { get; private set; }

    public MarkingCodesWindow(string caption, IReadOnlyList<MarkingCodeView> codes, int lastNo)
    {
        InitializeComponent();
        _lastNo = lastNo;
        _rows = codes.Select(c => new Row(c.LabelNo, c.Serial,
            c.Printed ? "напечатан" : "свободен", c.Gtin, c.SourceFile, c.Code, c.Printed)).ToList();
        _free = _rows.Count(r => !r.Printed);

        Header.Text = caption;
        Summary.Text = _rows.Count == 0
            ? "Для этого размера коды ещё не загружали."
            : $"Всего {_rows.Count}: свободно {_free}, напечатано {_rows.Count - _free}. " +
              "Выделите напечатанные коды, чтобы перепечатать их (можно несколько, Ctrl/Shift).";
        // With lastNo 12 the text reads 1–12 and names 13 as next, while zero or a negative value
        // means numbering starts at 1.
        Summary.Text += lastNo <= 0
            ? "\nСледующая этикетка с ЧЗ этого артикула — № 1."
            : $"\nНомера этикеток артикула сейчас: 1–{lastNo}, " +
              $"следующая — № {lastNo + 1}. Завтра счёт сам начнётся с 1.";
        ResetButton.IsEnabled = lastNo > 0;
        Codes.ItemsSource = _rows;
        DeleteButton.Content = $"Удалить свободные ({_free})";
        DeleteButton.IsEnabled = _free > 0;
        UpdateReprint();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateReprint();

    /// <summary>
    /// Free codes in the selection are ignored, so selecting only free rows leaves reprint
    /// disabled.
    /// </summary>
    private List<Row> SelectedPrinted() =>
        Codes.SelectedItems.Cast<Row>().Where(r => r.Printed).ToList();

    private void UpdateReprint()
    {
        var n = SelectedPrinted().Count;
        ReprintButton.Content = n > 0 ? $"Перепечатать ({n})" : "Перепечатать";
        ReprintButton.IsEnabled = n > 0;
    }

    private void OnReprint(object sender, RoutedEventArgs e)
    {
        // Each code keeps its previous label number, or null if it had none.
        Reprint.AddRange(SelectedPrinted().Select(r => (r.Code, r.LabelNo)));
        DialogResult = true;
    }

    private void OnResetNumbers(object sender, RoutedEventArgs e)
    {
        var ok = AppDialog.Show(this,
            "Начать счёт номеров этикеток заново?\n\n" +
            $"Сейчас последний № {_lastNo}. Следующая этикетка с ЧЗ этого артикула (любого размера) " +
            "получит № 1.\nТак делают, когда в тот же день начинают новую партию. Завтра счёт и так " +
            "начнётся с 1.",
            "Номера этикеток", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        // Any answer other than Yes leaves the flag unset and this window open.
        if (ok != MessageBoxResult.Yes) return;
        ResetNumbers = true;
        DialogResult = true;
    }

    private void OnDeleteFree(object sender, RoutedEventArgs e)
    {
        var ok = AppDialog.Show(this,
            $"Удалить свободные коды ЧЗ: {_free}?\n\nНапечатанные коды останутся — они уже на товаре.",
            "Коды ЧЗ", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (ok != MessageBoxResult.Yes) return;
        DeleteFree = true;
        DialogResult = true;
    }
}
