using BoxFlow.Core.Labels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BoxFlow.App.ViewModels;

/// <summary>Элемент макета этикетки для редактора: все свойства наблюдаемые.</summary>
public partial class LabelElementVm : ObservableObject
{
    public LabelElementKind Kind { get; }

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property that raises PropertyChanged
    /// and calls its On…Changed hook when set.
    /// </summary>
    [ObservableProperty] private double _x;
    [ObservableProperty] private double _y;
    [ObservableProperty] private double _w;
    [ObservableProperty] private double _h;
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private double _fontSize;
    [ObservableProperty] private bool _bold;
    [ObservableProperty] private bool _italic;
    [ObservableProperty] private LabelAlign _align;
    [ObservableProperty] private LabelVAlign _vAlign;
    [ObservableProperty] private int _rotation;
    [ObservableProperty] private bool _shrink;
    [ObservableProperty] private bool _wrap;
    [ObservableProperty] private BarcodeFormat _format;
    [ObservableProperty] private bool _showDigits;
    [ObservableProperty] private double _thickness;
    [ObservableProperty] private bool _filled;
    [ObservableProperty] private double _cornerRadius;
    [ObservableProperty] private string _icon = "";
    [ObservableProperty] private string _imageData = "";

    public LabelElementVm(LabelElement e)
    {
        Kind = e.Kind;
        // Writing the backing fields directly, not the properties, means no PropertyChanged events
        // or On…Changed hooks fire while the object is being built.
        _x = e.X; _y = e.Y; _w = e.W; _h = e.H;
        _text = e.Text; _fontSize = e.FontSize; _bold = e.Bold; _italic = e.Italic;
        _align = e.Align; _vAlign = e.VAlign; _rotation = e.Rotation; _shrink = e.Shrink; _wrap = e.Wrap;
        _format = e.Format; _showDigits = e.ShowDigits;
        _thickness = e.Thickness; _filled = e.Filled; _cornerRadius = e.CornerRadius;
        _icon = e.Icon;
        _imageData = e.ImageData;
    }

    /// <summary>
    /// A new LabelElement is created on every call, so editor changes reach a model only through
    /// the object this returns.
    /// </summary>
    public LabelElement ToModel() => new()
    {
        Kind = Kind, X = X, Y = Y, W = W, H = H,
        Text = Text, FontSize = FontSize, Bold = Bold, Italic = Italic,
        Align = Align, VAlign = VAlign, Rotation = Rotation, Shrink = Shrink, Wrap = Wrap,
        Format = Format, ShowDigits = ShowDigits,
        Thickness = Thickness, Filled = Filled, CornerRadius = CornerRadius, Icon = Icon,
        ImageData = ImageData
    };

    public bool IsText => Kind == LabelElementKind.Text;
    public bool IsBarcode => Kind == LabelElementKind.Barcode;
    public bool IsBox => Kind == LabelElementKind.Box;
    public bool IsImage => Kind == LabelElementKind.Image;
    /// <summary>
    /// Image elements with an empty Icon count as logos, and Caption titles them "Логотип". With a
    /// non-empty Icon, the title comes from LabelIconView instead.
    /// </summary>
    public bool IsLogo => IsImage && Icon.Length == 0;
    public bool IsMarking => Kind == LabelElementKind.Marking;

    /// <summary>Есть шрифт и выравнивание (текст и штрихкод).</summary>
    public bool HasFont => Kind is LabelElementKind.Text or LabelElementKind.Barcode;
    /// <summary>
    /// True for Text, Barcode, Image and any kind other than Box or Marking.
    /// </summary>
    public bool CanRotate => Kind is not (LabelElementKind.Box or LabelElementKind.Marking);

    /// <summary>
    /// For example, a Barcode with Text "4600" gives "Штрихкод 4600". A Box gives "Линия" when
    /// Filled and "Рамка" otherwise. The default arm covers Text, falling back to "Текст" when Text
    /// is empty.
    /// </summary>
    public string Caption => Kind switch
    {
        LabelElementKind.Barcode => $"Штрихкод {Text}",
        LabelElementKind.Box => Filled ? "Линия" : "Рамка",
        LabelElementKind.Image => Icon.Length > 0 ? Labels.LabelIconView.Title(Icon) : "Логотип",
        LabelElementKind.Marking => "Честный знак (DataMatrix)",
        _ => Text.Length == 0 ? "Текст" : Text
    };

    /// <summary>
    /// Caption has no backing field, so these hooks announce it whenever one of its inputs changes.
    /// </summary>
    partial void OnTextChanged(string value) => OnPropertyChanged(nameof(Caption));
    partial void OnFilledChanged(bool value) => OnPropertyChanged(nameof(Caption));
    partial void OnIconChanged(string value) => OnPropertyChanged(nameof(Caption));

    /// <summary>Позволяет отличить программное изменение размера шрифта
    /// от ручного ввода пользователем, чтобы не сбрасывать «подогнать по ячейке».</summary>
    public bool IsScalingFont { get; private set; }

    /// <summary>
    /// The size is clamped to 2–200 and then rounded to one decimal: 250 becomes 200, 7.36 becomes
    /// 7.4, and 1 becomes 2. The finally block clears the flag even if a change handler throws.
    /// </summary>
    public void ScaleFont(double size)
    {
        IsScalingFont = true;
        try { FontSize = Math.Round(Math.Clamp(size, 2, 200), 1); }
        finally { IsScalingFont = false; }
    }
}
