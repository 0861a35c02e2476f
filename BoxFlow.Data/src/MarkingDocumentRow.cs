namespace BoxFlow.Data;

/// <summary>
/// Документ агрегации/расформирования/перемаркировки/вывода.
/// </summary>
public record MarkingDocumentRow(
    DateTime CreatedAt,
    string DocId,
    string Type,
    string Group,
    int Codes,
    string Status,
    string Errors);
