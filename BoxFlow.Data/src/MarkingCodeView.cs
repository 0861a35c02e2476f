namespace BoxFlow.Data;

/// <summary>
/// Запись КИ для отображения в гриде.
/// </summary>
/// <param name="Id">Id в БД.</param>
/// <param name="Code">Текст КИ.</param>
/// <param name="Serial">Серийный номер.</param>
/// <param name="Gtin">GTIN товара.</param>
/// <param name="ImportedAt">Дата импорта.</param>
/// <param name="PrintedAt">Дата/время печати (null — не напечатан).</param>
/// <param name="FbsOrderId">ID привязанного заказа FBS (null — не привязан).</param>
/// <param name="SourceFile">Имя файла-источника.</param>
public record MarkingCodeView(
    int Id,
    string Code,
    string Serial,
    string Gtin,
    DateTime ImportedAt,
    DateTime? PrintedAt,
    long? FbsOrderId,
    string SourceFile,
    int? LabelNo = null)
{
    /// <summary>Код напечатан (свободные — нет).</summary>
    public bool Printed => PrintedAt != null;
}
