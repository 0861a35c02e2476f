namespace BoxFlow.Core.Models;

/// <summary>Заказ кодов маркировки в ЧЗ.</summary>
public class MarkingOrder
{
    public int Id { get; set; }
    public int CabinetId { get; set; }

    /// <summary>id заказа в ЧЗ — ключ для проверки статуса.</summary>
    public string SuzOrderId { get; set; } = "";

    /// <summary>
    /// Barcode the codes are ordered for, with its GTIN.
    /// </summary>
    public string Barcode { get; set; } = "";
    public string Gtin { get; set; } = "";
    public string ProductGroup { get; set; } = "";
    /// <summary>
    /// Codes requested; compare it with Received to see how many are still to come.
    /// </summary>
    public int Quantity { get; set; }

    /// <summary>Способ выпуска товара.</summary>
    public string ReleaseMethod { get; set; } = "PRODUCTION";
    /// <summary>
    /// Producer INN sent with the order.
    /// </summary>
    public string ProducerInn { get; set; } = "";
    public MarkingOrderStatus Status { get; set; }
    public string Message { get; set; } = "";

    /// <summary>Сколько кодов получено.</summary>
    public int Received { get; set; }

    /// <summary>Заказ создан в песочнице.</summary>
    public bool Sandbox { get; set; }

    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Null until the order is finished.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
}
