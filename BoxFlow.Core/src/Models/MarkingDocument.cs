namespace BoxFlow.Core.Models;

/// <summary>Документ ввода/вывода оборота ЧЗ.</summary>
public class MarkingDocument
{
    public int Id { get; set; }
    public int CabinetId { get; set; }

    /// <summary>id документа в ЧЗ.</summary>
    public string DocId { get; set; } = "";

    /// <summary>Тип документа.</summary>
    public string Type { get; set; } = "";
    /// <summary>
    /// Number of codes in the document.
    /// </summary>
    public int CodesCount { get; set; }

    /// <summary>Товарная группа кодов.</summary>
    public string ProductGroup { get; set; } = "";

    /// <summary>
    /// Local processing state, separate from the ChZ status string.
    /// </summary>
    public MarkingDocumentStatus Status { get; set; }

    /// <summary>Статус документа в ЧЗ.</summary>
    public string CzStatus { get; set; } = "";
    /// <summary>
    /// Error text from ChZ; empty when there is none.
    /// </summary>
    public string Errors { get; set; } = "";

    /// <summary>Документ создан в песочнице.</summary>
    public bool Sandbox { get; set; }

    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Null until the document is finished.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
}
