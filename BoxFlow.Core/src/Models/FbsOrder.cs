using BoxFlow.Core.ChestnyZnak;

namespace BoxFlow.Core.Models;

public class FbsOrder
{
    public long Id { get; set; }
    public int CabinetId { get; set; }
    /// <summary>
    /// WB order identifier, distinct from the numeric Id.
    /// </summary>
    public string Rid { get; set; } = "";

    public FbsOrderStatus Status { get; set; }

    /// <summary>Поставка, в которую добавлен заказ (null — ещё не добавлен).</summary>
    public int? SupplyId { get; set; }

    /// <summary>
    /// Navigation to the supply; null together with SupplyId while the order is in no supply.
    /// </summary>
    public FbsSupply? Supply { get; set; }

    // Карточка товара
    public string   Article  { get; set; } = "";
    public long     NmId     { get; set; }
    /// <summary>
    /// Comma-separated barcodes; read them through Barcodes, which drops empty entries and trims.
    /// </summary>
    public string   Skus     { get; set; } = "";   // через запятую
    public long     ChrtId   { get; set; }

    public long     WarehouseId   { get; set; }
    public string   WarehouseName { get; set; } = "";
    public DateTime CreatedAt { get; set; }

    /// <summary>Тип упаковки WB.</summary>
    public int CargoType { get; set; }

    // Мета (через запятую)
    public string RequiredMeta { get; set; } = "";
    /// <summary>
    /// Comma-separated like RequiredMeta; both are matched by exact token after splitting.
    /// </summary>
    public string OptionalMeta { get; set; } = "";

    /// <summary>Метаданные заказа не определены.</summary>
    public bool MetaUnknown { get; set; }

    /// <summary>Цена в минимальных единицах (копейках).</summary>
    public long Price { get; set; }

    /// <summary>Нулевой заказ.</summary>
    public bool IsZeroOrder { get; set; }

    /// <summary>
    /// New orders start with supplier status "new".
    /// </summary>
    public string SupplierStatus { get; set; } = "new";
    public string WbStatus       { get; set; } = "";
    public string Comment { get; set; } = "";

    public DateTime? CollectedAt { get; set; }

    // Стикер
    public string StickerPartA  { get; set; } = "";
    public string StickerPartB  { get; set; } = "";
    public string StickerBarcode { get; set; } = "";
    /// <summary>
    /// Rendered sticker image; null until a sticker has been received.
    /// </summary>
    public byte[]? StickerPng   { get; set; }

    /// <summary>Код маркировки (DataMatrix), введённый вручную или считанный сканером.</summary>
    public string? Sgtin { get; set; }

    public DateTime UpdatedAt { get; set; }

    /// <summary>Код маркировки обязателен для заказа.</summary>
    public bool NeedsSgtin => RequiredMeta.Split(',').Contains("sgtin");

    /// <summary>Код маркировки обязателен или допустим для заказа.</summary>
    public bool AllowsSgtin => NeedsSgtin || OptionalMeta.Split(',').Contains("sgtin");

    /// <summary>
    /// Trimmed barcodes from Skus with empty entries removed; an empty Skus gives none.
    /// </summary>
    public IEnumerable<string> Barcodes =>
        Skus.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
