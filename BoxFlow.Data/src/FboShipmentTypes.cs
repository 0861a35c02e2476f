namespace BoxFlow.Data;

using BoxFlow.Core.Models;

/// <summary>Результат скана в поставке (см. FboShipmentService.ScanAsync).</summary>
public record ScanResult(ScanKind Kind, string Message, int? BoxId = null, string? Barcode = null);

/// <summary>Товар для ручного добавления (поиск по артикулу) и его размеры.</summary>
public record ProductChoice(long NmId, string VendorCode, string Title, List<SizeChoice> Sizes);

public record SizeChoice(string TechSize, string Barcode);

/// <summary>Артикул, размер, название и фото штрихкода — для строк состава.</summary>
public record ProductInfo(string VendorCode, string TechSize, string Title, string? PhotoUrl);

/// <summary>Состав сейчас против выгруженного. <paramref name="Exported"/> — снимок выгрузки есть.</summary>
public record CompositionDiff(bool Exported, int ExportedTotal, int CurrentTotal, IReadOnlyList<string> Changes)
{
    public bool HasChanges => Exported && Changes.Count > 0;
}

/// <summary>Итог загрузки файла ШК коробов: привязано, добавлено коробов, лишних ШК, коробов без ШК.</summary>
public record BoxCodesImportResult(int Assigned, int Added, int Unused, int StillWithoutCode);
