/*
 * Lists shipment states, declared as Draft, Packing, Exported, Closed; the default is Draft.
 */
namespace BoxFlow.Core.Models;

public enum ShipmentStatus
{
    Draft,
    Packing,
    Exported,
    Closed,
}
