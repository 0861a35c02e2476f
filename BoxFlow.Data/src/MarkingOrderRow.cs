namespace BoxFlow.Data;

/// <summary>
/// Сохранённый заказ кодов маркировки.
/// </summary>
public record MarkingOrderRow(
    DateTime CreatedAt,
    string VendorCode,
    string Size,
    string Gtin,
    string Method,
    string Group,
    int Quantity,
    int Received,
    string Status,
    string Message);
