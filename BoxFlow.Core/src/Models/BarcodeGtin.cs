/*
 * Stores a per-cabinet GTIN override for a barcode, with its GtinKind, a manual-entry flag and the
 * time of the last update.
 */
using BoxFlow.Core.ChestnyZnak;

namespace BoxFlow.Core.Models;

/// <summary>Переопределение GTIN для штрихкода.</summary>
public class BarcodeGtin
{
    public int    CabinetId { get; set; }
    public string Barcode   { get; set; } = "";
    public string Gtin      { get; set; } = "";
    public GtinKind Kind    { get; set; }
    public bool   IsManual  { get; set; }
    public DateTime UpdatedAt { get; set; }
}
