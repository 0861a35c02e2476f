/*
 * Declares an immutable address record pairing a numeric id with a name, and an exception type
 * that takes a message and an optional inner cause.
 */
using System;

namespace BoxFlow.Core.Fias
{
    public record FiasAddress(long ObjectId, string Name);

    public class FiasException : Exception
    {
        public FiasException(string message, Exception? inner = null) : base(message, inner) { }
    }
}
