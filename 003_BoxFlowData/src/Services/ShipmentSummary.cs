using BoxFlow.Core.Import;
using BoxFlow.Core.Models;
using BoxFlow.Data.Repositories;

namespace BoxFlow.Data.Services;

/// <summary>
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
