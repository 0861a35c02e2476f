namespace BoxFlow.Data;

using BoxFlow.Core.Models;

/// <summary>Строка списка поставок: счётчики посчитаны в БД (не гружу все товары списком).</summary>
public record ShipmentSummary(
    int Id, string Name, DateTime CreatedAt, ShipmentStatus Status,
    int BoxCount, int BoxesWithItems, int TotalItems);

/// <summary>Результат скана в поставке (см. FboShipmentService.ScanAsync).</summary>
public record ScanResult(ScanKind Kind, string Message, int? BoxId = null, string? ItemBarcode = null);
