/*
 * Runs the labels screen. It loads label templates and the active cabinet's products, then wraps
 * the products in rows that can be filtered and previewed. A LabelResolver snapshot decides which
 * template prints each row: the selected one, a template bound to the row's category, or the
 * marking or plain variant. The same snapshot is used for row captions, the preview, printing and
 * reprints. The class also handles Chestny Znak codes: importing them from files, looking up
 * GTINs, ordering codes, watching pending orders and introduction documents, and reprinting from
 * the journal. Templates must load before products, and several bool flags stop change handlers
 * from running while the code itself sets a value.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using BoxFlow.App.Labels;
using BoxFlow.App.Services;
using BoxFlow.App.Views;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Labels;
using BoxFlow.Core.Models;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BoxFlow.App.ViewModels;

/// <summary>
/// Экран «Этикетки»: печать этикеток товаров по шаблонам, редактор шаблонов и коды Честного знака.
/// Шаблоны можно привязать к категориям товара.
/// </summary>
public partial class LabelsViewModel : ObservableObject
{
    /// <summary>
    /// Injected services, assigned once in the constructor and never replaced.
    /// </summary>
    private readonly LabelTemplateService _templates;
    private readonly CabinetService _cabinets;
    private readonly MarkingService _marking;
    private readonly GtinService _gtins;
    private readonly MarkingOrderService _orders;
    private readonly MarkingIntroduceService _introduce;
    private readonly MarkingJournalService _journal;
    private readonly ICzSigner _signer;
    private readonly ProductLabelPrinting _printing;

    public LabelsViewModel(LabelTemplateService templates, CabinetService cabinets,
        MarkingService marking, GtinService gtins, MarkingOrderService orders,
        MarkingIntroduceService introduce, MarkingJournalService journal,
        ICzSigner signer, ProductLabelPrinting printing)
    {
        _gtins = gtins;
        _orders = orders;
        _introduce = introduce;
        _journal = journal;
        _signer = signer;
        _templates = templates;
        _cabinets = cabinets;
        _marking = marking;
        _printing = printing;

        // A cabinet switch refreshes HasCabinet and reloads the products. That reload also reloads
        // code counts and resumes the new cabinet's pending orders.
        _cabinets.ActiveChanged += async (_, _) =>
        {
            OnPropertyChanged(nameof(HasCabinet));
            await LoadProductsAsync();
        };
        // Only the editor preview depends on the editor's contents, so edits made in print mode
        // trigger no redraw.
        Editor.Changed += (_, _) => { if (IsEditorMode) UpdatePreview(); };
        // Started without awaiting; LoadAsync loads templates first, then products.
        _ = LoadAsync();
    }

    /// <summary>
    /// _all is replaced by a new list on every product load, so AllRows change notification is
    /// raised by hand after each swap.
    /// </summary>
    public IReadOnlyList<LabelProductRow> AllRows => _all;
    private List<LabelProductRow> _all = new();

    // --- перечень товара ---
    public ObservableCollection<LabelTemplate> Templates { get; } = [];

    /// <summary>
    /// A single editor instance lives for the whole screen; Load and MarkSaved switch it between
    /// templates.
    /// </summary>
    public LabelEditorViewModel Editor { get; } = new();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private LabelTemplate? _selectedTemplate;
    [ObservableProperty] private bool _isEditorMode;
    [ObservableProperty] private ICollectionView? _rows;
    /// <summary>
    /// HasSelectedRow is derived from SelectedRow, so its notification is chained here.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasSelectedRow))] private LabelProductRow? _selectedRow;
    [ObservableProperty] private int _printQty = 1;
    [ObservableProperty] private FrameworkElement? _preview;
    [ObservableProperty] private FrameworkElement? _editorPreview;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private string _summary = "";

    /// <summary>
    /// Сколько этикеток всего в колонке «Кол-во» — для «Печатать список».
    /// </summary>
    [ObservableProperty] private int _listTotal;

    /// <summary>Поворот этикетки при печати — запоминается для шаблона.</summary>
    [ObservableProperty] private bool _rotate;

    /// <summary>Какой товар показывается на предпросмотре редактора.</summary>
    [ObservableProperty] private LabelProductRow? _editorSample;

    /// <summary>Сведения о кодах ЧЗ и GTIN выбранного размера.</summary>
    [ObservableProperty] private string _markingInfo = "";

    /// <summary>
    /// Computed from the cabinet service; the ActiveChanged handler raises its notification by
    /// hand.
    /// </summary>
    public bool HasCabinet => _cabinets.Active is not null;
    public bool HasSelectedRow => SelectedRow is not null;
    /// <summary>
    /// Not an observable property itself; UpdateListTotal raises its notification after each change
    /// to ListTotal.
    /// </summary>
    public bool HasList => ListTotal > 0;

    /// <summary>Печатать этикетки по категориям: каждая — по своему шаблону.</summary>
    [ObservableProperty] private bool _byCategory = AppSettings.Load().LabelsByCategory;

    /// <summary>Для какой категории и каким шаблоном напечатан предпросмотр.</summary>
    [ObservableProperty] private string _previewCaption = "";

    // --- категории на редакторе ---
    public ObservableCollection<SubjectItem> EditorSubjects { get; } = [];

    /// <summary>Предлагать Честный знак по умолчанию (каким шаблоном печатать без выбора). Запоминается.</summary>
    [ObservableProperty] private bool _withMarking = AppSettings.Load().LabelsWithMarking;

    /// <summary>Шаблоны и привязки категорий — снимок на момент загрузки списка.</summary>
    private LabelResolver _resolver = new([], []);

    /// <summary>
    /// Set while EditorSubjects is rebuilt, so that creating checkbox items does not save category
    /// bindings.
    /// </summary>
    private bool _buildingSubjects;
    /// <summary>
    /// Set while code changes SelectedTemplate, so OnSelectedTemplateChanged neither asks about
    /// unsaved edits nor runs AfterTemplateSelected.
    /// </summary>
    private bool _settingTemplate;
    /// <summary>
    /// The selection from just before the latest change, used to restore it when the user declines
    /// to discard unsaved edits.
    /// </summary>
    private LabelTemplate? _previousTemplate;
    /// <summary>
    /// Set while Rotate is copied from a template, so OnRotateChanged does not write the same value
    /// back to the service.
    /// </summary>
    private bool _settingRotate;
    /// <summary>
    /// Keeps a single order-polling loop per view model; any further call returns at once instead
    /// of queuing.
    /// </summary>
    private bool _watching;
    /// <summary>
    /// Same guard as _watching, for the loop that polls introduction documents.
    /// </summary>
    private bool _watchingDocs;

    // --- загрузка ---

    private async Task LoadAsync()
    {
        // Templates go first: LoadProductsAsync calls RefreshCategories, which needs _resolver and
        // SelectedTemplate to be ready.
        await LoadTemplatesAsync();
        await LoadProductsAsync();
    }

    /// <summary>
    /// Reloads products, counts and pending orders, but not templates.
    /// </summary>
    [RelayCommand]
    private Task RefreshAsync() => LoadProductsAsync();

    /// <summary>
    /// select is the id to pick after the reload; when it is null, the current selection is kept by
    /// id.
    /// </summary>
    private async Task LoadTemplatesAsync(int? select = null)
    {
        var all = await _templates.ListAsync();
        // The resolver is rebuilt from the fresh list plus the category bindings; it stays
        // unchanged until the next rebuild.
        _resolver = new LabelResolver(all, await _templates.GetSubjectsAsync());
        // The selection is matched by id, not by reference, because the collection is refilled
        // from ListAsync. If the id is gone (for example after a delete), DefaultTemplate for the
        // current WithMarking value is used.
        var keep = select ?? SelectedTemplate?.Id;

        Templates.Clear();
        foreach (var t in all) Templates.Add(t);

        // The flag suppresses OnSelectedTemplateChanged, and AfterTemplateSelected is then called
        // once explicitly. So the rotate sync, editor load and category refresh run even when the
        // selected object has not changed.
        _settingTemplate = true;
        SelectedTemplate = Templates.FirstOrDefault(t => t.Id == keep) ?? DefaultTemplate(WithMarking);
        _settingTemplate = false;
        AfterTemplateSelected();
    }

    private async Task LoadProductsAsync()
    {
        // Without a cabinet the list is empty and Summary explains why.
        var cabinetId = _cabinets.Active?.Id;
        var products = cabinetId is null
            ? new List<ProductLabelData>()
            : await _templates.GetProductsAsync(cabinetId.Value);

        // Old rows are unsubscribed before being replaced, so they stop updating ListTotal.
        foreach (var r in _all) r.PropertyChanged -= OnRowChanged;
        // Quantities the user typed are carried over by barcode. For example, a row with barcode X
        // and Qty 3 becomes a new X row with Qty 3; rows with Qty 0 are not kept, and new barcodes
        // start at 0.
        var oldQty = _all.Where(r => r.Qty > 0).ToDictionary(r => r.Barcode, r => r.Qty);
        _all = products.Select(d => new LabelProductRow(d)
        {
            Qty = oldQty.GetValueOrDefault(d.Barcode)
        }).ToList();
        foreach (var r in _all) r.PropertyChanged += OnRowChanged;
        OnPropertyChanged(nameof(AllRows));

        Summary = cabinetId is null
            ? "Нет выбранного кабинета. Добавьте кабинет в разделе «Настройки»."
            : _all.Count == 0
                ? "Номенклатура кабинета пуста. Загрузите её в разделе «Номенклатура»."
                : $"Штрихкодов: {_all.Count}";

        var selected = SelectedRow?.Barcode;
        // The filter reads Search each time it runs, so OnSearchChanged only needs to call
        // Refresh. Search is trimmed before matching, and a blank search shows every row.
        var view = CollectionViewSource.GetDefaultView(_all);
        view.Filter = o => string.IsNullOrWhiteSpace(Search)
                           || ((LabelProductRow)o).Matches(Search.Trim());
        Rows = view;

        // The selection is restored by barcode, falls back to the first row, and is null for an
        // empty list.
        SelectedRow = _all.FirstOrDefault(r => r.Barcode == selected) ?? _all.FirstOrDefault();
        // The editor sample is set from the selection only if none exists yet. A sample from the
        // previous list is swapped for the new row with the same barcode, or for the first row.
        EditorSample ??= SelectedRow;
        if (EditorSample is not null && !_all.Contains(EditorSample))
            EditorSample = _all.FirstOrDefault(r => r.Barcode == EditorSample.Barcode) ?? _all.FirstOrDefault();
        UpdateListTotal();
        // Counts are written into the row objects, so this has to run after _all has been rebuilt.
        await LoadMarkingCountsAsync();
        RefreshCategories();
        // Not awaited; the _watching and _watchingDocs flags keep repeated loads from starting a
        // second polling loop.
        _ = ResumeOrdersAsync();
    }

    /// <summary>Сколько свободных кодов ЧЗ уже загружено для товара — таблица и этикетка с ЧЗ.</summary>
    private async Task LoadMarkingCountsAsync()
    {
        // Both dictionaries are keyed by product barcode; with no cabinet they are empty.
        var cabinetId = _cabinets.Active?.Id;
        var counts = cabinetId is null
            ? new Dictionary<string, MarkingCount>()
            : await _marking.GetCountsAsync(cabinetId.Value);
        var cabinet = _cabinets.Active;
        var gtins = cabinet is null
            ? new Dictionary<string, List<GtinInfo>>()
            : await _gtins.GetAllAsync(cabinet.Id);

        // A row with no entry gets a null Marking and an empty GTIN list, which UpdateMarkingInfo
        // reports as no codes and no GTIN.
        foreach (var r in _all)
        {
            r.Marking = counts.GetValueOrDefault(r.Barcode);
            r.Gtins = gtins.GetValueOrDefault(r.Barcode) ?? [];
        }
        UpdateMarkingInfo();
    }

    /// <summary>
    /// Builds a status line from the selected row. For example, Free 5, Total 20 and one GTIN give
    /// "free 5 of 20" plus one GTIN line; with no GTIN, a warning line says codes cannot be
    /// ordered.
    /// </summary>
    private void UpdateMarkingInfo()
    {
        var row = SelectedRow;
        if (row is null)
        {
            MarkingInfo = "";
            return;
        }

        var m = row.Marking;
        MarkingInfo = (m is null
                          ? "Кодов ЧЗ для этого размера нет."
                          : $"Коды ЧЗ размера: свободно {m.Free} из {m.Total}.")
                      + (row.Gtins.Count > 0
                          ? "\n" + string.Join("\n",
                              row.Gtins.Select(g => $"GTIN {g.Gtin} — {g.KindText} ({g.SourceText})."))
                          : "\nGTIN не указан — без него коды в ЧЗ не заказать.");
    }

    /// <summary>Шаблон и его вариант для строки. На Честном знаке печатать «как без кода» нельзя — вариант подменяется.</summary>
    private (LabelTemplate? Template, bool MarkingMissing) Resolve(ProductLabelData d)
        => _resolver.Resolve(d.Subject, SelectedTemplate, ByCategory, WithMarking);

    /// <summary>Подписывает каждую строку тем шаблоном, которым ее напечатают.</summary>
    private void RefreshCategories()
    {
        // Each row is labelled with the template that will print it. For example, template "A"
        // with no marking variant available gives "A (без ЧЗ)"; a null template gives only the
        // suffix or an empty string, since null concatenates as empty.
        foreach (var r in _all)
        {
            var (t, missing) = Resolve(r.Data);
            r.TemplateName = t?.Name + (missing ? " (без ЧЗ)" : "");
        }

        // The category list and the preview depend on the same resolver and selection, so both are
        // redone here.
        BuildEditorSubjects();
        UpdatePreview();
    }

    // --- выбор шаблона ---

    /// <summary>Шаблон начертания по умолчанию: первый с Честным знаком или без него.</summary>
    private LabelTemplate? DefaultTemplate(bool withMarking)
        => Templates.FirstOrDefault(t => t.IsDefault && t.HasMarking == withMarking)
           ?? Templates.FirstOrDefault(t => t.IsDefault)
           ?? Templates.FirstOrDefault();

    /// <summary>Категории товара — по одной на строку; шаблон каждой задается отдельным переключателем.</summary>
    private void BuildEditorSubjects()
    {
        // The flag is cleared in finally, so an exception does not leave binding changes silently
        // ignored.
        _buildingSubjects = true;
        try
        {
            // Old items are unsubscribed before Clear so they no longer save bindings.
            foreach (var s in EditorSubjects) s.PropertyChanged -= OnSubjectChanged;
            EditorSubjects.Clear();

            // Rows are counted per category, ignoring case; blank categories are skipped. For
            // example, 3 rows of "Shirts" and 1 of "shirts" become a single key, spelled as first
            // seen, with count 4.
            var current = _all.Where(r => r.Subject.Length > 0)
                .GroupBy(r => r.Subject, StringComparer.CurrentCultureIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.CurrentCultureIgnoreCase);
            // Categories that only have stored bindings appear too, with count 0, so they can be
            // unbound even after their products are gone.
            var names = current.Keys.Concat(_resolver.Subjects).Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase);

            // TemplateId 0 means the editor holds no saved template, so no category shows as bound
            // to it.
            var editing = Editor.TemplateId;
            var editingTemplate = Templates.FirstOrDefault(t => t.Id == editing);
            // A conflict only matters within the same kind of label: marking labels and plain
            // labels each have their own per-category template.
            var editingMarked = editingTemplate is not null && LabelResolver.HasMarking(editingTemplate);
            foreach (var name in names)
            {
                var attached = _resolver.ForSubject(name);
                var isHere = editing != 0 && attached.Any(t => t.Id == editing);
                // На этом же типе этикетки (с ЧЗ или без) категория уже печатается другим шаблоном —
                // редактирование его подменить не может, он у категории отвязан.
                var elsewhere = attached.FirstOrDefault(t => t.Id != editing && LabelResolver.HasMarking(t) == editingMarked)?.Name ?? "";

                // Each item carries its row count, whether the edited template is bound to it, and
                // the name of any conflicting template.
                var item = new SubjectItem(name, current.GetValueOrDefault(name), isHere, elsewhere);
                item.PropertyChanged += OnSubjectChanged;
                EditorSubjects.Add(item);
            }
        }
        finally
        {
            _buildingSubjects = false;
        }
    }

    /// <summary>
    /// Reacts only to a checkbox toggled by the user on a saved template; rebuilds, other
    /// properties and unsaved templates are ignored.
    /// </summary>
    private async void OnSubjectChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_buildingSubjects || e.PropertyName != nameof(SubjectItem.IsChecked)
            || sender is not SubjectItem item || Editor.TemplateId == 0)
            return;

        // The binding is saved first. The resolver is then rebuilt from the unchanged template
        // list and the updated bindings, so rows and preview switch right away.
        await _templates.SetSubjectAsync(Editor.TemplateId, item.Name, item.IsChecked);
        var all = Templates.ToList();
        _resolver = new LabelResolver(all, await _templates.GetSubjectsAsync());
        var edited = Editor.Name;
        var editedTemplate = Templates.FirstOrDefault(t => t.Id == Editor.TemplateId);
        var kind = editedTemplate is not null && LabelResolver.HasMarking(editedTemplate) ? "с ЧЗ" : "без ЧЗ";
        Ok(item.IsChecked
            ? $"Категория «{item.Name}»: этикетки {kind} печатаются шаблоном «{edited}»."
            : $"Категория «{item.Name}» отвязана от шаблона «{edited}».");
        // This recreates every SubjectItem, so the item that was just toggled is replaced by a
        // fresh one.
        RefreshCategories();
    }

    /// <summary>
    /// Only quantity edits affect the list total.
    /// </summary>
    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LabelProductRow.Qty)) UpdateListTotal();
    }

    private void UpdateListTotal()
    {
        // Negative quantities count as zero. For example, Qty values 3, -1 and 2 give ListTotal 5.
        ListTotal = _all.Sum(r => Math.Max(r.Qty, 0));
        OnPropertyChanged(nameof(HasList));
    }

    /// <summary>
    /// Runs before the change is applied, keeping the old value for a possible revert.
    /// </summary>
    partial void OnSelectedTemplateChanging(LabelTemplate? oldValue, LabelTemplate? newValue) =>
        _previousTemplate = oldValue;

    partial void OnSelectedTemplateChanged(LabelTemplate? value)
    {
        if (_settingTemplate) return;
        // Asks only in editor mode with unsaved edits when a different template is picked. If the
        // user says No, the old selection is restored.
        if (IsEditorMode && Editor.IsDirty && value?.Id != Editor.TemplateId && !ConfirmDiscard())
        {
            _settingTemplate = true;
            var back = _previousTemplate;
            // The revert is posted to the dispatcher so it runs after the current change finishes.
            // _settingTemplate stays true until then, so the revert itself is not handled again.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                SelectedTemplate = back;
                _settingTemplate = false;
            }));
            return;
        }
        AfterTemplateSelected();
    }

    private void AfterTemplateSelected()
    {
        if (SelectedTemplate is { } t)
        {
            // Copies the template's stored rotation into the print checkbox without saving it
            // back.
            _settingRotate = true;
            Rotate = t.Rotate;
            _settingRotate = false;
            // The editor reloads unless it holds unsaved edits of this same template.
            if (IsEditorMode && (!Editor.IsDirty || Editor.TemplateId != t.Id))
                Editor.Load(t);
        }
        RefreshCategories();
    }

    /// <summary>несохраненные правки шаблона уйдут — спросить перед уходом из редактора.</summary>
    private static bool ConfirmDiscard() =>
        AppDialog.Show("В шаблоне есть несохранённые изменения. Выйти без сохранения?",
                "Этикетки", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>Предпросмотр: в печати режим — товар таблицы с кодом ЧЗ, в редакторе — тестовый товар.</summary>
    private void UpdatePreview()
    {
        // The editor preview is drawn from the editor's current elements, size and sample data,
        // not from a saved template.
        if (IsEditorMode)
        {
            var elements = Editor.Elements.Select(e => e.ToModel()).ToList();
            EditorPreview = ProductLabelView.Create(elements, Editor.WidthMm, Editor.HeightMm, Editor.Data);
            return;
        }

        // With no selected row, sample data is previewed.
        var data = SelectedRow?.Data ?? ProductLabelData.Sample;
        var (template, missing) = Resolve(data);
        // The example code is shown only when marking is wanted and the resolved template actually
        // has a marking element.
        var withMarking = WithMarking && template is not null && LabelResolver.HasMarking(template);
        // A fixed example marking code and label number 1 are put on a copy of the data; the real
        // code is assigned at print time.
        Preview = template is null ? null
            : ProductLabelView.Create(template, withMarking
                ? data with { MarkingCode = "0104600000000008215AbCdEfGhIjKl\u001d91EE11\u001d92Sample"
                               + "SampleSampleSampleSampleSampleSampleSampleSampleSa==", LabelNo = 1 }
                : data);

        // The caption names the template, and notes when a category's own template replaces the
        // selected one. For example, selected "Base" with resolved "Shoes" for category "Boots"
        // gives the category form.
        PreviewCaption = template is null ? ""
            : (template != SelectedTemplate ? $"Шаблон «{template.Name}» — свой для категории «{data.Subject}»."
                : $"Шаблон «{template.Name}».")
              + (withMarking ? " Код ЧЗ на предпросмотре — пример, при печати возьмётся следующий свободный." : "")
              + (missing ? " Нет шаблона с ЧЗ — этикетка будет без кода." : "");
    }

    // --- редактор ---

    [RelayCommand]
    private void ShowEditor()
    {
        // Opening the editor a second time does nothing, so the editor is not reloaded over
        // unsaved edits.
        if (IsEditorMode) return;
        if (SelectedTemplate is { } t) Editor.Load(t);
        // The sample comes from the selected row first, then the previous sample, then the first
        // row.
        EditorSample = SelectedRow ?? EditorSample ?? _all.FirstOrDefault();
        Editor.Data = EditorSample?.Data ?? ProductLabelData.Sample;
        IsEditorMode = true;
        Status = "";
        // Checkbox states depend on Editor.TemplateId, so the categories are rebuilt after
        // loading.
        BuildEditorSubjects();
        UpdatePreview();
    }

    [RelayCommand]
    private void ShowPrint()
    {
        if (!IsEditorMode) return;
        // If the user declines to discard changes, the screen stays in the editor.
        if (Editor.IsDirty && !ConfirmDiscard()) return;
        IsEditorMode = false;
        Status = "";
        UpdatePreview();
    }

    [RelayCommand]
    private async Task SaveTemplateAsync()
    {
        try
        {
            // ToTemplate and SaveAsync can throw LabelTemplateException, which is shown in the
            // status line instead of saving.
            var template = Editor.ToTemplate();
            var id = await _templates.SaveAsync(template);
            // Marked saved before the reload, so AfterTemplateSelected sees a clean editor and
            // loads the stored template.
            Editor.MarkSaved(id);
            await LoadTemplatesAsync(select: id);
            Ok($"Шаблон «{template.Name}» сохранён.");
        }
        catch (LabelTemplateException e)
        {
            Fail(e.Message);
        }
    }
    
    [RelayCommand]
    private void RevertTemplate()
    {
        // Reloads the editor from the selected template, dropping edits made since it was loaded.
        if (SelectedTemplate is { } t) Editor.Load(t);
        Status = "";
    }

    [RelayCommand]
    private async Task NewTemplateAsync()
    {
        if (IsEditorMode && Editor.IsDirty && !ConfirmDiscard()) return;

        // A new template takes the editor's current size, or 58×40 mm outside the editor.
        var (width, height) = IsEditorMode
            ? (Editor.WidthMm, Editor.HeightMm)
            : (58.0, 40.0);
        var taken = Templates.Select(t => t.Name).ToHashSet();
        var name = $"Новый {width:0.#}×{height:0.#}";
        // The name is made unique. For example, if "Новый 58×40" is taken, the loop tries "Новый
        // 58×40 (2)", then (3), and so on; "0.#" prints 58 or 58.5.
        for (var n = 2; taken.Contains(name); n++) name = $"Новый {width:0.#}×{height:0.#} ({n})";

        var id = await _templates.SaveAsync(LabelTemplateService.NewStandard(name, width, height));
        // Called before the reload, since the reload changes the selection and both
        // OnSelectedTemplateChanged and AfterTemplateSelected check Editor.IsDirty.
        Editor.MarkSaved(Editor.TemplateId);
        await LoadTemplatesAsync(select: id);
        // ShowEditor returns early when already in the editor, so the explicit Load below makes
        // sure the new template is open either way.
        ShowEditor();
        if (SelectedTemplate is { } t) Editor.Load(t);
        Ok($"Создан шаблон «{name}». Подвиньте элементы, поменяйте размер и нажмите «Сохранить».");
    }

    [RelayCommand]
    private async Task DuplicateTemplateAsync()
    {
        if (SelectedTemplate is not { } t) return;
        if (IsEditorMode && Editor.IsDirty && !ConfirmDiscard()) return;

        Editor.MarkSaved(Editor.TemplateId);
        // DuplicateAsync returns the copy's id, which the reload then selects, so the status names
        // the copy.
        var id = await _templates.DuplicateAsync(t.Id);
        await LoadTemplatesAsync(select: id);
        Ok($"Создана копия «{SelectedTemplate?.Name}».");
    }

    [RelayCommand]
    private async Task DeleteTemplateAsync()
    {
        if (SelectedTemplate is not { } t) return;
        if (AppDialog.Show($"Удалить шаблон «{t.Name}»?", "Этикетки",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // Same step as in NewTemplateAsync: the IsDirty state is settled before the selection
        // changes.
        Editor.MarkSaved(Editor.TemplateId);
        await _templates.DeleteAsync(t.Id);
        // The selection is cleared silently, so LoadTemplatesAsync has no id to keep and falls
        // back to the default template.
        _settingTemplate = true;
        SelectedTemplate = null;
        _settingTemplate = false;
        await LoadTemplatesAsync();
        Ok($"Шаблон «{t.Name}» удалён.");
    }

    [RelayCommand]
    private async Task SetDefaultTemplateAsync()
    {
        if (SelectedTemplate is not { } t) return;
        await _templates.SetDefaultAsync(t.Id);
        // A full reload, since the default flag can change on other templates as well.
        await LoadTemplatesAsync(select: t.Id);
        Ok($"«{t.Name}» — шаблон по умолчанию.");
    }

    // --- печать ---

    /// <summary>Галочку поворота нажали — запомним для шаблона.</summary>
    partial void OnRotateChanged(bool value)
    {
        // Ignored while the value is being copied from a template. Otherwise the in-memory
        // template is updated, saved without awaiting, and synced into the editor when it holds
        // the same template.
        if (_settingRotate || SelectedTemplate is not { } t) return;
        t.Rotate = value;
        _ = _templates.SetRotateAsync(t.Id, value);
        if (Editor.TemplateId == t.Id) Editor.Rotate = value;
    }

    [RelayCommand]
    private async Task PrintSelectedAsync()
    {
        if (SelectedRow is not { } row)
        {
            Fail("Выберите товар в таблице.");
            return;
        }
        // Zero or negative quantities are rejected before printing.
        if (PrintQty < 1)
        {
            Fail("Укажите количество — сколько этикеток напечатать.");
            return;
        }
        // The job name is trimmed, so an empty size leaves no trailing space.
        await PrintAsync([new LabelPrintItem(row.Data, PrintQty)], $"Этикетка {row.VendorCode} {row.Size}".Trim());
    }

    [RelayCommand]
    private async Task PrintListAsync()
    {
        // List printing takes every row with a positive Qty, each as its own item.
        var items = _all.Where(r => r.Qty > 0)
            .Select(r => new LabelPrintItem(r.Data, r.Qty))
            .ToList();
        if (items.Count == 0)
        {
            Fail("Укажите количество в колонке «Кол-во» у нужных товаров.");
            return;
        }
        // Quantities are cleared only when every requested label printed. For example, 3+2
        // requested and 5 printed clears the list; 4 printed keeps it for a retry.
        if (await PrintAsync(items, "Этикетки товаров") == items.Sum(i => i.Qty))
            foreach (var r in _all) r.Qty = 0;
    }

    [RelayCommand]
    private void ClearList()
    {
        // Each zeroed Qty raises OnRowChanged, which updates ListTotal.
        foreach (var r in _all) r.Qty = 0;
    }

    /// <summary>Печать КиЗ из файла — отдельное окно.</summary>
    [RelayCommand]
    private void PrintKizFile() => KizPrintWindow.Show(Application.Current.MainWindow);

    /// <summary>Выбор принтера для этикеток.</summary>
    [RelayCommand]
    private void ChoosePrinter()
    {
        var name = LabelPrinter.ChoosePrinter(AppSettings.Load());
        // The status changes only when a printer name is returned.
        if (name is not null) Ok("Принтер: " + name);
    }

    private async Task<int> PrintAsync(IReadOnlyList<LabelPrintItem> items, string job)
    {
        // Returning 0 without a cabinet also keeps PrintListAsync from clearing quantities.
        if (_cabinets.Active is not { } cabinet)
        {
            Fail("Нет выбранного кабинета.");
            return 0;
        }

        // Printing gets the same resolver snapshot and switches as RefreshCategories, so labels
        // come out with the templates shown in the table.
        var result = await _printing.PrintAsync(cabinet.Id, items, _resolver,
            SelectedTemplate, ByCategory, WithMarking, job);
        // An empty message leaves the previous status in place.
        if (result.Message.Length > 0)
        {
            IsError = result.IsError;
            Status = result.Message;
        }

        // Кодов на размер не хватило — предложим сразу заказать недостающие.
        if (result.Shortages is { Count: > 0 } shortages && CzConnectionOf(cabinet.Id) is not null
            && AppDialog.Show(Status + "\n\nЗаказать недостающие коды в Честном знаке?", "Не хватает кодов ЧЗ",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // Each shortage maps to its row by barcode with quantity Need - Free. For example,
            // Need 10 and Free 4 orders 6; shortages whose barcode has no row are dropped.
            var lines = shortages.Select(s => (Row: _all.FirstOrDefault(r => r.Barcode == s.Data.Barcode), s.Need - s.Free))
                .Where(x => x.Row is not null)
                .Select(x => (x.Row!, x.Item2))
                .ToList();
            await OrderCodesForAsync(lines, "Для печати не хватает кодов. После получения нажмите «Печатать» ещё раз.");
        }

        // Printing uses up free codes, so counts are reloaded only when something was printed.
        if (result.Printed > 0) await LoadMarkingCountsAsync();
        return result.Printed;
    }

    // --- загрузка кодов ЧЗ и их ввод ---

    [RelayCommand]
    private async Task ImportMarkingAsync()
    {
        // Codes belong to one size, so both a cabinet and a selected row are required.
        if (_cabinets.Active is not { } cabinet || SelectedRow is not { } row)
        {
            Fail("Выберите в таблице размер, для которого загружаете коды.");
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = $"Коды ЧЗ для {row.VendorCode} {row.Size}".Trim(),
            Filter = "Коды Честного знака|*.csv;*.txt|Все файлы|*.*"
        };
        if (dialog.ShowDialog() != true) return;

        string text;
        // Only read and access errors are turned into a status message; other exceptions
        // propagate.
        try { text = await File.ReadAllTextAsync(dialog.FileName); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Fail("Не удалось прочитать файл: " + e.Message);
            return;
        }

        try
        {
            // Imported codes are tied to the selected row's barcode; counts are reloaded right
            // after, so the table shows the new free total.
            var r = await _marking.ImportAsync(cabinet.Id, row.Barcode, text, Path.GetFileName(dialog.FileName));
            await LoadMarkingCountsAsync();

            var parts = new List<string>
            {
                $"{row.VendorCode} {row.Size}: загружено кодов ЧЗ {r.Added}".Replace("  ", " ")
            };
            if (r.AlreadyLoaded > 0) parts.Add($"уже были в программе {r.AlreadyLoaded}");
            if (r.DuplicatesInFile > 0) parts.Add($"повторов в файле {r.DuplicatesInFile}");
            if (r.Invalid > 0) parts.Add($"не коды ЧЗ {r.Invalid} строк");

            var status = string.Join(", ", parts) + ". GTIN в файле: " + string.Join(", ", r.Gtins) + ".";
            if (r.OtherBarcodes.Count > 0)
            {
                // Rows that already hold codes with this GTIN are named by caption. If none of
                // them is in the current list, DefaultIfEmpty falls back to the raw barcodes.
                var others = _all.Where(x => r.OtherBarcodes.Contains(x.Barcode))
                    .Select(x => (x.VendorCode + " " + x.Size).Trim()).Distinct().ToList();
                status += $" Внимание: коды с этим GTIN уже загружены для {string.Join(", ", others.DefaultIfEmpty(string.Join(", ", r.OtherBarcodes)))} — проверьте, тот ли размер выбран.";
            }

            // The report is shown as an error when nothing was added or when the GTIN is already
            // used by another barcode.
            IsError = r.Added == 0 || r.OtherBarcodes.Count > 0;
            Status = status;
        }
        catch (MarkingException e) { Fail(e.Message); }
    }

    /// <summary>Получить GTIN у Честного знака по штрихкоду — для размеров, чей GTIN не написали.</summary>
    [RelayCommand]
    private async Task SetGtinAsync()
    {
        if (_cabinets.Active is not { } cabinet || SelectedRow is not { } row)
        {
            Fail("Выберите размер в таблице.");
            return;
        }
        // GTIN details are looked up first; that lookup also reloads counts before the window
        // opens. Counts are reloaded again after Open returns.
        await DetectGtinsAsync(cabinet.Id, [row]);
        GtinWindow.Open(_gtins, cabinet.Id, row.Barcode, row.Caption);
        await LoadMarkingCountsAsync();
    }

    /// <summary>
    /// Сведения Честного знака о GTIN выбранных строк — по GTIN.
    /// </summary>
    private async Task<Dictionary<string, CzProductInfo>> DetectGtinsAsync(int cabinetId, IEnumerable<LabelProductRow> rows)
    {
        // Returns an empty result when there is no usable connection or its INN is unknown.
        // Results are keyed by GTIN, so a GTIN shared by rows keeps the last answer.
        var result = new Dictionary<string, CzProductInfo>();
        if (CzConnectionOf(cabinetId) is not { Inn.Length: > 0 } connection) return result;

        try
        {
            Ok("Проверяю GTIN в Честном знаке…");
            // Rows without a GTIN have nothing to look up and are skipped.
            foreach (var row in rows.Where(r => r.Gtins.Count > 0))
            {
                var found = await _introduce.DetectGtinsAsync(cabinetId, connection, row.Barcode, row.Gtins);
                foreach (var info in found)
                    result[info.Gtin] = info;
            }
            await LoadMarkingCountsAsync();
            // Clears the progress message once every lookup succeeds.
            Ok("");
        }
        catch (Exception e) when (e is CzApiException or CzSignException)
        {
            // On an API or signing error the loop stops; entries found so far are still returned.
            Fail("Не удалось проверить GTIN в ЧЗ: " + e.Message);
        }
        return result;
    }

    private CzConnection? CzConnectionOf(int cabinetId)
    {
        // Connection settings are stored per cabinet; a missing or incomplete one counts as not
        // configured.
        var connection = AppSettings.Load().ChestnyZnak.GetValueOrDefault(cabinetId);
        if (connection is null || !connection.IsComplete) return null;
        // ИНН из сертификата пишется при «Сохранить и проверить» — на случай, если этого не делали
        if (connection.Inn.Length == 0)
            try
            {
                // The INN is filled in from the certificate whose thumbprint matches (ignoring
                // case). It stays empty if none matches or listing fails, and the change is made
                // on this loaded settings copy only.
                connection.Inn = _signer.ListCertificates()
                    .FirstOrDefault(x => string.Equals(x.Thumbprint, connection.CertThumbprint, StringComparison.OrdinalIgnoreCase))
                    ?.Inn ?? "";
            }
            catch (Exception e) when (e is CzSignException or System.Security.Cryptography.CryptographicException)
            {
            }
        return connection;
    }

    [RelayCommand]
    private async Task OrderCodesAsync()
    {
        if (SelectedRow is not { } row)
        {
            Fail("Выберите размер в таблице.");
            return;
        }
        // Orders the print quantity, at least one code.
        await OrderCodesForAsync([(row, Math.Max(PrintQty, 1))], $"Заказ кодов для {row.Caption}.");
    }

    /// <summary>Заказ кодов ЧЗ для нескольких строк через окно заказа.</summary>
    private async Task OrderCodesForAsync(IReadOnlyList<(LabelProductRow Row, int Quantity)> rows, string intro)
    {
        // Without a cabinet there is nothing to order and no message is shown.
        if (_cabinets.Active is not { } cabinet) return;
        if (CzConnectionOf(cabinet.Id) is not { } connection)
        {
            Fail("Подключение к Честному знаку не настроено: «Настройки» → блок «Честный знак».");
            return;
        }
        // A single row without a GTIN blocks the whole order. Up to five captions are named; for
        // example, 7 rows list 5 and "и ещё 2".
        var noGtin = rows.Where(x => x.Row.Gtins.Count == 0).Select(x => x.Row.Caption).ToList();
        if (noGtin.Count > 0)
        {
            Fail("Нет GTIN — укажите его кнопкой «GTIN…»: " + string.Join(", ", noGtin.Take(5))
                 + (noGtin.Count > 5 ? $" и ещё {noGtin.Count - 5}" : ""));
            return;
        }

        // Chestny Znak's own record for each GTIN is preferred when picking the product group
        // below.
        var cz = await DetectGtinsAsync(cabinet.Id, rows.Select(x => x.Row));
        var settings = AppSettings.Load();

        // Each line carries the row's caption, barcode, category, GTIN list, suggested group and
        // quantity to the order window.
        var lines = rows.Select(x => new OrderCodeLine(
                x.Row.Caption, x.Row.Barcode, x.Row.Subject, x.Row.Gtins,
                // группа товаров берется из записи ЧЗ по GTIN, затем из запомненной для категории, затем угадывается
                x.Row.Gtins.Select(g => CzProductGroup.Find(cz.GetValueOrDefault(g.Gtin)?.ProductGroup))
                    .FirstOrDefault(g => g is not null)
                ?? CzProductGroup.Find(settings.CzSubjectGroups.GetValueOrDefault(x.Row.Subject))
                ?? CzProductGroup.GuessBySubject(x.Row.Subject),
                x.Quantity))
            .ToList();
        // A cancelled or empty dialog ends the order with nothing placed.
        if (OrderCodesWindow.Ask(intro, lines, connection.Sandbox) is not { Count: > 0 } ordering) return;

        // выбранная группа запоминается для категории товара
        settings = AppSettings.Load();
        // Only lines with a category have their chosen group stored for next time.
        foreach (var line in ordering.Where(l => l.Subject.Length > 0))
            settings.CzSubjectGroups[line.Subject] = line.Group.Code;
        settings.Save();

        // Lines are placed one by one; a failing line is recorded and the rest still go ahead.
        var placed = 0;
        var errors = new List<string>();
        foreach (var line in ordering)
        {
            Ok($"Заказываю коды в ЧЗ: {line.Caption}… (КриптоПро может спросить PIN-код)");
            try
            {
                await _orders.PlaceAsync(cabinet.Id, connection, line.Barcode, line.Gtin.Gtin,
                    line.Group, line.Method, line.Quantity, line.ProducerInn);
                placed++;
            }
            catch (Exception e) when (e is CzApiException or CzSignException or MarkingException)
            {
                errors.Add(line.Caption + ": " + e.Message);
            }
        }

        // Failures are listed one per line, after a count of sizes that did succeed.
        if (errors.Count > 0)
            Fail((placed > 0 ? $"Заказано размеров: {placed}. " : "") + "Не заказано:\n" + string.Join("\n", errors));
        // Progress messages are shown only when nothing failed, so an error status stays visible
        // while the codes are awaited.
        if (placed > 0) await WatchOrdersAsync(cabinet.Id, connection, showProgress: errors.Count == 0);
    }

    /// <summary>Ждёт выполнения заказов: полученные коды сразу попадают в программу.</summary>
    private async Task WatchOrdersAsync(int cabinetId, CzConnection connection, bool showProgress = true)
    {
        // A second caller returns at once while a loop is running; the running loop picks up any
        // new orders.
        if (_watching) return;
        _watching = true;
        try
        {
            // Local time at the start, used both for the 15-minute limit and for choosing the
            // polling interval.
            var started = DateTime.Now;
            var got = 0;
            var finished = new List<MarkingOrder>();
            while (true)
            {
                MarkingPollResult result;
                // A poll failure ends the loop; the pending orders stay stored and
                // ResumeOrdersAsync polls them on a later load.
                try { result = await _orders.PollAsync(cabinetId, connection); }
                catch (Exception e) when (e is CzApiException or CzSignException)
                {
                    Fail("Коды из ЧЗ пока не получены: " + e.Message + " Заказ сохранён — программа заберёт коды при следующем открытии «Этикеток».");
                    return;
                }

                // Received codes and finished orders add up over all polls.
                got += result.CodesReceived;
                finished.AddRange(result.Finished);
                // Counts are reloaded only while the same cabinet is still active, since they are
                // written into the current rows.
                if (result.CodesReceived > 0 && _cabinets.Active?.Id == cabinetId) await LoadMarkingCountsAsync();

                // The loop ends when the service reports no pending orders.
                if (result.StillPending == 0)
                {
                    // Finished orders build up over all polls. Any status other than Done is
                    // reported with its message.
                    var problems = finished.Where(o => o.Status != MarkingOrderStatus.Done).ToList();
                    var text = $"Коды из Честного знака получены: {got}." +
                               (problems.Count > 0
                                   ? "\n" + string.Join("\n", problems.Select(o => CaptionOf(o.Barcode) + ": " + o.Message))
                                   : "");
                    if (problems.Count > 0) Fail(text);
                    else Ok(text + " Можно печатать.");
                    return;
                }

                // After 15 minutes the loop stops; a later load resumes it.
                if (DateTime.Now - started > TimeSpan.FromMinutes(15))
                {
                    Ok($"Честный знак ещё готовит коды (получено {got}). Заказ сохранён — коды заберутся при следующем открытии «Этикеток».");
                    return;
                }
                if (showProgress) Ok($"Ждём коды из Честного знака… Заказов в работе: {result.StillPending}, получено кодов: {got}.");
                // сразу после заказа результат проверяют часто, потом реже
                await Task.Delay(TimeSpan.FromSeconds(DateTime.Now - started < TimeSpan.FromMinutes(1) ? 3 : 10));
            }
        }
        finally
        {
            _watching = false;
        }
    }

    /// <summary>При открытии «Этикеток» доводим до конца ожидание заказов, не дождавшихся кодов в прошлый раз.</summary>
    private async Task ResumeOrdersAsync()
    {
        // Resuming needs an active cabinet and a complete connection.
        if (_cabinets.Active is not { } cabinet || CzConnectionOf(cabinet.Id) is not { } connection) return;
        var pending = await _orders.ListPendingAsync(cabinet.Id);
        // Only orders placed in the same mode (sandbox or not) as the current connection are
        // polled. Orders are awaited first, so the document watch starts only after them.
        if (pending.Any(o => o.Sandbox == connection.Sandbox))
            await WatchOrdersAsync(cabinet.Id, connection, showProgress: false);

        // Документы на ввод в оборот проверяются тем же подключением
        if ((await _introduce.ListPendingAsync(cabinet.Id)).Any(d => d.Sandbox == connection.Sandbox))
            await WatchDocumentsAsync(cabinet.Id, connection, showProgress: false);
    }

    /// <summary>Ждет, пока Честный знак примет документ «Ввод в оборот».</summary>
    private async Task WatchDocumentsAsync(int cabinetId, CzConnection connection, bool showProgress = true)
    {
        // Same single-loop guard as WatchOrdersAsync, with its own flag.
        if (_watchingDocs) return;
        _watchingDocs = true;
        try
        {
            var started = DateTime.Now;
            var introduced = 0;
            var failed = new List<MarkingDocument>();
            while (true)
            {
                IntroducePollResult result;
                try { result = await _introduce.PollAsync(cabinetId, connection); }
                catch (Exception e) when (e is CzApiException or CzSignException)
                {
                    Fail("Результат ввода в оборот пока не получен: " + e.Message + " Проверим при следующем открытии «Этикеток».");
                    return;
                }

                // Introduced counts and rejected documents add up over all polls.
                introduced += result.Introduced;
                failed.AddRange(result.Failed);
                if (result.StillPending == 0)
                {
                    // Each rejected document contributes its Errors text on a separate line.
                    var text = $"Введено в оборот кодов: {introduced}." +
                               (failed.Count > 0 ? "\nЧестный знак отклонил:\n" + string.Join("\n", failed.Select(d => d.Errors)) : "");
                    if (failed.Count > 0) Fail(text);
                    else if (introduced > 0 || showProgress) Ok(text);
                    return;
                }

                // Same 15-minute limit as for orders; a later load checks the documents again.
                if (DateTime.Now - started > TimeSpan.FromMinutes(15))
                {
                    Ok($"Честный знак ещё обрабатывает документ (введено {introduced}). Проверим при следующем открытии «Этикеток».");
                    return;
                }
                if (showProgress) Ok($"Честный знак проверяет документ… Введено кодов: {introduced}.");
                // Same interval as for orders: 3 seconds during the first minute, then 10.
                await Task.Delay(TimeSpan.FromSeconds(DateTime.Now - started < TimeSpan.FromMinutes(1) ? 3 : 10));
            }
        }
        finally
        {
            _watchingDocs = false;
        }
    }

    /// <summary>
    /// Перепечатка кодов из журнала: по каждому штрихкоду — шаблоном с Честным знаком.
    /// </summary>
    private (string, bool) ReprintCodes(IReadOnlyList<MarkingJournalRow> codes)
    {
        // Callback for the journal window; it returns a status text and an error flag. Codes are
        // grouped by barcode, and the first failure stops the run with the notes collected so far
        // in front.
        var notes = new List<string>();
        foreach (var group in codes.GroupBy(c => c.Barcode))
        {
            // A barcode missing from the loaded list cannot be printed, because its product data
            // comes from the row.
            var row = _all.FirstOrDefault(r => r.Barcode == group.Key);
            if (row is null)
                return (Prefix(notes) + $"Штрихкод {group.Key} не найден в номенклатуре кабинета — обновите её в разделе «Номенклатура».", true);

            // The marking template is forced here, since these labels carry existing codes.
            var (template, missing) = _resolver.Resolve(row.Subject, SelectedTemplate, ByCategory, withMarking: true);
            if (template is null || missing)
                return (Prefix(notes) + "Нет шаблона с элементом «Честный знак»: добавьте его в редакторе и привяжите к категории.", true);

            // Each code is reprinted with its original label number.
            var result = _printing.Reprint(row.Data, group.Select(c => (c.Code, c.LabelNo)).ToList(), template,
                $"ЧЗ {row.VendorCode} {row.Size}".Trim());
            if (result.IsError)
                return (Prefix(notes) + result.Message, true);
            if (result.Message.Length > 0)
                notes.Add(result.Message);
        }
        // On success the notes from every group are joined into one message.
        return (string.Join(" ", notes), false);
    }

    /// <summary>
    /// Joins earlier notes with a trailing space, or gives an empty string when there are none.
    /// </summary>
    private string Prefix(List<string> done) => done.Count <= 0 ? "" : string.Join(" ", done) + " ";

    /// <summary>Журнал кодов ЧЗ кабинета.</summary>
    [RelayCommand]
    private async Task ShowJournalAsync()
    {
        if (_cabinets.Active is not { } cabinet) return;

        // The connection may be null; the journal window receives it as is.
        var connection = CzConnectionOf(cabinet.Id);
        // ReprintCodes is handed over so the window can print with this screen's templates.
        MarkingJournalWindow.Open(_journal, cabinet.Id, cabinet.Name, connection, ReprintCodes);
        // Counts are reloaded after Open returns.
        await LoadMarkingCountsAsync();
    }

    /// <summary>Ввод кодов ЧЗ в оборот — окно со списком.</summary>
    [RelayCommand]
    private async Task IntroduceAsync()
    {
        if (_cabinets.Active is not { } cabinet) return;
        var connection = CzConnectionOf(cabinet.Id);
        if (connection is null)
        {
            Fail("Подключение к Честному знаку не настроено: «Настройки» → блок «Честный знак».");
            return;
        }
        // An empty INN means the certificate lookup in CzConnectionOf found no match or failed.
        if (connection.Inn.Length == 0)
        {
            Fail("Не удалось узнать ИНН из сертификата. Откройте «Настройки» → «Честный знак» и нажмите «Сохранить и проверить».");
            return;
        }

        IntroduceListWindow.Open(_journal, _introduce, cabinet.Id, cabinet.Name, connection);

        await LoadMarkingCountsAsync();
        // ResumeOrdersAsync also starts watching introduction documents created in the window.
        await ResumeOrdersAsync();
    }

    /// <summary>
    /// Коды ЧЗ размера: удаление свободных, перепечатка и сброс номеров этикеток.
    /// </summary>
    [RelayCommand]
    private async Task ShowMarkingCodesAsync()
    {
        if (_cabinets.Active is not { } cabinet || SelectedRow is not { } row)
        {
            Fail("Выберите размер в таблице.");
            return;
        }

        // The current codes and last label number are read so the window can show them.
        var codes = await _marking.ListAsync(cabinet.Id, row.Barcode);
        var lastLabelNo = await _marking.GetLastLabelNoAsync(cabinet.Id, row.Barcode);
        var window = new MarkingCodesWindow(row.Caption, codes, lastLabelNo) { Owner = Application.Current.MainWindow };
        if (window.ShowDialog() != true) return;

        // Options are checked in order: resetting numbers first, then deleting free codes, then
        // reprinting; only the first one set is carried out.
        if (window.ResetNumbers)
        {
            await _marking.ResetLabelNoAsync(cabinet.Id, row.Barcode);
            Ok($"Счёт номеров этикеток у артикула {row.VendorCode} начат заново: следующая этикетка с ЧЗ — № 1.");
            return;
        }

        if (window.DeleteFree)
        {
            // Only free codes are removed; printed ones stay in the journal.
            var removed = await _marking.DeleteFreeAsync(cabinet.Id, row.Barcode);
            await LoadMarkingCountsAsync();
            Ok($"Удалено свободных кодов ЧЗ: {removed}. Напечатанные остались в журнале.");
            return;
        }

        if (window.Reprint.Count <= 0) return;

        // As in ReprintCodes, the marking template is forced for reprints.
        var (template, missing) = _resolver.Resolve(row.Subject, SelectedTemplate, ByCategory, withMarking: true);
        if (template is null || missing)
        {
            Fail("Нет шаблона с элементом «Честный знак»: добавьте его в редакторе и привяжите к категории.");
            return;
        }

        var result = _printing.Reprint(row.Data, window.Reprint, template,
            $"ЧЗ {row.VendorCode} {row.Size}".Trim());
        // An empty message leaves the status unchanged.
        if (result.Message.Length > 0)
        {
            IsError = result.IsError;
            Status = result.Message;
        }
    }

    /// <summary>Подпись товара по выбранному штрихкоду (для сообщений).</summary>
    private string CaptionOf(string barcode) =>
        _all.FirstOrDefault(r => r.Barcode == barcode)?.Caption ?? barcode;

    /// <summary>
    /// Status helpers: Ok clears the error flag, Fail sets it; both replace the status text.
    /// </summary>
    private void Ok(string text) { IsError = false; Status = text; }
    private void Fail(string text) { IsError = true; Status = text; }

    /// <summary>
    /// The view's filter reads Search itself, so a refresh is enough.
    /// </summary>
    partial void OnSearchChanged(string value) => Rows?.Refresh();

    /// <summary>
    /// Both the marking details and the preview depend on the selected row.
    /// </summary>
    partial void OnSelectedRowChanged(LabelProductRow? value)
    {
        UpdateMarkingInfo();
        UpdatePreview();
    }

    partial void OnByCategoryChanged(bool value)
    {
        // The switch is saved in settings, and the rows are relabelled because per-category
        // templates turn on or off.
        var settings = AppSettings.Load();
        settings.LabelsByCategory = value;
        settings.Save();
        RefreshCategories();
    }

    /// <summary>Начертания по умолчанию — стартовый шаблон переключается между ними.</summary>
    partial void OnWithMarkingChanged(bool value)
    {
        // The choice is saved. Outside the editor, the default template of the chosen kind is
        // selected; in the editor the selection is kept, so it does not interfere with the
        // editor's template.
        var settings = AppSettings.Load();
        settings.LabelsWithMarking = value;
        settings.Save();
        if (!IsEditorMode)
        {
            var template = DefaultTemplate(value);
            // Setting the selection runs OnSelectedTemplateChanged, which refreshes the
            // categories; RefreshCategories below runs again in either case.
            if (template is not null && template != SelectedTemplate) SelectedTemplate = template;
        }
        RefreshCategories();
    }

    /// <summary>
    /// The editor preview always uses the sample row's data, or sample data when no row is picked.
    /// </summary>
    partial void OnEditorSampleChanged(LabelProductRow? value) =>
        Editor.Data = value?.Data ?? ProductLabelData.Sample;
}
