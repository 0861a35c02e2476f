namespace BoxFlow.Core.Models;

/// <summary>Заказ поставки WB, которого нет в локальном списке.</summary>
public class FbsMissingOrder
{
    public int CabinetId { get; set; }
    /// <summary>
    /// Identifies the missing order with CabinetId and WbSupplyId.
    /// </summary>
    public long OrderId { get; set; }
    public string WbSupplyId { get; set; } = "";

    /// <summary>Число попыток найти заказ.</summary>
    public int Attempts { get; set; }

    /// <summary>
    /// Time of the most recent search; read it together with Attempts.
    /// </summary>
    public DateTime LastSearchAt { get; set; }
}
