using CommunityToolkit.Mvvm.ComponentModel;

namespace BoxFlow.App.ViewModels;

/// <summary>Состояние шага отправки: ждёт / сейчас делает / готово / сломалось.</summary>
public enum UpdStepState { Waiting, Running, Done, Failed }

/// <summary>Шаг отправки для пошагового списка: заголовок, подсказка и состояние.</summary>
public partial class UpdSendStep : ObservableObject
{
    /// <summary>
    /// New steps start as Waiting unless a state is given.
    /// </summary>
    public UpdSendStep(string title, string hint = "", UpdStepState state = UpdStepState.Waiting)
    {
        Title = title;
        // Sets the backing fields directly, so construction raises no change notifications.
        _hint = hint;
        _state = state;
    }

    /// <summary>
    /// The title is fixed; only Hint and State notify the list when they change.
    /// </summary>
    public string Title { get; }

    /// <summary>Подсказка под шагом.</summary>
    [ObservableProperty]
    private string _hint;

    /// <summary>Состояние шага.</summary>
    [ObservableProperty]
    private UpdStepState _state;
}

/// <summary>Данные документа для мастера отправки.</summary>
public record UpdSendInfo(
    string Document,
    int Codes,
    string Sender,
    string ReceiverName,
    string? ReceiverId,
    string? FileId);

/// <summary>Результат отправки: ид документа и путь сохранённой копии.</summary>
public record UpdSendResult(string? DocId, string? CopyPath);
