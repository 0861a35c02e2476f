using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;

namespace BoxFlow.App.Services;

public enum ToastKind { Success, Info, Warning, Error }

/// <summary>
/// Toast-сообщение: текст, вид и необязательное действие. Несложная
/// реализация, чтобы не тащить сторонний компонент для одного случая.
/// </summary>
public class Toast
{
    public required string Text { get; init; }
    public ToastKind Kind { get; init; }

    /// <summary>Текст кнопки-действия; действие есть, только если задана команда.</summary>
    public string? ActionText { get; init; }
    public IRelayCommand? ActionCommand { get; init; }
    public required IRelayCommand CloseCommand { get; init; }

    public bool HasAction => ActionCommand is not null;
}

/// <summary>
/// Стек toast-сообщений.
/// </summary>
public static class Toasts
{
    public static ObservableCollection<Toast> Items { get; } = new();

    /// <summary>
    /// Держит не больше трёх последних; toast с действием живёт на 4 с дольше.
    /// </summary>
    public static void Show(string text, ToastKind kind = ToastKind.Success,
        string? actionText = null, Action? action = null, double seconds = 6)
    {
        // The close lambdas capture toast before it is assigned; they run only after the
        // assignment, so it is set by then.
        Toast? toast = null;
        var close = new RelayCommand(() => Items.Remove(toast!));
        toast = new Toast
        {
            Text = text,
            Kind = kind,
            ActionText = actionText,
            ActionCommand = action is null ? null : new RelayCommand(() => { Items.Remove(toast!); action(); }),
            CloseCommand = close,
        };

        while (Items.Count >= 3) Items.RemoveAt(0);
        // The loop above drops the oldest toasts until two remain, so this add leaves at most
        // three.
        Items.Add(toast);

        // Show must run on the UI thread: the timer ticks on the calling thread's dispatcher. With
        // the default 6 s, a toast with an action stays 10 s.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(action is null ? seconds : seconds + 4) };
        // Removing a toast that was already closed does nothing; stopping the timer makes it tick
        // only once.
        timer.Tick += (_, _) => { timer.Stop(); Items.Remove(toast); };
        timer.Start();
    }

    /// <param name="text">Свой текст вместо стандартного «Файл сохранён: имя».</param>
    public static void FileSaved(string path, string? text = null) =>
        Show(text ?? $"Файл сохранён: {Path.GetFileName(path)}", ToastKind.Success,
            "Показать в папке", () => RevealInExplorer(path));

    public static void RevealInExplorer(string path)
    {
        try
        {
            // The path is quoted so spaces don't split the /select argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // Показать файл не удалось — не критично.
        }
    }
}
