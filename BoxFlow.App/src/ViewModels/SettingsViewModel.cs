/*
 * Backs the settings screen: appearance options (theme, UI scale, scan sounds), which are saved
 * through AppSettings and applied at once, and the list of WB cabinets, which is managed through
 * CabinetService. Cabinet cards are rebuilt from CabinetService.ListAsync whenever CabinetsChanged
 * fires, so the commands call only the service and rely on that reload to refresh the list. Adding
 * a cabinet or replacing its token first checks the token with the content client, then probes
 * analytics and marketplace access to tell the user which sections will work. Results go either to
 * Message/MessageIsError or to the affected card's CheckResult.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using BoxFlow.App.Services;
using BoxFlow.App.Views;
using BoxFlow.Core.Models;
using BoxFlow.Core.Wb;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BoxFlow.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly CabinetService _cabinets;
    /// <summary>
    /// The content check is the one that must pass: its failure aborts add, check and replace.
    /// Analytics and marketplace failures only mark a section as unavailable.
    /// </summary>
    private readonly WbContentClient _content;
    private readonly WbMarketplaceClient _marketplace;
    private readonly WbAnalyticsClient _analytics;

    [ObservableProperty]
    private string _newName = "";

    [ObservableProperty]
    private string _message = "";

    [ObservableProperty]
    private bool _messageIsError;

    [ObservableProperty]
    private bool _isSaving;

    /// <summary>
    /// Cleared and refilled by ReloadAsync, so each card's CheckOk and CheckResult are lost on
    /// every reload.
    /// </summary>
    public ObservableCollection<CabinetCard> Cabinets { get; } = new();

    // ── Оформление ──────────────────────────────────────────

    [ObservableProperty]
    private string _theme = "Light";

    /// <summary>
    /// Held as text for the input box, in invariant culture, e.g. "1.25".
    /// </summary>
    [ObservableProperty]
    private string _scale = "1";

    [ObservableProperty]
    private bool _scanSoundsOn = true;

    // Подхватить сохранённые настройки, не сохранив их обратно при первом показе настроек.
    private bool _appearanceLoaded;

    /// <summary>
    /// Setting Theme, Scale and ScanSoundsOn here fires their change handlers, but those return
    /// early because _appearanceLoaded is still false. The flag is set only at the end, so loading
    /// never writes the same values back to disk. Any stored theme other than "Dark" shows as
    /// Light.
    /// </summary>
    private void LoadAppearance()
    {
        var settings = AppSettings.Load();
        Theme = settings.Theme == "Dark" ? "Dark" : "Light";
        Scale = ThemeManager.NormalizeScale(settings.UiScale).ToString(CultureInfo.InvariantCulture);
        ScanSoundsOn = settings.ScanSounds;
        _appearanceLoaded = true;
    }

    // Тумблер звука включается на время проверки: иначе при выключенном звуке проверять было бы нечего.
    [RelayCommand]
    private static void TestSound(string? kind)
    {
        // The previous Enabled value is restored after the sound plays, so the test leaves the
        // user's setting as it was.
        var was = ScanSounds.Enabled;
        ScanSounds.Enabled = true;
        switch (kind)
        {
            case "error":
                ScanSounds.Error();
                break;
            case "box":
                ScanSounds.Box();
                break;
            default:
                ScanSounds.Ok();
                break;
        }
        ScanSounds.Enabled = was;
    }

    /// <summary>
    /// Each handler loads fresh settings, changes one field and saves, so fields saved elsewhere
    /// are kept. The theme switch is queued with BeginInvoke and runs after this property-change
    /// notification has finished, not inside the setter.
    /// </summary>
    partial void OnThemeChanged(string value)
    {
        if (!_appearanceLoaded) return;
        var settings = AppSettings.Load();
        settings.Theme = value;
        settings.Save();

        var theme = value == "Dark" ? AppTheme.Dark : AppTheme.Light;
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            ((App)Application.Current).SwitchTheme(theme);
        });
    }

    /// <summary>
    /// For example "1.25" parses to 1.25 and is saved after NormalizeScale. "1,25" fails to parse
    /// under invariant culture, so nothing is saved or applied.
    /// </summary>
    partial void OnScaleChanged(string value)
    {
        // Масштаб меняется во время набора: значение, которое не разобрать, не сохраняем.
        if (!_appearanceLoaded || !double.TryParse(value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var scale)) return;
        var settings = AppSettings.Load();
        settings.UiScale = ThemeManager.NormalizeScale(scale);
        settings.Save();
        ThemeManager.SetScale(scale);
    }

    /// <summary>
    /// Turning sounds on plays the Ok sound at once as confirmation. Turning them off stays silent.
    /// </summary>
    partial void OnScanSoundsOnChanged(bool value)
    {
        if (!_appearanceLoaded) return;
        var settings = AppSettings.Load();
        settings.ScanSounds = value;
        settings.Save();
        ScanSounds.Enabled = value;
        if (value) ScanSounds.Ok();
    }

    public ChestnyZnakSettingsViewModel ChestnyZnak { get; }

    public SettingsViewModel(
        CabinetService cabinets,
        WbContentClient content,
        WbMarketplaceClient marketplace,
        WbAnalyticsClient analytics,
        ChestnyZnakSettingsViewModel chestnyZnak)
    {
        _cabinets = cabinets;
        ChestnyZnak = chestnyZnak;
        _content = content;
        _marketplace = marketplace;
        _analytics = analytics;
        // Any service action that raises CabinetsChanged rebuilds the cards. The first reload
        // starts here without being awaited, so the list can fill after the constructor returns.
        _cabinets.CabinetsChanged += async (_, _) => await ReloadAsync();
        _ = ReloadAsync();
        LoadAppearance();
    }

    /// <summary>Проверяет токен, спрашивает подтверждение и добавляет кабинет. True — добавился.</summary>
    public async Task<bool> SaveAsync(string token)
    {
        // Guards against a second save while the first is still waiting on WB.
        if (IsSaving) return false;

        var name = NewName.Trim();
        if (name.Length == 0) return Fail("Укажите название кабинета, например «ИП Иванов».");
        if (string.IsNullOrWhiteSpace(token)) return Fail("Вставьте токен.");

        IsSaving = true;
        ShowInfo("Проверяю токен в WB…");

        try
        {
            await _content.CheckTokenAsync(token.Trim());
            var categories = await CheckCategoriesAsync(token.Trim());

            // The dialog shows which WB sections the token can reach. Only Yes leads to saving.
            if (AppDialog.Show($"Токен рабочий.\n\n{categories}\n\nСохранить кабинет «{name}»?",
                              "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                ShowInfo("Сохранение отменено.");
                return false;
            }

            var cabinet = await _cabinets.AddAsync(name, token);
            NewName = "";
            // CabinetService decides whether the new cabinet becomes active. The message tells the
            // user whether they still need to press «Выбрать».
            ShowInfo(cabinet.IsActive
                ? $"Кабинет «{cabinet.Name}» сохранён и выбран."
                : $"Кабинет «{cabinet.Name}» сохранён. Чтобы работать с ним, нажмите «Выбрать» в его карточке.");
            return true;
        }
        catch (WbApiException ex)
        {
            return Fail(ex.Message);
        }
        catch (CabinetException ex)
        {
            return Fail(ex.Message);
        }
        catch (HttpRequestException)
        {
            return Fail("Нет связи с WB. Проверьте интернет и попробуйте ещё раз.");
        }
        catch (TaskCanceledException)
        {
            return Fail("WB долго не отвечает. Попробуйте ещё раз.");
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task ActivateAsync(CabinetCard card)
    {
        await _cabinets.SetActiveAsync(card.Id);
        ShowInfo($"Выбран кабинет «{card.Name}».");
    }

    [RelayCommand]
    private async Task RenameAsync(CabinetCard card)
    {
        var newName = TextPromptWindow.Ask("Переименовать кабинет", "НОВОЕ НАЗВАНИЕ", card.Name, "Сохранить");
        // Null means the prompt was cancelled. A name equal to the current one after trimming
        // skips the call, e.g. " Shop " when the name is already "Shop".
        if (newName is null || newName.Trim() == card.Name) return;

        try
        {
            await _cabinets.RenameAsync(card.Id, newName);
            ShowInfo($"Кабинет переименован в «{newName.Trim()}».");
        }
        catch (CabinetException ex)
        {
            Fail(ex.Message);
        }
    }

    [RelayCommand]
    private async Task CheckAsync(CabinetCard card)
    {
        // CheckOk is reset before the check, so a failed check never keeps an earlier tick.
        card.CheckResult = "Проверяю…";
        card.CheckOk = false;
        try
        {
            var token = _cabinets.GetToken(card.Id);
            // A null token is reported as one that cannot be decrypted on this computer. No WB
            // request is made.
            if (token is null)
            {
                card.CheckResult = "Токен не расшифровать на этом компьютере. Удалите кабинет и добавьте заново.";
                return;
            }

            await _content.CheckTokenAsync(token);
            var categories = await CheckCategoriesAsync(token);
            card.CheckOk = true;
            card.CheckResult = "Токен работает.\n" + categories;
        }
        catch (WbApiException ex)
        {
            card.CheckResult = ex.Message;
        }
        catch (HttpRequestException)
        {
            card.CheckResult = "Нет связи с WB.";
        }
        catch (TaskCanceledException)
        {
            card.CheckResult = "WB долго не отвечает. Попробуйте ещё раз.";
        }
    }

    [RelayCommand]
    private async Task ReplaceTokenAsync(CabinetCard card)
    {
        // The new token is checked before ReplaceTokenAsync, so a token that fails the content
        // check is never stored. On success the report goes to Message, not to the card.
        var token = TextPromptWindow.Ask($"Новый токен для «{card.Name}»", "ТОКЕН", "", "Проверить и сохранить")
            ?.Trim();
        if (string.IsNullOrEmpty(token)) return;

        card.CheckOk = false;
        card.CheckResult = "Проверяю новый токен…";

        try
        {
            await _content.CheckTokenAsync(token);
            var categories = await CheckCategoriesAsync(token);
            await _cabinets.ReplaceTokenAsync(card.Id, token);
            ShowInfo($"Токен кабинета «{card.Name}» заменён.\n{categories}");
        }
        catch (WbApiException ex)
        {
            card.CheckResult = "Новый токен не сохранён: " + ex.Message;
        }
        catch (CabinetException ex)
        {
            card.CheckResult = ex.Message;
        }
        catch (HttpRequestException)
        {
            card.CheckResult = "Нет связи с WB.";
        }
        catch (TaskCanceledException)
        {
            card.CheckResult = "WB долго не отвечает. Попробуйте ещё раз.";
        }
    }

    /// <summary>Перечень разделов WB, к которым токен даёт доступ.</summary>
    private async Task<string> CheckCategoriesAsync(string token)
    {
        // The probes run one after the other. Only WbApiException counts as "no access"; network
        // errors and timeouts propagate and abort the calling command.
        var analytics = await HasAccessAsync(() => _analytics.CheckTokenAsync(token));
        var marketplace = await HasAccessAsync(() => _marketplace.CheckTokenAsync(token));

        // The Content line is always a tick because every caller runs _content.CheckTokenAsync first,
        // and that call has already succeeded by the time this runs.
        return "✓ «Контент» — номенклатура\n"
               + (analytics
                  ? "✓ «Аналитика» — вывод из оборота"
                  : "✗ «Аналитика» — нет доступа, «Вывод из оборота» не загрузит продажи")
               + "\n"
               + (marketplace
                  ? "✓ «Маркетплейс» — поставки FBS"
                  : "✗ «Маркетплейс» — нет доступа, «Поставки FBS» работать не будут");
    }

    /// <summary>Понять, пускает ли запрос: ошибка WB означает «нет доступа».</summary>
    private static async Task<bool> HasAccessAsync(Func<Task> check)
    {
        try
        {
            await check();
            return true;
        }
        catch (WbApiException)
        {
            return false;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(CabinetCard card)
    {
        var confirm = AppDialog.Show(
            $"Удалить кабинет «{card.Name}»?\n\nВместе с ним удалятся его номенклатура и поставки в программе. В самом WB ничего не изменится.",
            "Удаление кабинета", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        // The dialog defaults to No, so Enter alone does not delete.
        if (confirm != MessageBoxResult.Yes) return;

        // The card disappears through the CabinetsChanged reload, not by being removed here.
        await _cabinets.DeleteAsync(card.Id);
        ShowInfo($"Кабинет «{card.Name}» удалён.");
    }

    private async Task ReloadAsync()
    {
        var cabinets = await _cabinets.ListAsync();
        Cabinets.Clear();
        foreach (var c in cabinets)
            Cabinets.Add(new CabinetCard(c));
    }

    /// <summary>
    /// Returns false so bool methods can end with return Fail(...).
    /// </summary>
    private bool Fail(string text)
    {
        Message = text;
        MessageIsError = true;
        return false;
    }

    private void ShowInfo(string text)
    {
        Message = text;
        MessageIsError = false;
    }
}

/// <summary>Кабинет для экрана настроек.</summary>
public partial class CabinetCard : ObservableObject
{
    [ObservableProperty]
    private bool _checkOk;

    [ObservableProperty]
    private string _checkResult = "";

    /// <summary>
    /// A fixed snapshot of one cabinet: only CheckOk and CheckResult change after construction.
    /// </summary>
    public CabinetCard(Cabinet c)
    {
        Id = c.Id;
        Name = c.Name;
        IsActive = c.IsActive;
        Added = $"Добавлен {c.CreatedAt:dd.MM.yyyy}";

        (Expiry, IsExpiring) = c.TokenExpiresAt switch
        {
            null => ("Срок действия токена неизвестен", false),
            { } d when d < DateTime.Now => ($"Токен истёк {d:dd.MM.yyyy}", true),
            { } d when d < DateTime.Now.AddDays(14) => ($"Токен истекает {d:dd.MM.yyyy}", true),
            { } d => ($"Токен действует до {d:dd.MM.yyyy}", false),
        };
    }

    /// <summary>
    /// The commands pass this Id to CabinetService to address the cabinet.
    /// </summary>
    public int Id { get; }
    public string Name { get; }
    public bool IsActive { get; }
    public string Added { get; }
    public string Expiry { get; }
    public bool IsExpiring { get; }
}
