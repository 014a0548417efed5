using System;

namespace Brarovo.Front.Api.TallaRel.Exceptions
{
    /// <summary>
    /// The payment could not be made now (busy cash register, order changed meanwhile); the service may
    /// retry the same request.
    /// </summary>
    public class PaymentRetryLaterException : Exception
    {
        public PaymentRetryLaterException(string message)
            : base(message)
        {
        }
    }
}
