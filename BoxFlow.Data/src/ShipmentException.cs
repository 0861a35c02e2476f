/*
 * Exception carrying only a caller-supplied message, passed unchanged to the base Exception.
 */
using BoxFlow.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace BoxFlow.Data;

public class ShipmentException : Exception
{
    public ShipmentException(string message) : base(message) { }
}
