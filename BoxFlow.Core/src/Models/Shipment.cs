namespace BoxFlow.Core.Models;

/// <summary>Отгрузка FBW.</summary>
public class Shipment
{
    public int Id { get; set; }
    public int CabinetId { get; set; }
    public string Name { get; set; } = "";
    public ShipmentType Type { get; set; }
    public ShipmentStatus Status { get; set; }
    /// <summary>
    /// Null until the shipment is linked to a WB supply.
    /// </summary>
    public string? WbSupplyId { get; set; }
    public DateTime CreatedAt { get; set; }

    // Сохранённый состав отгрузки.
    public string? CompositionJson { get; set; }
    /// <summary>
    /// Time the composition was last exported.
    /// </summary>
    public DateTime? CompositionExportedAt { get; set; }

    /// <summary>Короба отгрузки.</summary>
    public List<Box> Boxes { get; set; } = [];
}

/// <summary>Короб отгрузки.</summary>
public class Box
{
    public int Id { get; set; }
    public int ShipmentId { get; set; }
    /// <summary>
    /// Navigation set by the data layer; never null after loading.
    /// </summary>
    public Shipment Shipment { get; set; } = null!;

    /// <summary>Порядок в документе.</summary>
    public int Position { get; set; }

    /// <summary>Штрихкод короба с наклейки WB.</summary>
    public string? WbBoxBarcode { get; set; }

    /// <summary>Код наклейки короба.</summary>
    public string? PrintCode { get; set; }

    /// <summary>Срок годности короба; null — без указания срока.</summary>
    public DateOnly? ExpiryDate { get; set; }

    /// <summary>Считать короб коробом смешанного состава.</summary>
    public bool ForceMix { get; set; }

    /// <summary>
    /// Barcodes and quantities packed in the box.
    /// </summary>
    public List<BoxItem> Items { get; set; } = [];
}

public class BoxItem
{
    public int Id { get; set; }
    public int BoxId { get; set; }
    /// <summary>
    /// Navigation set by the data layer; never null after loading.
    /// </summary>
    public Box Box { get; set; } = null!;

    public string Barcode { get; set; } = "";
    /// <summary>
    /// Units of this barcode in the box.
    /// </summary>
    public int Quantity { get; set; }
}
