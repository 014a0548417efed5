/*
 * An exception type with no state of its own; its three constructors pass the message and inner
 * exception to Exception.
 */
using System;

namespace Brarovo.Front.Api.TallaRel.Exceptions
{
    public class NotAvaibleException : Exception
    {
        public NotAvaibleException(string message) : base(message) { }

        public NotAvaibleException()
        {
        }

        public NotAvaibleException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
