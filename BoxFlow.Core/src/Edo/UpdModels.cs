using System.Collections.Generic;

namespace BoxFlow.Core.Edo;

/// <summary>
/// Минимальная модель строки УПД для печати этикетки короба.
/// </summary>
public record UpdLine(
    int Number,
    string Name,
    string? Barcode,
    string? Article,
    decimal Quantity,
    IReadOnlyList<string> Codes);

/// <summary>
/// ФИО и должность подписанта УПД.
/// </summary>
public record UpdSigner(
    string LastName,
    string FirstName,
    string? MiddleName,
    string Position);
