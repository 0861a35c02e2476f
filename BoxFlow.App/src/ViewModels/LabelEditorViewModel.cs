/*
 * Holds one label template in editable form: its size in millimetres, a rotation flag, a name and
 * an ordered list of element view models shown on a canvas. Load fills this state with _loading
 * set, so the change handlers do not mark the template as edited, and ToTemplate turns it back
 * into a LabelTemplate. Changes to the name, size, rotation, element list or any element's
 * properties all go through Touch. Touch sets IsDirty, rebuilds the warnings and font note, and
 * raises Changed so the canvas redraws. Add commands create elements through Place, and the other
 * commands edit or reorder the selected element.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using BoxFlow.App.Labels;
using BoxFlow.App.Services;
using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace BoxFlow.App.ViewModels;

/// <summary>Редактор шаблона этикетки: холст и то, что добавляется с его помощью.</summary>
public partial class LabelEditorViewModel : ObservableObject
{
    /// <summary>Шаг привязки: половина миллиметра.</summary>
    public const double Grid = 0.5;

    /// <summary>
    /// Copied from the loaded template and written back unchanged by ToTemplate; nothing in the
    /// editor changes it.
    /// </summary>
    private bool _isDefault;

    [ObservableProperty] private bool _rotate;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    private LabelElementVm? _selected;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private SizeOption? _selectedSize;

    /// <summary>Идёт загрузка шаблона: тогда изменения свойств не считаются правкой пользователя.</summary>
    private bool _loading;
    /// <summary>
    /// Set while SyncSizeOption assigns SelectedSize, so OnSelectedSizeChanged does not write width
    /// and height back and start a loop.
    /// </summary>
    private bool _syncingSize;

    /// <summary>Идентификатор шаблона; 0 — новый, ещё не сохранён.</summary>
    public int TemplateId { get; private set; }

    public bool HasSelection => Selected is not null;

    /// <summary>Известные подстановки, для кнопок полей.</summary>
    public IReadOnlyList<LabelField> Fields => LabelFields.All;

    /// <summary>Шаблон стал другим — его нужно перепечатать на холсте.</summary>
    public event EventHandler? Changed;

    public ObservableCollection<LabelElementVm> Elements { get; } = new();

    /// <summary>
    /// The standard sizes come first and the Custom entry is last; SyncSizeOption falls back to
    /// Custom when no standard size matches.
    /// </summary>
    public IReadOnlyList<SizeOption> Sizes { get; } = LabelLayout.StandardSizes
        .Select(s => new SizeOption(s.W, s.H)).Append(SizeOption.Custom).ToList();

    public IReadOnlyList<LabelIcon> MarkIcons { get; } = LabelIcons.All.Where(i => i.Group == "Знаки соответствия").ToList();
    public IReadOnlyList<LabelIcon> CareIcons { get; } = LabelIcons.All.Where(i => i.Group == "Уход за изделием").ToList();

    public IReadOnlyList<Choice<LabelAlign>> Aligns { get; } = new[]
    {
        new Choice<LabelAlign>(LabelAlign.Left, "По левому краю"),
        new Choice<LabelAlign>(LabelAlign.Center, "По центру"),
        new Choice<LabelAlign>(LabelAlign.Right, "По правому краю"),
    };

    public IReadOnlyList<Choice<LabelVAlign>> VAligns { get; } = new[]
    {
        new Choice<LabelVAlign>(LabelVAlign.Top, "Сверху"),
        new Choice<LabelVAlign>(LabelVAlign.Center, "По середине"),
        new Choice<LabelVAlign>(LabelVAlign.Bottom, "Снизу"),
    };

    public IReadOnlyList<Choice<BarcodeFormat>> Formats { get; } = new[]
    {
        new Choice<BarcodeFormat>(BarcodeFormat.Auto, "Авто (EAN-13 или Code-128)"),
        new Choice<BarcodeFormat>(BarcodeFormat.Ean13, "EAN-13"),
        new Choice<BarcodeFormat>(BarcodeFormat.Code128, "Code-128"),
    };

    public IReadOnlyList<int> Rotations { get; } = new[] { 0, 90, 180, 270 };

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private double _widthMm = 58;
    [ObservableProperty] private double _heightMm = 40;
    [ObservableProperty] private ProductLabelData _data = ProductLabelData.Sample;
    [ObservableProperty] private string _warning = "";
    [ObservableProperty] private string _fontNote = "";

    public LabelEditorViewModel()
    {
        // Clear, Add, Remove and Move all raise CollectionChanged, so reordering also marks the
        // template as edited. During Load, Touch returns early.
        Elements.CollectionChanged += (_, _) => Touch();
    }

    partial void OnNameChanged(string value) => Touch();

    partial void OnWidthMmChanged(double value)
    {
        SyncSizeOption();
        Touch();
    }

    partial void OnHeightMmChanged(double value)
    {
        SyncSizeOption();
        Touch();
    }

    partial void OnRotateChanged(bool value) => Touch();

    partial void OnSelectedChanged(LabelElementVm? value) => UpdateFontNote();

    /// <summary>
    /// Sample data affects only the preview, so the canvas redraws but the template is not marked
    /// as edited.
    /// </summary>
    partial void OnDataChanged(ProductLabelData value) => Touch(dirty: false);

    partial void OnSelectedSizeChanged(SizeOption? value)
    {
        // The Custom entry carries no size, so choosing it keeps the current width and height.
        // Choosing a standard size sets both values, and each one runs SyncSizeOption and Touch.
        if (_syncingSize || value is null || value.IsCustom) return;
        WidthMm = value.W;
        HeightMm = value.H;
    }

    /// <summary>Подставляет шаблон в редактор.</summary>
    public void Load(LabelTemplate t)
    {
        _loading = true;
        try
        {
            TemplateId = t.Id;
            _isDefault = t.IsDefault;
            Name = t.Name;
            WidthMm = t.WidthMm;
            HeightMm = t.HeightMm;
            Rotate = t.Rotate;
            Selected = null;

            // Clear does not remove the handlers, so they are removed first; otherwise discarded
            // elements would keep calling OnElementChanged.
            foreach (var e in Elements) e.PropertyChanged -= OnElementChanged;
            Elements.Clear();
            // Add subscribes each new element, and the parsed order becomes the list order.
            foreach (var el in LabelLayout.Parse(t.ElementsJson)) Add(new LabelElementVm(el));

            SyncSizeOption();
        }
        finally { _loading = false; }

        // Runs after _loading is cleared, so the whole loaded template produces one warning
        // refresh and one Changed event, without counting as an edit.
        IsDirty = false;
        Touch(dirty: false);
    }

    /// <summary>Собирает шаблон для записи в базу.</summary>
    public LabelTemplate ToTemplate() => new()
    {
        Id = TemplateId,
        Name = Name,
        WidthMm = WidthMm,
        HeightMm = HeightMm,
        Rotate = Rotate,
        IsDefault = _isDefault,
        ElementsJson = LabelLayout.Serialize(Elements.Select(e => e.ToModel())),
    };

    /// <summary>Записали в базу: новый шаблон получает номер, изменения сняты.</summary>
    public void MarkSaved(int id)
    {
        TemplateId = id;
        IsDirty = false;
    }

    private void Add(LabelElementVm e)
    {
        e.PropertyChanged += OnElementChanged;
        Elements.Add(e);
    }

    private void OnElementChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A Caption change neither redraws the canvas nor marks the template as edited.
        if (e.PropertyName == nameof(LabelElementVm.Caption)) return;
        // Only a font size change on a text element that is not IsScalingFont grows its frame.
        if (e.PropertyName == nameof(LabelElementVm.FontSize) && sender is LabelElementVm el && el.IsText && !el.IsScalingFont)
            FitFrame(el);
        Touch();
    }

    /// <summary>Рамка не мельче текста.</summary>
    private void FitFrame(LabelElementVm el)
    {
        // Measures the text at its natural size with the current sample data.
        var (nw, nh) = ProductLabelView.NaturalTextSizeMm(el.ToModel(), Data);
        var swap = el.Rotation == 90 || el.Rotation == 270;
        // At 90 or 270 degrees the text's width runs along the frame's height, so the two values
        // are swapped.
        if (swap) (nw, nh) = (nh, nw);

        // Unrotated wrapped text keeps its width. In every other case the frame widens to the text
        // width plus 0.3 mm, capped by the room to the right edge. Example: label 58, X 40, text
        // 25 wide gives room 18, so W becomes 18.0.
        if (!el.Wrap || swap)
        {
            var room = Math.Max(WidthMm - el.X, 1);
            if (el.W < nw) el.W = Math.Round(Math.Min(nw + 0.3, room), 1);
        }

        // Wrapped text is measured again at the frame's current width to get its real height.
        if (el.Wrap && !swap) nh = ProductLabelView.NaturalTextSizeMm(el.ToModel(), Data, el.W).h;

        var down = Math.Max(HeightMm - el.Y, 1);
        // The height only grows, to the text height plus 0.2 mm, capped by the space below (at
        // least 1 mm).
        if (el.H < nh) el.H = Math.Round(Math.Min(nh + 0.2, down), 1);
    }

    private void Touch(bool dirty = true)
    {
        // Load calls Touch once itself after loading, so changes made while loading are ignored
        // here.
        if (_loading) return;
        if (dirty) IsDirty = true;
        UpdateWarning();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void SyncSizeOption()
    {
        _syncingSize = true;
        // A standard size matches when both sides are within 0.01 mm; otherwise Custom is
        // selected.
        SelectedSize = Sizes.FirstOrDefault(s => !s.IsCustom
                       && Math.Abs(s.W - WidthMm) < 0.01 && Math.Abs(s.H - HeightMm) < 0.01)
                       ?? SizeOption.Custom;
        _syncingSize = false;
    }

    private void UpdateWarning()
    {
        var problems = new List<string>();
        foreach (var el in Elements)
        {
            if (el.IsMarking && ProductLabelView.MarkingProblem(el.ToModel(), 203) is { } m) problems.Add(m);
            if (el.IsBarcode && ProductLabelView.BarcodeProblem(el.ToModel(), Data, 203) is { } b) problems.Add(b);
            // A tolerance of 0.01 mm keeps rounding noise from being reported as overflow.
            if (el.X < -0.01 || el.Y < -0.01
                || el.X + el.W > WidthMm + 0.01 || el.Y + el.H > HeightMm + 0.01)
                problems.Add($"«{el.Caption}» выходит за край этикетки — эта часть не напечатается.");
        }

        // Distinct drops repeated messages, for example two elements with the same caption. With
        // no problems the warning is an empty string.
        Warning = string.Join("\n", problems.Distinct());
        // A size or data change can change how text fits, so the font note is refreshed as well.
        UpdateFontNote();
    }

    private void UpdateFontNote()
    {
        if (Selected is not { IsText: true } el) { FontNote = ""; return; }
        var fit = ProductLabelView.FittedFontSize(el.ToModel(), Data);
        // The note appears only when the fitted size is more than 0.05 pt below the size that was
        // set.
        FontNote = fit < el.FontSize - 0.05
            ? $"На этикетке шрифт {fit:0.#} пт: текст не влезает в рамку и уменьшен. Растяните рамку за край (шрифт останется как задан) или сократите текст."
            : "";
    }

    /// <summary>Новый элемент — в центр этикетки.</summary>
    private LabelElementVm Place(LabelElement e)
    {
        // The size is first clamped to the label, then the element is centred and snapped to the
        // grid. Example: W 30 on a 58 mm label gives X = Snap(14) = 14.
        e.W = Math.Min(e.W, WidthMm);
        e.H = Math.Min(e.H, HeightMm);
        e.X = Snap((WidthMm - e.W) / 2);
        e.Y = Snap((HeightMm - e.H) / 2);
        var vm = new LabelElementVm(e);
        Add(vm);
        Selected = vm;
        return vm;
    }

    [RelayCommand] private void AddText() => Place(new LabelElement { Kind = LabelElementKind.Text, W = 30, H = 5, Text = "Текст", FontSize = 9 });

    [RelayCommand]
    private void AddField(LabelField? field)
    {
        if (field is null) return;
        Place(new LabelElement { Kind = LabelElementKind.Text, W = Math.Min(40, WidthMm - 4), H = 4.5, Text = field.Example, FontSize = 8 });
    }

    [RelayCommand]
    private void AddBarcode() => Place(new LabelElement { Kind = LabelElementKind.Barcode, W = Math.Min(48, WidthMm - 4), H = 15, Text = "{штрихкод}", FontSize = 8 });

    [RelayCommand]
    private void AddLine() => Place(new LabelElement { Kind = LabelElementKind.Box, W = Math.Min(50, WidthMm - 4), H = 0.3, Filled = true });

    [RelayCommand]
    private void AddIcon(LabelIcon? icon)
    {
        if (icon is null) return;
        // The side is 20% of the label's shorter side, clamped to 4–15 mm. On 58×40 that is 8 mm,
        // and the "eac" icon gets 11.2×4.0 instead of a square.
        var side = Math.Round(Math.Clamp(Math.Min(WidthMm, HeightMm) * 0.2, 4, 15), 1);
        var w = icon.Id == "eac" ? Math.Round(side * 1.4, 1) : side;
        var h = icon.Id == "eac" ? Math.Round(side * 0.5, 1) : side;
        Place(new LabelElement { Kind = LabelElementKind.Image, W = w, H = h, Icon = icon.Id });
    }

    /// <summary>Выбирает файл и делает из него встроенную в шаблон картинку.</summary>
    [RelayCommand]
    private void AddLogo()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Логотип для этикетки",
            Filter = "Картинки|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Все файлы|*.*",
        };
        if (dlg.ShowDialog() != true) return;

        (string Data, double Wh) png;
        // Only the listed exception types show the message; any other exception propagates.
        try { png = ProductLabelView.PrepareLogo(dlg.FileName); }
        catch (Exception ex) when (ex is NotSupportedException or IOException or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            AppDialog.Show("Не удалось открыть картинку. Подойдут PNG, JPG или BMP.", "Логотип", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // When a logo is selected, only its picture is replaced and its frame is kept.
        if (Selected is { IsLogo: true } el) { el.ImageData = png.Data; return; }

        // Height is a third of the label height (at least 5 mm), and width follows the aspect
        // ratio Wh. If the width is capped at the label width minus 2, the height is recomputed.
        // Example: 58×40 with Wh 6 gives h 13.3, w capped at 56, then h 9.3.
        var h = Math.Round(Math.Max(HeightMm / 3, 5), 1);
        var w = Math.Round(Math.Min(h * png.Wh, WidthMm - 2), 1);
        if (w < h * png.Wh) h = Math.Round(w / png.Wh, 1);
        Place(new LabelElement { Kind = LabelElementKind.Image, W = w, H = h, ImageData = png.Data });
    }

    [RelayCommand]
    private void AddMarking()
    {
        // A square of at most 14 mm, 2 mm shorter than the label's shorter side.
        var side = Math.Round(Math.Min(14, Math.Min(WidthMm, HeightMm) - 2), 1);
        Place(new LabelElement { Kind = LabelElementKind.Marking, W = side, H = side });
    }

    [RelayCommand]
    private void AddFrame() => Place(new LabelElement { Kind = LabelElementKind.Box, W = WidthMm - 2, H = HeightMm - 2, Thickness = 0.3 });

    [RelayCommand]
    private void InsertField(LabelField? field)
    {
        if (field is null || Selected is not { HasFont: true } el) return;
        // A barcode gets exactly one placeholder. Text gets the placeholder appended, with a space
        // added first unless the text is empty or already ends with a space.
        el.Text = el.IsBarcode
            ? "{" + field.Key + "}"
            : (el.Text.Length > 0 && !el.Text.EndsWith(' ') ? el.Text + " " : el.Text) + "{" + field.Key + "}";
    }

    [RelayCommand]
    public void DeleteSelected()
    {
        if (Selected is not { } el) return;
        // The handler is removed so the deleted element stops calling Touch.
        el.PropertyChanged -= OnElementChanged;
        Elements.Remove(el);
        Selected = null;
    }

    [RelayCommand]
    public void DuplicateSelected()
    {
        if (Selected is not { } el) return;
        var m = el.ToModel();
        // The copy moves 2 mm right and down, but stops at the edge where the element still fits.
        // The position is never pushed below 0 when the element is larger than the label.
        m.X = Math.Min(m.X + 2, Math.Max(WidthMm - m.W, 0));
        m.Y = Math.Min(m.Y + 2, Math.Max(HeightMm - m.H, 0));
        var copy = new LabelElementVm(m);
        Add(copy);
        Selected = copy;
    }

    /// <summary>
    /// Move raises CollectionChanged, so reordering marks the template as edited and redraws it.
    /// </summary>
    [RelayCommand] private void BringToFront() { if (Selected is { } el) Elements.Move(Elements.IndexOf(el), Elements.Count - 1); }
    [RelayCommand] private void SendToBack() { if (Selected is { } el) Elements.Move(Elements.IndexOf(el), 0); }

    [RelayCommand]
    private void CenterHorizontally()
    {
        // Rounded to 0.01 mm rather than snapped to the grid.
        if (Selected is { } el) el.X = Math.Round((WidthMm - el.W) / 2, 2);
    }

    [RelayCommand]
    private void FullWidth()
    {
        if (Selected is not { } el) return;
        // Leaves a 1 mm margin on each side, with the width kept at least 1 mm.
        el.X = 1;
        el.W = Math.Max(WidthMm - 2, 1);
    }

    /// <summary>Сдвиг выделенного элемента стрелками.</summary>
    public void Nudge(double dx, double dy)
    {
        if (Selected is not { } el) return;
        // Rounding to 0.01 mm stops floating-point error from building up over repeated arrow
        // presses.
        el.X = Math.Round(el.X + dx, 2);
        el.Y = Math.Round(el.Y + dy, 2);
    }

    /// <summary>Привязка к полумиллиметровой сетке.</summary>
    public static double Snap(double mm) => Math.Round(Math.Round(mm / Grid) * Grid, 2);
}
