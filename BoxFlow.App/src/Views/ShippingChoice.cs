namespace BoxFlow.App.Views;

/// <summary>Выбранная отгрузка: пункт, тип, дата и накладная.</summary>
public record ShippingChoice(long PointId, string ShippingType, DateOnly Date, string WaybillUuid);
