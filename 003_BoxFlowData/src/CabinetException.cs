using System;

namespace BoxFlow.Data
{
    /// <summary>
    /// Distinct type lets callers catch cabinet errors apart from others.
    /// </summary>
    public class CabinetException : Exception
    {
        public CabinetException(string message) : base(message) { }
    }
}
