/*
 * Lists marking order states; a default-initialized value reads as Pending.
 */
namespace BoxFlow.Core.Models;

public enum MarkingOrderStatus
{
    Pending,
    Done,
    Rejected,
    Closed,
}
