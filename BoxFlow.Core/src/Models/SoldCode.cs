namespace BoxFlow.Core.Models;

/// <summary>Код маркировки проданного или возвращённого товара.</summary>
public class SoldCode
{
    public int Id { get; set; }
    public int CabinetId { get; set; }

    /// <summary>Источник записи.</summary>
    public SoldCodeSource Source { get; set; }

    /// <summary>
    /// WB sale identifier.
    /// </summary>
    public string Srid { get; set; } = "";
    public long? OrderId { get; set; }
    public DateTime? OrderDate { get; set; }

    /// <summary>
    /// Marking code of the unit sold or returned.
    /// </summary>
    public string Cis { get; set; } = "";
    public string Barcode { get; set; } = "";
    public long NmId { get; set; }

    /// <summary>Цена продажи.</summary>
    public decimal Price { get; set; }
    /// <summary>
    /// Currency of Price.
    /// </summary>
    public string Currency { get; set; } = "";
    /// <summary>
    /// Marks a return rather than a sale.
    /// </summary>
    public bool IsReturn { get; set; }

    /// <summary>Дата продажи.</summary>
    public DateTime? SaleDate { get; set; }

    /// <summary>Номер фискального документа и фискального накопителя.</summary>
    public long? FiscalDocNumber { get; set; }
    public string? FiscalDriveNumber { get; set; }

    /// <summary>Статус кода в ЧЗ.</summary>
    public string? CzStatus { get; set; }
    /// <summary>
    /// Owner INN and product group as reported by ChZ, with the time they were read.
    /// </summary>
    public string? CzOwnerInn { get; set; }
    public string? CzProductGroup { get; set; }
    public DateTime? CzStatusAt { get; set; }

    /// <summary>Документ вывода из оборота, куда код включён.</summary>
    public string? WithdrawDocId { get; set; }
    /// <summary>
    /// Set together with WithdrawDocId.
    /// </summary>
    public DateTime? WithdrawnAt { get; set; }

    /// <summary>
    /// Time the record was loaded.
    /// </summary>
    public DateTime LoadedAt { get; set; }
}
