/*
 * Read-only view records for supplies and orders, with flags derived from their positional values.
 */
using BoxFlow.Core.Models;
namespace BoxFlow.Data;

public record FbsSupplyView(int Id, string WbSupplyId, string Name, string WarehouseName, int CargoType,
                            DateTime CreatedAt, DateTime? DeliveredAt, int Orders, int Collected, long WarehouseId = 0, bool CreatedInWb = false)
{
    /// <summary>
    /// True only when there is at least one order and every order is collected; for example, Orders
    /// 0 and Collected 0 give false, while Orders 3 and Collected 3 give true.
    /// </summary>
    public bool AllCollected => Orders > 0 && Collected == Orders;
}

public partial record FbsOrderView(long Id, FbsOrderStatus Status, int? SupplyId, string Article, string TechSize,
                           string Title, string PhotoUrl, string Barcode, string WarehouseName, int CargoType,
                           DateTime CreatedAt, long Price, bool NeedsSgtin, bool AllowsSgtin, string? Sgtin,
                           DateTime? CollectedAt, string? StickerNumber, string? WbStatus, string? Comment,
                           bool IsZeroOrder)
{
    /// <summary>
    /// Empty by default when an initializer does not set it.
    /// </summary>
    public IReadOnlyList<string> AllBarcodes { get; init; } = Array.Empty<string>();
    public string Address { get; init; } = "";          // место товара на складе
    public string OtherAddresses { get; init; } = "";   // другие места этого товара

    /// <summary>
    /// Judged only by CollectedAt having a value, independent of Status.
    /// </summary>
    public bool IsCollected => CollectedAt != null;
}
