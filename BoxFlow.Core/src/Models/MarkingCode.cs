namespace BoxFlow.Core.Models;

/// <summary>Код маркировки (DataMatrix) из заказанного пула ЧЗ.</summary>
public class MarkingCode
{
    public int Id { get; set; }
    public int CabinetId { get; set; }

    /// <summary>Полный код: 01+GTIN+21+серийный.</summary>
    public string Code { get; set; } = "";
    /// <summary>
    /// GTIN, barcode and serial are stored apart from the full Code.
    /// </summary>
    public string Gtin { get; set; } = "";
    public string Barcode { get; set; } = "";
    public string Serial { get; set; } = "";

    /// <summary>
    /// Import file the code came from.
    /// </summary>
    public string SourceFile { get; set; } = "";
    public DateTime ImportedAt { get; set; }

    /// <summary>Когда код напечатан.</summary>
    public DateTime? PrintedAt { get; set; }

    /// <summary>Номер этикетки.</summary>
    public int? LabelNo { get; set; }

    /// <summary>Заказ, к которому привязан код.</summary>
    public long? FbsOrderId { get; set; }
    /// <summary>
    /// Marking order the code arrived in, if any.
    /// </summary>
    public int? MarkingOrderId { get; set; }

    /// <summary>Документ ввода в оборот.</summary>
    public string? IntroduceDocId { get; set; }
    /// <summary>
    /// Set together with IntroduceDocId.
    /// </summary>
    public DateTime? IntroducedAt { get; set; }

    /// <summary>Статус кода в ЧЗ.</summary>
    public string? CzStatus { get; set; }
    /// <summary>
    /// Time CzStatus was last fetched.
    /// </summary>
    public DateTime? CzStatusAt { get; set; }
}
