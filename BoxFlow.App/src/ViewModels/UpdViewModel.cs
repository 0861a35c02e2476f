/*
 * Loads a WB UPD XML file, shows its lines and marking codes, and checks each code locally and,
 * when a Chestny Znak connection exists, against the registry. The loaded UpdFile and the registry
 * answer are shared state that Refresh turns into the Lines and Codes rows and the problem count.
 * LoadAsync must run first, because every command returns early while no file is loaded. RemoveBad
 * edits the loaded file in memory, and Send builds the signed document from that edited state and
 * passes it to the send window.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Windows;
using BoxFlow.App.Services;
using BoxFlow.App.Views;
using BoxFlow.Core.ChestnyZnak;
using BoxFlow.Core.Edo;
using BoxFlow.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace BoxFlow.App.ViewModels;

/// <summary>
/// УПД для WB: файл УПД от WB, проверка его кодов маркировки (формат, дубли, GTIN строки и статус
/// в Честном знаке), удаление плохих кодов, подписант и отправка в WB через ЭДО Лайт.
/// </summary>
public partial class UpdViewModel : ObservableObject
{
    /// <summary>Префикс ИД участника ЭДО Лайт; ИД отправителя — префикс и ИНН продавца из УПД.</summary>
    private const string EdoLitePrefix = "2LT-";

    private readonly CabinetService _cabinets;
    private readonly CzClient _cz;
    private readonly ICzSigner _signer;

    /// <summary>
    /// Loaded document; every command and Refresh return early while it is null.
    /// </summary>
    private UpdFile? _file;
    /// <summary>Ответ Честного знака по кодам документа; null — ещё не проверяли.</summary>
    private Dictionary<string, CzCisInfo>? _czInfo;

    public ObservableCollection<UpdLineRow> Lines { get; } = [];
    public ObservableCollection<UpdCodeRow> Codes { get; } = [];

    /// <summary>Варианты получателя в ЭДО; выбранный запоминается в настройках.</summary>
    public ObservableCollection<UpdReceiverOption> Receivers { get; } = [];

    [ObservableProperty] private bool _hasFile;
    [ObservableProperty] private string _fileName = "";
    [ObservableProperty] private string _document = "";
    [ObservableProperty] private string _kind = "";
    [ObservableProperty] private string _seller = "";
    [ObservableProperty] private string _buyer = "";
    [ObservableProperty] private string _basis = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private int _problemCount;

    /// <summary>ИД получателя в ЭДО для варианта «свой получатель».</summary>
    [ObservableProperty] private string _customReceiverId;

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isError;

    /// <summary>
    /// Only the Name is used at send time; the Id is replaced by the current CustomReceiverId text.
    /// </summary>
    private UpdReceiver _receiver;

    public UpdViewModel(CabinetService cabinets, CzClient cz, ICzSigner signer)
    {
        _cabinets = cabinets;
        _cz = cz;
        _signer = signer;

        // Settings are read once here to seed the receiver id; Send and Connection reload them on
        // each call.
        var settings = AppSettings.Load();
        _customReceiverId = settings.UpdCustomReceiverId ?? "";
        // Получатели WB у операторов ЭДО в программе не заданы: есть только свой ИД получателя.
        _receiver = new UpdReceiver("Свой получатель", _customReceiverId);
        // The only option; its callback stores whichever receiver the user picks into _receiver.
        Receivers.Add(new UpdReceiverOption(_receiver, true, r => _receiver = r));
    }

    /// <summary>Загружает УПД (перетащили в окно или выбрали) и проверяет коды.</summary>
    public async Task LoadAsync(string path)
    {
        try
        {
            // A read or parse failure leaves the previous file and its rows in place and only sets
            // the error status.
            _file = UpdFile.Load(await File.ReadAllBytesAsync(path));
        }
        catch (UpdFormatException ex)
        {
            Fail(ex.Message);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Fail("Файл не открылся: " + ex.Message);
            return;
        }

        // Registry results from a previous file are dropped, so the new file starts as "not
        // checked".
        _czInfo = null;
        HasFile = true;
        FileName = Path.GetFileName(path);
        Document = $"УПД № {_file.Number} от {_file.Date}";
        // With an empty CirculationName only FunctionName is shown, without the separator.
        Kind = _file.CirculationName.Length > 0 ? $"{_file.FunctionName} · {_file.CirculationName}" : _file.FunctionName;
        Seller = $"{_file.SellerName}, ИНН {_file.SellerInn}";
        Buyer = $"{_file.BuyerName}, ИНН {_file.BuyerInn}";
        Basis = _file.Basis;
        Refresh();
        // Clears any error left from an earlier load attempt.
        Ok("");

        // With a ЧЗ connection the codes are checked in the registry straight away.
        if (Connection() is not null) await CheckAsync();
    }

    [RelayCommand]
    private async Task OpenAsync()
    {
        var dialog = new OpenFileDialog { Title = "Файл УПД от WB", Filter = "УПД (*.xml)|*.xml|Все файлы|*.*" };
        if (dialog.ShowDialog() == true) await LoadAsync(dialog.FileName);
    }

    /// <summary>Статусы и владельцы кодов в Честном знаке.</summary>
    [RelayCommand]
    private async Task CheckAsync()
    {
        if (_file is null) return;
        // Connection() reloads settings, so a connection added in settings is seen without
        // reopening the file.
        if (Connection() is not { } connection)
        {
            Fail("Для проверки в Честном знаке подключите его в «Настройках» для этого кабинета.");
            return;
        }

        // A code repeated in several lines is queried once; with no codes the command ends without
        // changing the status.
        var codes = _file.Lines.SelectMany(l => l.Codes).Distinct().ToList();
        if (codes.Count == 0) return;

        Ok("Проверяем коды в Честном знаке… КриптоПро может спросить PIN-код.");
        try
        {
            var infos = await _cz.GetCisInfoAsync(connection, codes);
            _czInfo = new Dictionary<string, CzCisInfo>();
            // Indexer assignment, not Add, so a code returned twice keeps the last answer instead
            // of throwing.
            foreach (var info in infos) _czInfo[info.Cis] = info;
            Refresh();
            Ok(ProblemCount == 0
                ? "Все коды в порядке — УПД можно отправлять."
                : $"Кодов с замечаниями: {ProblemCount}. Уберите их из УПД перед отправкой.");
        }
        catch (Exception ex) when (ex is CzApiException or CzSignException)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>Убирает коды с замечаниями; количество в строках уменьшается. Исходный файл не меняется.</summary>
    [RelayCommand]
    private void RemoveBad()
    {
        if (_file is null) return;
        // From the highest index down, so the indices of codes still to remove in a line stay valid.
        var removed = 0;
        var left = new List<string>();
        // For example, bad codes at indices 1 and 3 of one line are removed as 3 then 1; removing
        // 1 first would shift the other code to index 2.
        foreach (var code in Codes.Where(c => c.HasProblem).OrderByDescending(c => c.Index).ToList())
        {
            try
            {
                // A code the file refuses to remove throws InvalidOperationException; its message
                // is collected and the loop goes on.
                _file.RemoveCode(code.Line, code.Index);
                removed++;
            }
            catch (InvalidOperationException ex)
            {
                left.Add(ex.Message);
            }
        }

        // Rebuilds the rows from the edited file, so ProblemCount counts only the codes still
        // left.
        Refresh();
        if (left.Count == 0)
            Ok($"Убрано кодов: {removed}. Отправится исправленный УПД, исходный файл не меняется.");
        else
            Fail($"Убрано кодов: {removed}. " + string.Join(" ", left));
    }

    [RelayCommand]
    private void Send()
    {
        if (_file is null) return;
        if (Connection() is not { } connection)
        {
            Fail("Для отправки через ЭДО Лайт подключите Честный знак в «Настройках» для этого кабинета.");
            return;
        }

        // The record copy keeps the option's name and takes the trimmed text box value as the id.
        var receiver = _receiver with { Id = CustomReceiverId.Trim() };
        if (receiver.Id.Length == 0)
        {
            Fail("Укажите ИД получателя в ЭДО.");
            return;
        }

        // Declining here aborts before any settings are saved.
        if (ProblemCount > 0 && !AppDialog.Confirm(
                $"В УПД остались коды с замечаниями: {ProblemCount}. WB может не принять документ.\n\nВсё равно отправить?",
                "Коды с замечаниями", "Отправить", image: MessageBoxImage.Warning))
            return;

        var settings = AppSettings.Load();
        // Null means the signer dialog was cancelled; nothing is saved or sent.
        var signer = UpdSignerWindow.Ask(DefaultSigner(connection, settings));
        if (signer is null) return;

        // Saved before sending, so the receiver and position are remembered even if the send
        // fails.
        settings.UpdReceiver = receiver.Id;
        settings.UpdCustomReceiverId = receiver.Id;
        settings.UpdSignerPosition = signer.Position;
        settings.Save();

        // The sender id is the prefix followed by the seller's INN, and a fresh GUID makes each
        // send's file id distinct.
        var fileId = _file.MakeFileId(receiver.Id, EdoLitePrefix + _file.SellerInn, Guid.NewGuid());
        // Built from the in-memory file, so codes removed by RemoveBad are absent from what is
        // sent.
        var content = _file.Build(fileId, signer);
        var info = new UpdSendInfo(Document, _file.TotalCodes, Seller, receiver.Name, receiver.Id, fileId);

        var result = UpdSendWindow.Run(info, async progress =>
        {
            var docId = await _cz.SendUpdAsync(connection, fileId, content, progress);
            // A failed local copy yields a null path and does not undo or fail the send.
            return new UpdSendResult(docId, SaveCopy(settings, fileId, content));
        });
        // Success is reported only when the send window returns a result.
        if (result is not null)
            Ok($"{Document} отправлен в WB через ЭДО Лайт, документ {result.DocId}.");
    }

    /// <summary>Строки и коды документа с замечаниями; ответ Честного знака — если уже проверяли.</summary>
    private void Refresh()
    {
        if (_file is null) return;
        var lines = _file.Lines;
        // With _czInfo null the check runs without registry statuses, which the summary then
        // notes.
        var issues = UpdCodeCheck.Check(lines, _file.SellerInn, _czInfo);
        var problems = new Dictionary<(int Line, int Index), string>();
        // If one code has several issues, the row shows the last text, while ProblemCount still
        // counts every issue.
        foreach (var issue in issues) problems[(issue.Line, issue.Index)] = issue.Problem;

        Lines.Clear();
        Codes.Clear();
        foreach (var line in lines)
        {
            Lines.Add(new UpdLineRow(line.Number, line.Name, line.Quantity, line.Codes.Count,
                line.Barcode ?? "", line.Article ?? "", issues.Count(i => i.Line == line.Number)));
            for (var i = 0; i < line.Codes.Count; i++)
            {
                var code = line.Codes[i];
                // i is the code's position in the line's list, the index RemoveBad later passes to
                // RemoveCode.
                Codes.Add(new UpdCodeRow(line.Number, i, code, UpdCodeCheck.GtinOf(code) ?? "",
                    _czInfo?.GetValueOrDefault(code) is { } cz ? CzCisStatus.Name(cz.Status) : "",
                    problems.GetValueOrDefault((line.Number, i)) ?? ""));
            }
        }

        ProblemCount = issues.Count;
        Summary = $"Строк: {Lines.Count} · кодов: {_file.TotalCodes} · с замечаниями: {ProblemCount}" +
                  (_czInfo is null ? " · в Честном знаке не проверены" : "");
    }

    /// <summary>Подписант по умолчанию: ФИО из сертификата подключения, должность — прошлая.</summary>
    private UpdSigner DefaultSigner(CzConnection connection, AppSettings settings)
    {
        CzCertificate? certificate = null;
        try
        {
            // The certificate is matched to the connection by thumbprint, ignoring case; no match
            // leaves the names empty.
            certificate = _signer.ListCertificates().FirstOrDefault(c =>
                string.Equals(c.Thumbprint, connection.CertThumbprint, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception e) when (e is CzSignException or CryptographicException)
        {
            // Без списка сертификатов ФИО вводят вручную.
        }
        // FirstName сертификата — имя и отчество вместе.
        var names = (certificate?.FirstName ?? "").Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
        // For example, FirstName "Иван Петрович" splits into first name "Иван" and middle name
        // "Петрович"; a single word gives a null middle name, and an empty one gives [""], so
        // names[0] is always there.
        return new UpdSigner(certificate?.LastName ?? "", names[0], names.ElementAtOrDefault(1), settings.UpdSignerPosition ?? "");
    }

    /// <summary>Копия отправленного УПД в папке УПД; null — сохранить не удалось.</summary>
    private static string? SaveCopy(AppSettings settings, string fileId, byte[] content)
    {
        try
        {
            // A blank folder setting falls back to an "УПД" folder in the app data directory.
            var folder = string.IsNullOrWhiteSpace(settings.UpdFolder) ? Path.Combine(AppPaths.DataDir, "УПД") : settings.UpdFolder;
            Directory.CreateDirectory(folder);
            // The copy is named after the file id, so each send writes its own file.
            var path = Path.Combine(folder, fileId + ".xml");
            File.WriteAllBytes(path, content);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Подключение к Честному знаку активного кабинета; для УПД нужен только сертификат.</summary>
    private CzConnection? Connection() =>
        _cabinets.Active is { } cabinet
        && AppSettings.Load().ChestnyZnak.GetValueOrDefault(cabinet.Id) is { CertThumbprint.Length: > 0 } c
            ? c
            : null;

    /// <summary>
    /// The paired helpers always set the error flag together with the status text.
    /// </summary>
    private void Ok(string text) { IsError = false; Status = text; }
    private void Fail(string text) { IsError = true; Status = text; }
}
