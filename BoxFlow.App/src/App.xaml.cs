using System.Windows;
using BoxFlow.App.Labels;
using BoxFlow.App.Services;
using BoxFlow.App.ViewModels;
using BoxFlow.App.Views;
using BoxFlow.Core;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Fias;
using BoxFlow.Core.Licensing;
using BoxFlow.Core.Wb;
using BoxFlow.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BoxFlow.App;

/// <summary>
/// Запуск: журнал ошибок, папки данных, тема и масштаб, база, кабинеты, лицензия, затем все
/// сервисы и экраны — по одному экземпляру, собранные вручную — и главное окно.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Команды без своего catch (база, файлы, таймауты) не роняют программу: ошибка уходит в журнал.
        DispatcherUnhandledException += (_, a) => { AppLog.Error(a.Exception); a.Handled = true; };
        TaskScheduler.UnobservedTaskException += (_, a) => { AppLog.Error(a.Exception); a.SetObserved(); };
        AppDomain.CurrentDomain.UnhandledException += (_, a) => { if (a.ExceptionObject is Exception ex) AppLog.Error(ex); };

        try
        {
            await StartAsync();
        }
        catch (Exception ex)
        {
            // Without a main window nothing would end the process (OnExplicitShutdown).
            AppLog.Error(ex);
            MessageBox.Show("Программа не запустилась: " + ex.Message, "BoxFlow", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private async Task StartAsync()
    {
        // AppSettings.Save и FileLicenseStore.Save пишут в DataDir, AppLog — в LogsDir: папки нужны первыми.
        Directory.CreateDirectory(AppPaths.DataDir);
        Directory.CreateDirectory(AppPaths.LogsDir);
        AppLog.DeleteOld();

        // Сохранённые тема, масштаб и звуки: кроме запуска их никто не применяет.
        var settings = AppSettings.Load();
        ThemeManager.HookWindows();
        SwitchTheme(settings.Theme == nameof(AppTheme.Dark) ? AppTheme.Dark : AppTheme.Light);
        ThemeManager.SetScale(settings.UiScale);
        ScanSounds.Enabled = settings.ScanSounds;

        var options = new DbContextOptionsBuilder<BoxFlowDbContext>()
            .UseSqlite($"Data Source={AppPaths.DatabaseFile}").Options;
        IDbContextFactory<BoxFlowDbContext> db = new PooledDbContextFactory<BoxFlowDbContext>(options);
        await using (var context = await db.CreateDbContextAsync())
            await context.Database.EnsureCreatedAsync();

        ISecretProtector protector = new DpapiProtector();
        var cabinets = new CabinetService(db, protector);
        await DpapiProtector.ImportLegacyTokenAsync(cabinets, protector);
        // До создания экранов: их конструкторы читают активный кабинет один раз, а
        // InitializeAsync не поднимает ActiveChanged.
        await cabinets.InitializeAsync();

        // Один клиент на все хосты: адреса и заголовок авторизации задаются в каждом запросе.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        var license = new LicenseManager(new LicenseApi(http), new FileLicenseStore(),
            MachineInfo.ReadFingerprint, Environment.MachineName);
        license.Evaluate();
        // Без регистрации работать нельзя: «Выйти» в окне регистрации закрывает программу.
        if (license.State.Status == LicenseStatus.NotRegistered && !RegistrationWindow.Show(license, atStartup: true))
        {
            Shutdown();
            return;
        }

        ICzSigner signer = new CadesComSigner();
        var cz = new CzClient(http, signer);
        var fias = new FiasClient(http);
        var wbContent = new WbContentClient(http);
        var wbMarket = new WbMarketplaceClient(http);
        var wbAnalytics = new WbAnalyticsClient(http);

        var gtins = new GtinService(db);
        var marking = new MarkingService(db);
        var templates = new LabelTemplateService(db);
        var orders = new MarkingOrderService(db, cz);
        var introduce = new MarkingIntroduceService(db, cz, gtins);
        var journal = new MarkingJournalService(db, cz);
        var withdraw = new WithdrawService(db, wbMarket, cz);
        var fbo = new FboShipmentService(db);
        var fbs = new FbsService(db, wbMarket) { Log = AppLog.Fbs };
        var storage = new StorageService(db);
        var nomenclatureSync = new NomenclatureSyncService(db, wbContent) { Log = AppLog.Nomenclature };
        var printing = new ProductLabelPrinting(marking, gtins);

        // Экраны — в UI-потоке: FbsViewModel и LicenseViewModel заводят DispatcherTimer.
        var licenseVm = new LicenseViewModel(license);
        var czVm = new ChestnyZnakSettingsViewModel(cabinets, signer, cz);
        var main = new MainViewModel(
            cabinets,
            new FboViewModel(fbo, cabinets),
            new FbsViewModel(fbs, cabinets, templates, marking, printing),
            new StorageViewModel(storage, cabinets),
            new NomenclatureViewModel(db, nomenclatureSync, cabinets),
            new LabelsViewModel(templates, cabinets, marking, gtins, orders, introduce, journal, signer, printing),
            new UpdViewModel(cabinets, cz, signer),
            new WithdrawViewModel(cabinets, withdraw, signer, fias),
            new SettingsViewModel(cabinets, wbContent, wbMarket, wbAnalytics, czVm),
            licenseVm);

        // Первым окном могло стать окно регистрации — главное назначается явно.
        var window = new MainWindow { DataContext = main };
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    /// <summary>Применяет тему оформления (вызывается из настроек).</summary>
    public void SwitchTheme(AppTheme theme) => ThemeManager.Apply(theme);
}
