/*
 * Defines three exception types with no members of their own, so callers can catch these
 * conditions by type. NotAvailableException and AlreadyFiskalizedException offer the usual empty,
 * message, and message-plus-inner constructors. RefundNeededException can only be created with a
 * message.
 */
using System;

namespace Brarovo.Front.Api.TallaRel.Exceptions
{
    public class NotAvailableException : Exception
    {
        public NotAvailableException(string message)
            : base(message)
        { }

        public NotAvailableException()
        { }

        public NotAvailableException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }

    public class RefundNeededException : Exception
    {
        public RefundNeededException(string msg) : base(msg)
        { }
    }

    public class AlreadyFiskalizedException : Exception
    {
        public AlreadyFiskalizedException(string message)
            : base(message)
        { }

        public AlreadyFiskalizedException()
        { }

        public AlreadyFiskalizedException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
