/*
 * Tells FBO and FBS shipments apart; a default-initialized value reads as Fbo.
 */
namespace BoxFlow.Core.Models;

public enum ShipmentType
{
    Fbo,
    Fbs,
}
