/*
 * Runs a caller-supplied UPD send operation in a modal window and shows its progress as four steps
 * plus the outcome. Run creates the window over the main window, and its Loaded handler starts
 * RunAsync. RunAsync feeds progress stages into the nested State object and ends in Succeed or
 * Fail. State is the DataContext, so every displayed value changes only through its methods.
 * Closing is blocked while a send is in progress, and Retry starts the same send again.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BoxFlow.App.ViewModels;
using BoxFlow.Core.ChestnyZnak;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BoxFlow.App.Views;

/// <summary>
/// Окно отправки УПД в WB через ЭДО Лайт: стадии отправки и итог.
/// </summary>
public partial class UpdSendWindow
{
    private readonly State _state;
    /// <summary>
    /// The send operation is invoked once on load and again on each Retry, each time with a fresh
    /// progress object.
    /// </summary>
    private readonly Func<IProgress<EdoSendStage>, Task<UpdSendResult>> _send;

    private UpdSendWindow(UpdSendInfo info, Func<IProgress<EdoSendStage>, Task<UpdSendResult>> send)
    {
        InitializeComponent();

        _send = send;
        _state = new State(info);
        DataContext = _state;

        // Sending starts automatically when the window loads, without user action.
        Loaded += async (_, _) => await RunAsync();
        Closing += OnClosing;
        SizeChanged += (_, e) =>
        {
            // Recentring reacts only to height changes. It is skipped when there is no owner or
            // when the owner is minimized, since the owner's position means nothing then.
            if (!e.HeightChanged || Owner is not { } owner || owner.WindowState == WindowState.Minimized)
                return;

            // При изменении высоты окно остаётся по центру владельца.
            // У развёрнутого владельца Top и ActualHeight не годятся — берётся рабочая область экрана.
            var ownerCenterY = owner.WindowState == WindowState.Maximized
                ? SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2
                : owner.Top + owner.ActualHeight / 2;
            // Example: an owner centre at 500 and a window height of 400 give Top 300. The clamp
            // keeps the title bar from going above the top of the work area.
            Top = Math.Max(SystemParameters.WorkArea.Top, ownerCenterY - ActualHeight / 2);
        };
    }

    /// <summary>Показывает модально и возвращает результат; null — закрыли без отправки</summary>
    public static UpdSendResult? Run(UpdSendInfo info,
        Func<IProgress<EdoSendStage>, Task<UpdSendResult>> send)
    {
        var window = new UpdSendWindow(info, send) { Owner = Application.Current.MainWindow };
        window.ShowDialog();
        // Result is set only by Succeed, so closing after a failure returns null.
        return window._state.Result;
    }

    private async Task RunAsync()
    {
        // Start clears a previous failure and resets the send steps, so Retry begins from a clean
        // state.
        _state.Start();

        // Progress<T> передаёт стадии в UI-поток, в котором создан.
        var progress = new Progress<EdoSendStage>(_state.Advance);

        // API and signing errors show their own message, and anything else gets a prefix marking
        // it as unexpected. Catching every exception keeps failures from escaping the async void
        // handlers that call RunAsync.
        try
        {
            var result = await _send(progress);
            _state.Succeed(result);
        }
        catch (Exception ex) when (ex is CzApiException or CzSignException)
        {
            _state.Fail(ex.Message);
        }
        catch (Exception ex)
        {
            _state.Fail("Непредвиденная ошибка: " + ex.Message);
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Во время отправки закрывать нельзя — документ уже мог уйти, а окно потеряет результат
        if (_state.IsRunning)
            e.Cancel = true;
    }

    /// <summary>
    /// Retry reruns the whole send from the login step, while the built step stays Done.
    /// </summary>
    private async void OnRetry(object sender, RoutedEventArgs e) => await RunAsync();

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        // Копию могли удалить — не открывать файл, которого нет.
        if (_state.CopyPath is { Length: > 0 } path && File.Exists(path))
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    /// <summary>
    /// Состояние окна: четыре стадии отправки и итог.
    /// </summary>
    private partial class State : ObservableObject
    {
        private readonly UpdSendStep _built;
        private readonly UpdSendStep _login;
        private readonly UpdSendStep _sign;
        private readonly UpdSendStep _upload;

        [ObservableProperty] private bool _isRunning;
        /// <summary>
        /// HasCopy depends on both IsSuccess and CopyPath, so a change to either one raises its
        /// notification.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCopy))] private bool _isSuccess;
        [ObservableProperty] private bool _isFailed;
        [ObservableProperty] private string _error = "";

        [ObservableProperty] private string _docId = "";
        [ObservableProperty] private string _sentAt = "";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCopy))] private string? _copyPath;
        [ObservableProperty] private string _copyText = "";

        public State(UpdSendInfo info)
        {
            Title = $"Отправка {info.Document}";
            Subtitle = $"В WB через ЭДО Лайт → {info.ReceiverName}";
            Document = info.Document;
            Codes = info.Codes.ToString();
            Sender = $"ЭДО Лайт, {info.Sender}";
            Receiver = $"{info.ReceiverName}, {info.ReceiverId}";

            _built = new UpdSendStep("Документ собран", $"{info.FileId}.xml", UpdStepState.Done);
            _login = new UpdSendStep("Вход в Честный знак", "", UpdStepState.Waiting);
            _sign = new UpdSendStep("Подпись УКЭП",
                "КриптоПро может спросить PIN-код токена.", UpdStepState.Waiting);
            _upload = new UpdSendStep("Отправка в ЭДО Лайт",
                $"Получатель — WB, оператор {info.ReceiverName}: документ уйдёт к нему роумингом.",
                UpdStepState.Waiting);

            Steps = [_built, _login, _sign, _upload];
        }

        public string Title { get; }
        public string Subtitle { get; }
        public ObservableCollection<UpdSendStep> Steps { get; }

        public string Document { get; }
        public string Codes { get; }
        public string Sender { get; }
        public string Receiver { get; }

        public UpdSendResult? Result { get; private set; }

        /// <summary>Копия есть только после успешной отправки</summary>
        public bool HasCopy => IsSuccess && !string.IsNullOrEmpty(CopyPath);

        public void Start()
        {
            IsRunning = true;
            IsFailed = false;
            Error = "";
            // Only the three send steps are reset, because the built step is set Done in the
            // constructor and never changes.
            foreach (var step in new[] { _login, _sign, _upload })
                step.State = UpdStepState.Waiting;
        }

        /// <summary>Сервис сообщает текущую стадию; «Документ собран» уже Done</summary>
        public void Advance(EdoSendStage stage)
        {
            // Any stage other than Authenticating or Signing is treated as the upload step.
            var current = stage switch
            {
                EdoSendStage.Authenticating => _login,
                EdoSendStage.Signing => _sign,
                _ => _upload,
            };

            // Steps before the current one become Done, the current one becomes Running, and later
            // steps keep their state. Example: Signing marks login Done and sign Running, and
            // leaves upload Waiting.
            foreach (var step in new[] { _login, _sign, _upload })
            {
                if (ReferenceEquals(step, current))
                {
                    step.State = UpdStepState.Running;
                    return;
                }
                step.State = UpdStepState.Done;
            }
        }

        public void Succeed(UpdSendResult result)
        {
            foreach (var step in new[] { _login, _sign, _upload })
                step.State = UpdStepState.Done;
            // The PIN and roaming hints no longer apply once sending has finished, so they are
            // cleared.
            _sign.Hint = _upload.Hint = "";

            Result = result;
            DocId = result.DocId;
            SentAt = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
            CopyPath = result.CopyPath;
            CopyText = result.CopyPath == null
                ? "не сохранена"
                : "сохранена в папке «УПД» программы — «Открыть папку с копией»";

            // IsRunning is cleared only after the result fields are filled, and from this point
            // closing is allowed again.
            IsRunning = false;
            IsSuccess = true;
        }

        public void Fail(string message)
        {
            // Упавшей отмечается стадия, которая выполнялась; если ни одна — вход.
            var stopped = new[] { _login, _sign, _upload }.FirstOrDefault(s => s.State == UpdStepState.Running)
                ?? _login;
            // Example: an error before any stage is reported leaves all steps Waiting, so the
            // login step is the one marked Failed.
            stopped.State = UpdStepState.Failed;

            Error = message;
            IsRunning = false;
            IsFailed = true;
        }
    }
}
