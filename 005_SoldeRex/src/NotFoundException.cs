/*
 * Exception raised when the sync API answers 404, so callers can handle a missing resource apart
 * from other failures.
 */
using System;

namespace SoldeRex
{
    public class NotFoundException : Exception
    {
        public NotFoundException()
        {
        }

        public NotFoundException(string message)
        : base(message)
        {
        }

        public NotFoundException(string message, Exception innerException)
        : base(message, innerException)
        {
        }
    }
}
