namespace BoxFlow.Data;

/// <summary>Итог загрузки: сколько заказов на списании упало в док, сколько строк добавили.</summary>
public record WithdrawLoadResult(
    int Total,                 // заказов в статусе «на списании» за период
    int Added,                 // строк, добавленных в док
    int WithoutCode = 0,       // среди них — без кода ЧЗ
    DateTime? From = null,
    DateTime? To = null);
