/*
 * Models a storage address with its rack, shelf and cell parts and one combined code string,
 * together with the products placed there. Each ProductLocation carries its cabinet, the address
 * id with a navigation property, the card NmId, a barcode and a position.
 */
namespace BoxFlow.Core.Models;

/// <summary>Адрес хранения (стеллаж-полка-ячейка) и его содержимое.</summary>
public class StorageAddress
{
    public int Id { get; set; }
    public string Rack { get; set; } = "";
    public string Shelf { get; set; } = "";
    public string Cell { get; set; } = "";

    /// <summary>Код адреса вида «A-1-3».</summary>
    public string Code { get; set; } = "";
    public DateTime CreatedAt { get; set; }

    public List<ProductLocation> Locations { get; set; } = [];
}

/// <summary>Товар, лежащий на адресе хранения.</summary>
public class ProductLocation
{
    public int    Id        { get; set; }
    public int    CabinetId { get; set; }
    public int    AddressId { get; set; }
    public StorageAddress Address { get; set; } = null!;

    public long   NmId      { get; set; }

    public string Barcode   { get; set; } = "";

    public long   Position  { get; set; }

    public DateTime CreatedAt { get; set; }
}
