using System.Windows;
using System.Windows.Media;
using System.Windows.Xps.Packaging;
using BoxFlow.Core.Labels;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace BoxFlow.App.ViewModels;

// Размер этикетки; свой размер — пункт списка (IsCustom), ширина/высота в нём не запечены.
public record SizeOption(double W, double H, bool IsCustom = false)
{
    /// <summary>
    /// W and H are 0 here and must not be used as a size. By record value equality, any
    /// SizeOption(0, 0, true) equals Custom.
    /// </summary>
    public static readonly SizeOption Custom = new(0, 0, IsCustom: true);
    /// <summary>
    /// "0.#" drops a zero fraction: 58 × 40 shows as "58 × 40 мм", 43.5 as "43.5".
    /// </summary>
    public override string ToString() => IsCustom ? "Свой размер…" : $"{W:0.#} × {H:0.#} мм";
}

// Пункт выбора { значение, подпись } для ComboBox:
// ComboBox-кнопка рисует ToString() элемента.
public record Choice<T>(T Value, string Title)
{
    public override string ToString() => Title;
}

// Строка товара для печати этикеток.
public partial class LabelProductRow(ProductLabelData data) : ObservableObject
{
    public ProductLabelData Data { get; } = data;
    public string Subject => Data.Subject;
    public string VendorCode => Data.VendorCode;
    public string Size => Data.Size;
    public string Barcode => Data.Barcode;
    public string Color => Data.Color;
    public string Title => Data.Title;
    // Подпись кнопки выбора — без предмета: «Артикул · Размер · Штрихкод».
    public string Caption => Data.VendorCode + (Data.Size.Length > 0 ? " · " + Data.Size : "") + " · " + Data.Barcode;

    /// <summary>
    /// An empty q matches every row, since Contains returns true for an empty string; NmId is
    /// matched as plain digits.
    /// </summary>
    public bool Matches(string q) =>
        Data.Barcode.Contains(q, StringComparison.OrdinalIgnoreCase)
        || Data.VendorCode.Contains(q, StringComparison.OrdinalIgnoreCase)
        || Data.NmId.ToString().Contains(q) || Data.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
        || Data.Color.Contains(q, StringComparison.OrdinalIgnoreCase) || Data.Subject.Contains(q, StringComparison.OrdinalIgnoreCase);

    [ObservableProperty] private int _qty;
    // Шаблон этикетки товара.
    [ObservableProperty] private string _templateName = "";
    // Свободно/всего кодов маркировки; null — данных нет.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MarkingText))] private MarkingCount? _marking;
    /// <summary>
    /// Free 3, Total 10 gives "3 / 10"; a null count gives an empty string.
    /// </summary>
    public string MarkingText => Marking is var m && m is not null ? $"{m.Free} / {m.Total}" : "";
    // GTIN-ы номенклатуры.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GtinText))] private IReadOnlyList<GtinInfo> _gtins = Array.Empty<GtinInfo>();
    /// <summary>
    /// An empty list gives an empty string.
    /// </summary>
    public string GtinText => string.Join(", ", Gtins.Select(g => g.Gtin));
}

// Чекбокс предмета. OtherTemplate — именной макет предмета; пусто — общий макет.
public partial class SubjectItem(string name, int count, bool isChecked, string otherTemplate) : ObservableObject
{
    public string Name { get; } = name;
    public int Count { get; } = count;
    public string OtherTemplate { get; } = otherTemplate;
    /// <summary>
    /// A zero count shows the bare name.
    /// </summary>
    public string Caption => Count > 0 ? $"{Name} ({Count})" : Name;
    public bool HasOther => OtherTemplate.Length > 0;
    [ObservableProperty] private bool _isChecked = isChecked;
}
