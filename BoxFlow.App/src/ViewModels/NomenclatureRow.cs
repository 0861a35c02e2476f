/*
 * A display row of nomenclature data that can test itself against a text query.
 */
namespace BoxFlow.App.ViewModels;

/// <summary>Строка номенклатуры для отображения.</summary>
public record NomenclatureRow(
    string Barcode, string VendorCode, string TechSize,
    long NmId, string? Brand, string? Title,
    string? SubjectName, string? Color)
{
    /// <summary>
    /// Case-ignored substring test on barcode, vendor code, title, brand or the digits of NmId; a
    /// null title or brand does not match, and an empty query matches every row.
    /// </summary>
    public bool Matches(string q) =>
        Barcode.Contains(q, StringComparison.OrdinalIgnoreCase) ||
        VendorCode.Contains(q, StringComparison.OrdinalIgnoreCase) ||
        NmId.ToString().Contains(q) ||
        (Title?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
        (Brand?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false);
}
