/*
 * Defines enums classifying scan events and the source of a GTIN.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BoxFlow.Data;

public enum ScanKind
{
    BoxSelected,
    ItemAdded,
    Error,
}

public enum GtinSource
{
    Manual,
    Card,
    Codes,
}
