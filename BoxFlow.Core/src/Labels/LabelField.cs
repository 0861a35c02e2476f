namespace BoxFlow.Core.Labels;

/// <summary>
/// Одно поле печатной формы: стабильный ключ шаблона, подпись и пример значения.
/// </summary>
public record LabelField(string Key, string Title, string Example);
