using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BoxFlow.Data;

/// <summary>
/// Members take numbers by declaration order, so under EF Core's default integer mapping,
/// reordering changes stored meanings.
/// </summary>
public enum SoldCodeState
{
    ToWithdraw,
    Sent,
    Withdrawn,
    AlreadyRetired,
    NotOwner,
    NotInCirculation,
    NotChecked,
    NoSaleDate,
    Return,
}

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
