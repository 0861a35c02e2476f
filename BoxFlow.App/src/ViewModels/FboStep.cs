namespace BoxFlow.App.ViewModels;

/// <summary>Состояние шага линейки ФБО: впереди, текущий, пройден.</summary>
public enum StepState { Todo, Current, Done }

/// <summary>
/// Запись линейки статусов ФБО: номер, метка, подсказка и состояние шага.
/// </summary>
public record FboStep(
    int Number,
    string Title,
    string Hint,
    StepState State,
    string ToolTip)
{
    public bool IsDone => State == StepState.Done;
    public bool IsCurrent => State == StepState.Current;
    /// <summary>
    /// The fourth step counts as last no matter how many steps are listed.
    /// </summary>
    public bool IsLast => Number == 4;
}
