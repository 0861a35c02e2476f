using System;

namespace BoxFlow.Data
{
    /// <summary>
    /// Distinct type lets callers catch cabinet errors apart from others.
    /// Its message is meant to be shown to the user as written.
    /// </summary>
    public class CabinetException : Exception
    {
        public CabinetException(string message) : base(message) { }
    }
}
