/*
 * Shows the active cabinet's size barcodes, joined with their product cards, as a searchable list,
 * and runs WB synchronization into the database followed by a reload. The constructor subscribes
 * to cabinet switches and starts the first load; each switch clears the status and reloads.
 * FullSync sets a one-shot flag that SyncAsync reads and clears, so only the next run is full.
 * Changing the search text re-filters the existing view without querying again.
 */
using System.ComponentModel;
using System.Windows.Data;
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.App.ViewModels;

/// <summary>
/// Номенклатура активного кабинета: карточки WB со штрихкодами размеров, поиск по ним
/// и загрузка изменений или всего справочника из WB.
/// </summary>
public partial class NomenclatureViewModel : ObservableObject
{
    private readonly IDbContextFactory<BoxFlowDbContext> _dbFactory;
    private readonly NomenclatureSyncService _sync;
    private readonly CabinetService _cabinets;

    [ObservableProperty]
    private ICollectionView? _rows;

    [ObservableProperty]
    private bool _isError;

    /// <summary>
    /// One-shot request set by FullSync and consumed by the next SyncAsync; a sync started any
    /// other way runs incremental.
    /// </summary>
    private bool _fullRequested;

    private List<NomenclatureRow> _all = new();

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private string _summary = "";

    public NomenclatureViewModel(IDbContextFactory<BoxFlowDbContext> dbFactory,
        NomenclatureSyncService sync, CabinetService cabinets)
    {
        _dbFactory = dbFactory;
        _sync = sync;
        _cabinets = cabinets;

        _cabinets.ActiveChanged += async (_, _) =>
        {
            Status = "";
            IsError = false;
            await LoadAsync();
        };
        _ = LoadAsync();
    }

    /// <summary>Полная загрузка: удалённые в WB карточки уходят и из справочника.</summary>
    [RelayCommand]
    private void FullSync()
    {
        // The command does not start a second run while one is in progress, so setting the flag
        // here would leak it into the next sync.
        if (SyncCommand.IsRunning) return;
        _fullRequested = true;
        SyncCommand.Execute(null);
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task SyncAsync(CancellationToken ct)
    {
        // The flag is read and reset before any early return or await, so a failed or rejected run
        // never carries the full request forward.
        bool full = _fullRequested;
        _fullRequested = false;

        var cabinet = _cabinets.Active;
        var token = _cabinets.ActiveToken;
        if (cabinet == null || token == null)
        {
            IsError = true;
            Status = cabinet == null
                ? "Нет выбранного кабинета. Добавьте кабинет в разделе «Настройки»."
                : "Токен кабинета не расшифровать на этом компьютере. Удалите кабинет в настройках и добавьте заново.";
            return;
        }

        IsError = false;
        Status = $"«{cabinet.Name}»: загружаю карточки из WB…";
        // The Progress is created on the UI thread, so its callbacks come back there even though
        // the sync itself runs on the thread pool.
        var progress = new Progress<int>(n =>
            Status = $"«{cabinet.Name}»: загружено карточек {n}…");

        try
        {
            // The token is also passed to Task.Run, so a cancellation before the work starts ends
            // up in the same catch.
            var result = await Task.Run(() => _sync.SyncAsync(cabinet.Id, token, progress, ct, full), ct);

            Status = result.Full
                ? $"«{cabinet.Name}»: загружено целиком — {result.Products} карточек, {result.Barcodes} штрихкодов" +
                    (result.Removed > 0 ? $", удалено устаревших: {result.Removed}" : "")
                : $"«{cabinet.Name}»: загружены изменения с прошлого раза — карточек: {result.Products}. " +
                    "Удалённые в WB карточки уходят при полной загрузке (сама раз в неделю или «Загрузить всё заново»).";
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
            Status = "Загрузка остановлена. Уже загруженные карточки сохранены.";
            // The list is still reloaded after a cancel, so it shows whatever the sync saved
            // before it stopped.
            await LoadAsync();
        }
        catch (WbApiException e)
        {
            // After an API or network error the previous list stays as it is; other exception
            // types are not caught here.
            IsError = true;
            Status = e.Message;
        }
        catch (HttpRequestException)
        {
            IsError = true;
            Status = "Нет связи с WB. Проверьте интернет и попробуйте ещё раз.";
        }
    }

    /// <summary>
    /// Refresh re-runs the filter that LoadAsync set; Rows is null until the first load finishes.
    /// </summary>
    partial void OnSearchChanged(string value) => Rows?.Refresh();

    private async Task LoadAsync()
    {
        var cabId = _cabinets.Active?.Id;
        await using var db = await _dbFactory.CreateDbContextAsync();

        List<NomenclatureRow> all;
        if (cabId == null)
        {
            all = new List<NomenclatureRow>();
        }
        else
        {
            // Rows are ordered by vendor code and then by size.
            all = await (from b in db.ProductBarcodes.AsNoTracking()
                         where b.CabinetId == cabId
                         orderby b.Product.VendorCode, b.TechSize
                         select new NomenclatureRow(
                             b.Barcode, b.Product.VendorCode, b.TechSize, b.NmId,
                             b.Product.Brand, b.Product.Title, b.Product.SubjectName, b.Product.Color))
                .ToListAsync();
        }
        // A load for a cabinet no longer active is dropped: the switch started the load that shows.
        if (_cabinets.Active?.Id != cabId) return;
        _all = all;

        // The counts and the view below use the list after this step.
        _all = SizeBarcodes.WithoutGtinDuplicates(_all,
            r => r.NmId, r => r.TechSize, r => r.Barcode);

        // Products counts distinct NmId, so one card with two sizes gives 1 card and 2 barcodes.
        int products = _all.Select(r => r.NmId).Distinct().Count();
        // The cast to nullable makes an empty set yield null instead of throwing, and the
        // "Updated" part is then omitted.
        var updated = await db.Products.Where(p => p.CabinetId == cabId)
            .MaxAsync(p => (DateTime?)p.UpdatedAt);
        // The check is repeated because the cabinet can switch during the second query.
        if (_cabinets.Active?.Id != cabId) return;
        Summary = cabId != null
            ? _all.Count == 0
                ? "Номенклатура кабинета пуста. Нажмите «Обновить из WB»."
                : $"Карточек: {products} · Штрихкодов: {_all.Count}" +
                  (updated.HasValue ? $" · Обновлено {updated.Value:dd.MM.yyyy HH:mm}" : "")
            : "Нет выбранного кабинета. Добавьте кабинет в разделе «Настройки».";
        var view = CollectionViewSource.GetDefaultView(_all);
        // Blank search shows every row; otherwise each row is matched against the trimmed text.
        view.Filter = o => string.IsNullOrWhiteSpace(Search) ||
                           ((NomenclatureRow)o).Matches(Search.Trim());
        Rows = view;
    }
}
