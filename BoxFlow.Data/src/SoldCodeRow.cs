using System.Security.Cryptography;
using BoxFlow.Core;
using BoxFlow.Core.Models;

namespace BoxFlow.Data;

/// <summary>Строка сводки — резерв ожидает списания и его фактический статус.</summary>
public record SoldCodeRow(
    int Id,
    long? OrderId,
    DateTime? OrderDate,   // дата оформления заказа
    DateTime? SaleDate,    // дата продажи
    string Article,
    string Size,
    string Title,
    string Barcode,
    long NmId,
    string Cis,
    decimal Price,
    long? FiscalDocNumber,
    string CzStatus,
    SoldCodeState State,
    string StateText,
    string? ProductGroup = null)  // группа товара
{
    /// <summary>
    /// Shows the fiscal document number with the sale date as dd.MM.yyyy; if the sale date is null,
    /// the text after "от" is empty. If there is no fiscal number, shows "нет".
    /// </summary>
    public string Receipt => FiscalDocNumber is { } n ? $"{n} от {SaleDate:dd.MM.yyyy}" : "нет";
}
