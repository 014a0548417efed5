// Stand-in for the till program's API: the exceptions the till throws.
using System;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>The entity is open for editing elsewhere (a locked order or reserve).</summary>
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    /// <summary>The entity was changed by someone else while the operation ran.</summary>
    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    public class EntityUsingException : Exception
    {
        public EntityUsingException(string message) : base(message) { }
    }

    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    /// <summary>A rule of the till forbids the operation, e.g. "Cafe session is closed".</summary>
    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }

    public class CafeSessionException : Exception
    {
        public CafeSessionException(string message) : base(message) { }
    }

    public enum PaymentActionFailedExceptionReason { CashRegisterError, PaymentSystemError, Other }

    /// <summary>A payment or fiscal operation failed on the cash register or in a payment processor.</summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, string details = null, PaymentActionFailedExceptionReason? reason = null, Exception innerException = null)
            : base(message, innerException)
        {
            Details = details;
            Reason = reason;
        }

        public string Details { get; }
        public PaymentActionFailedExceptionReason? Reason { get; }
    }

    /// <summary>A payment processor refused the order before its payment was processed.</summary>
    public class BeforeProceedOrderPaymentOperationException : Exception
    {
        public BeforeProceedOrderPaymentOperationException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    /// <summary>The payment processor cancelled the payment; the till shows the message.</summary>
    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException(string message, bool showMessage) : base(message)
        {
            ShowMessage = showMessage;
        }

        public bool ShowMessage { get; }
    }

    /// <summary>An operation of another plug-in or of another terminal could not be called.</summary>
    public class ExternalOperationCallingException : Exception
    {
        public ExternalOperationCallingException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}
