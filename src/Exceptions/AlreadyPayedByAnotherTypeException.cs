/*
 * Exception that carries only the message passed to its constructor.
 */
using System;

namespace Brarovo.Front.Api.TallaRel.Exceptions
{
    public class AlreadyPayedByAnotherTypeException : Exception
    {
        public AlreadyPayedByAnotherTypeException(string msg)
            : base(msg)
        {
        }
    }
}
