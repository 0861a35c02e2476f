/*
 * Holds product cards with their size barcodes for each cabinet, plus a helper that filters
 * barcode rows. WithoutGtinDuplicates drops a row whose barcode Gtin.IsCardGtin recognises when
 * the same NmId and size also has a barcode it does not recognise.
 */
namespace BoxFlow.Core.Models;

public class Product
{
    public long NmId { get; set; }
    public int CabinetId { get; set; }

    public string VendorCode { get; set; } = "";
    public string Title { get; set; } = "";
    public string Brand { get; set; } = "";
    public string SubjectName { get; set; } = "";
    public string Color { get; set; } = "";
    public string PhotoUrl { get; set; } = "";

    /// <summary>JSON: характеристики карточки.</summary>
    public string CharacteristicsJson { get; set; } = "";

    public DateTime UpdatedAt { get; set; }

    public List<ProductBarcode> Barcodes { get; set; } = [];
}

/// <summary>Штрихкод карточки с размером.</summary>
public class ProductBarcode
{
    public int    CabinetId { get; set; }
    public long   NmId      { get; set; }
    public Product? Product { get; set; }
    public string Barcode   { get; set; } = "";
    public string TechSize  { get; set; } = "";
}

public static class SizeBarcodes
{
    /// <summary>
    /// Убирает карточные GTIN, если у того же товара и размера есть другой
    /// штрихкод.
    /// </summary>
    public static List<T> WithoutGtinDuplicates<T>(
        this IEnumerable<T> rows, Func<T, long> nmId, Func<T, string> size, Func<T, string> barcode)
    {
        // Materialises the input once, because the rows are enumerated twice: once to build the
        // set and once to filter.
        var all = rows.ToList();
        // Collects every (nmId, size) pair that has at least one non-card barcode. Example: for
        // rows (1,"M","A"), (1,"M",card) and (2,"L",card), the set is {(1,"M")}.
        var hasOther = all
            .Where(r => !ChestnyZnak.Gtin.IsCardGtin(barcode(r)))
            .Select(r => (nmId(r), size(r)))
            .ToHashSet();
        // Non-card rows always pass, and card rows pass only when their pair has no other barcode,
        // so the example keeps "A" and (2,"L",card). Input order is preserved.
        return all
            .Where(r => !ChestnyZnak.Gtin.IsCardGtin(barcode(r))
                        || !hasOther.Contains((nmId(r), size(r))))
            .ToList();
    }
}
