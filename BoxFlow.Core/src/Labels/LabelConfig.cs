using System.Text.Json;
using System.Text.Json.Serialization;

namespace BoxFlow.Core.Labels;

/// <summary>
/// Values are implicit by position, so reordering or inserting members shifts the numbers of any
/// alignment already saved.
/// </summary>
public enum LabelAlign
{
    Left,
    Center,
    Right,
}

public enum LabelVAlign
{
    Top,
    Center,
    Bottom,
}

/// <summary>
/// New kinds belong at the end, because numbers come from declaration order.
/// </summary>
public enum LabelElementKind
{
    Text,
    Barcode,
    Box,
    Image,
    Marking,
}

/// <summary>
/// Формат штрихкода на этикетке. Хранится в макете по имени; Auto — EAN-13, если штрихкод
/// им кодируется, иначе Code-128 — стоит первым как значение старых макетов.
/// </summary>
public enum BarcodeFormat
{
    Auto,
    Ean13,
    Code128,
}
