using BoxFlow.Core.Labels;

namespace BoxFlow.App.Labels;

/// <summary>
/// Одна партия для печати: данные этикетки, количество и
/// привязка к заказам (необязательная).
/// </summary>
/// <param name="OrderIds">Null — разовая печать без привязки к заказу.</param>
public record LabelPrintItem(
    ProductLabelData Data,
    int Qty,
    IReadOnlyList<long>? OrderIds = null);
