/*
 * Carries one operation's fields as an immutable positional record compared by value.
 */
using System;

namespace BoxFlow.Core.Wb;

/// <summary>
/// SaleDate and both fiscal fields are nullable, so they can be absent.
/// </summary>
public record WbExciseOperation(
    string Srid,
    string Code,
    long NmId,
    string Barcode,
    decimal Price,
    string Currency,
    bool IsReturn,
    DateTime? SaleDate,
    long? FiscalDocNumber,
    string? FiscalDriveNumber,
    string Country);
