namespace BoxFlow.Core.Fbs;

/// <summary>
/// Проданная FBS-единица с КИЗ — для вывода кода из оборота. Цена — в рублях; ReceiptNumber,
/// ReceiptDate и FiscalDriveNumber — фискальный чек, если он известен.
/// </summary>
public record FbsSale(
    long OrderId,
    string Rid,
    string Cis,
    decimal Price,
    bool IsReturn,
    DateTime? OrderDate,
    long? ReceiptNumber,
    DateTime? ReceiptDate,
    string? FiscalDriveNumber,
    long NmId,
    string Barcode);
