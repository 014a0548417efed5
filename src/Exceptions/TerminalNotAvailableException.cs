using System;

namespace Brarovo.Front.Api.TallaRel.Exceptions
{
    /// <summary>
    /// Another till of the group can't be reached or doesn't know it.
    /// </summary>
    public class TerminalNotAvailableException : Exception
    {
        public TerminalNotAvailableException(string message)
            : base(message)
        {
        }

        public TerminalNotAvailableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
