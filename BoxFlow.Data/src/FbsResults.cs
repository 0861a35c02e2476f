/*
 * Immutable positional records carry FBS warehouse, refresh and assembly results; record equality
 * compares the list fields by reference.
 */
using System.Collections.Generic;

namespace BoxFlow.Data;

public record FbsWarehouseView(long Id, string Name);
public record FbsRefreshResult(int NewTotal, int NewAdded, List<FbsOrderView> CancelledInAssembly, int ConfirmedOutside);
/// <summary>
/// Callers may omit NotInTarget, which then defaults to zero.
/// </summary>
public record FbsAssemblyResult(int Moved, List<string> Supplies, int NotInTarget = 0);
