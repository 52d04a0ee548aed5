/*
 * Exception raised when the sync API answers 412, meaning synchronization is not enabled; it
 * offers the three standard exception constructors.
 */
using System;

namespace SoldeRex
{
    public class DisableSyncException : Exception
    {
        public DisableSyncException()
        {
        }

        public DisableSyncException(string message)
        : base(message)
        {
        }

        public DisableSyncException(string message, Exception innerException)
        : base(message, innerException)
        {
        }
    }
}
