/*
 * An exception that passes a caller-supplied message to its base class and carries nothing else.
 */
using System;

namespace MelviRix.Data.Provider
{
    public class DataAppendException : Exception
    {
        public DataAppendException(string message)
            : base(message)
        {
        }
    }
}
