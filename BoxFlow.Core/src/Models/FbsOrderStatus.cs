/*
 * Lists FBS order states; a default-initialized value reads as New.
 */
namespace BoxFlow.Core.Models;

public enum FbsOrderStatus
{
    New,
    Assembly,
    Delivery,
    Cancelled,
}
