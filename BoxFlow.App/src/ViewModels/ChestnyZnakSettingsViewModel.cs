/*
 * Backs the Chestny Znak settings screen for the active cabinet by binding its saved connection
 * (certificate, OMS ID, OMS connection, sandbox flag) to observable properties. Load runs in the
 * constructor and again on every ActiveChanged event. It refills Certificates from the signer and
 * then restores the saved connection from AppSettings, keyed by cabinet Id. SaveAndCheckAsync
 * writes a new CzConnection into the settings, resets the client's tokens and runs CheckAsync.
 * Every outcome is reported through Message and MessageIsError.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using BoxFlow.App.Services;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BoxFlow.App.ViewModels;

/// <summary>
/// Настройки подключения к Честному знаку для активного кабинета:
/// выбор сертификата из хранилища Windows, OMS ID, адрес подключения.
/// Сохранение сразу проверяет вход и ответ СУЗ.
/// </summary>
public partial class ChestnyZnakSettingsViewModel : ObservableObject
{
    private readonly CabinetService _cabinets;
    private readonly ICzSigner _signer;
    private readonly CzClient _client;

    [ObservableProperty]
    private bool _hasCabinet;

    [ObservableProperty]
    private string _cabinetName = "";

    [ObservableProperty]
    private CzCertificate? _certificate;

    [ObservableProperty]
    private string _omsId = "";

    [ObservableProperty]
    private string _omsConnection = "";

    [ObservableProperty]
    private bool _sandbox;

    [ObservableProperty]
    private string _message = "";

    [ObservableProperty]
    private bool _messageIsError;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Сертификаты, которые предлагает подписчик.</summary>
    public ObservableCollection<CzCertificate> Certificates { get; } = new();

    public ChestnyZnakSettingsViewModel(
        CabinetService cabinets, ICzSigner signer, CzClient client)
    {
        _cabinets = cabinets;
        _signer = signer;
        _client = client;
        _cabinets.ActiveChanged += (_, _) => Load();
        Load();
    }

    private void Load()
    {
        var cabinet = _cabinets.Active;
        HasCabinet = cabinet is not null;
        CabinetName = cabinet?.Name ?? "";
        // Message is cleared before the certificates load, so an error raised by that load or by
        // the missing-certificate check below stays visible.
        Message = "";
        LoadCertificates();

        // With no cabinet or no saved entry, connection is null and the fields fall back to empty
        // strings and false.
        var connection = cabinet is null
            ? null
            : AppSettings.Load().ChestnyZnak.GetValueOrDefault(cabinet.Id);
        OmsId = connection?.OmsId ?? "";
        OmsConnection = connection?.OmsConnection ?? "";
        Sandbox = connection?.Sandbox ?? false;
        // The saved thumbprint is matched case-insensitively against the freshly listed
        // certificates.
        Certificate = Certificates.FirstOrDefault(
            x => string.Equals(x.Thumbprint, connection?.CertThumbprint,
                StringComparison.OrdinalIgnoreCase));

        // The warning appears only when a non-empty thumbprint was saved and no listed certificate
        // matches it.
        if (connection is { CertThumbprint.Length: > 0 }
            && Certificate is null)
        {
            Fail("Сертификат, выбранный раньше, не найден или истёк. "
                + "Выберите действующий.");
        }
    }

    private void LoadCertificates()
    {
        // The list is cleared first, so a failed listing leaves it empty rather than stale; other
        // exception types are not caught here.
        Certificates.Clear();
        try
        {
            foreach (var certificate in _signer.ListCertificates())
                Certificates.Add(certificate);
        }
        catch (Exception ex) when (ex is CzSignException or CryptographicException)
        {
            Fail(ex.Message);
        }
    }

    [RelayCommand]
    private void RefreshCertificates()
    {
        var selected = Certificate?.Thumbprint;
        LoadCertificates();
        // The previous selection is matched case-sensitively here. If it is no longer listed,
        // Certificate becomes null. The info message below replaces any error text set during the
        // reload.
        Certificate = Certificates.FirstOrDefault(x => x.Thumbprint == selected);
        ShowInfo(Certificates.Count == 0
            ? "Действующих сертификатов ГОСТ 2012 не найдено. "
                + "Установите личный сертификат через КриптоПро."
            : $"Найдено сертификатов: {Certificates.Count}.");
    }

    [RelayCommand]
    private async Task SaveAndCheckAsync()
    {
        var cabinet = _cabinets.Active;
        // The IsBusy guard stops a second save from starting while a check is awaiting.
        if (cabinet is null || IsBusy) return;

        var connection = new CzConnection
        {
            CertThumbprint = Certificate?.Thumbprint ?? "",
            OmsId = OmsId.Trim(),
            OmsConnection = OmsConnection.Trim(),
            Inn = Certificate?.Inn ?? "",
            Sandbox = Sandbox,
        };

        // Settings are reloaded and only this cabinet's entry is replaced, so the other cabinets'
        // connections are kept.
        var settings = AppSettings.Load();
        // ИД ФИАС для вывода задаётся не здесь — не теряем его при сохранении.
        connection.WithdrawFiasId = settings.ChestnyZnak
            .GetValueOrDefault(cabinet.Id)?.WithdrawFiasId ?? "";
        settings.ChestnyZnak[cabinet.Id] = connection;
        settings.Save();
        _client.ResetTokens();

        IsBusy = true;
        ShowInfo("Сохранено. Вхожу в Честный знак — КриптоПро может спросить PIN-код…");
        try
        {
            var result = await _client.CheckAsync(connection);
            // A certificate that expires 20 days from now triggers the warning; one that expires
            // 45 days from now does not.
            var warn = Certificate is { } cert
                && cert.ValidTo < DateTime.Now.AddDays(30)
                    ? $" Внимание: сертификат истекает {cert.ValidTo:dd.MM.yyyy} — продлите подпись заранее."
                    : "";
            ShowInfo($"Подключение работает. Токен до {result.TokenExpiresAt:HH:mm}, "
                + $"СУЗ отвечает (API {result.SuzApiVersion}).{warn}");
        }
        catch (Exception ex) when (ex is CzApiException or CzSignException)
        {
            // The connection stays saved even though the check failed; the finally block still
            // clears IsBusy.
            Fail("Настройки сохранены, но проверка не прошла: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Fail and ShowInfo always set the text and the error flag together, so the two never
    /// disagree.
    /// </summary>
    private void Fail(string text)
    {
        Message = text;
        MessageIsError = true;
    }

    private void ShowInfo(string text)
    {
        Message = text;
        MessageIsError = false;
    }
}
