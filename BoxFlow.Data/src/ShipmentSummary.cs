using BoxFlow.Core.Models;

namespace BoxFlow.Data;

/// <summary>
/// Строка списка поставок: счётчики посчитаны в БД (не гружу все товары списком).
/// FilledBoxes counts a subset of Boxes; Items totals across all boxes of the shipment.
/// </summary>
public record ShipmentSummary(
    int Id,
    string Name,
    DateTime CreatedAt,
    ShipmentStatus Status,
    int Boxes,
    int FilledBoxes,
    int Items);
