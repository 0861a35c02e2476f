namespace BoxFlow.Core.Models;

public class FbsSupply
{
    /// <summary>
    /// Local key; the WB number is held in WbSupplyId.
    /// </summary>
    public int Id { get; set; }

    public int CabinetId { get; set; }

    public string Name { get; set; } = "";

    /// <summary>Номер поставки в WB, например "WB-GI-12345678".</summary>
    public string WbSupplyId { get; set; } = "";

    /// <summary>Склад отгрузки.</summary>
    public long WarehouseId { get; set; }
    public string WarehouseName { get; set; } = "";

    /// <summary>Тип упаковки поставки.</summary>
    public int CargoType { get; set; }

    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Null while the supply has not been handed over.
    /// </summary>
    public DateTime? DeliveredAt { get; set; }
    /// <summary>
    /// Supply QR image; null until it has been received.
    /// </summary>
    public byte[]? QrPng { get; set; }

    /// <summary>Поставка создана в WB.</summary>
    public bool CreatedInWb { get; set; }

    /// <summary>
    /// Orders whose SupplyId points to this supply.
    /// </summary>
    public List<FbsOrder> Orders { get; set; } = [];
}
