using System.Linq;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    public static class WebSocketMessageHelper
    {
        /// <summary>
        /// Error codes of failures that may pass by themselves: a retry of the request must run again, so
        /// their answers are not stored.
        /// </summary>
        private static readonly string[] TransientErrorCodes =
        {
            "OrderBlocked", "PrepaymentBlocked", "UnknownError", "TIMEOUT", "TerminalNotAvailable",
            "CashRegisterSessionIsClosed", "FnNotAvailable", "CurrencyNotFound", "LoyaltyError", "Error"
        };

        public static bool CanCacheResponse(string errorCode)
        {
            return !TransientErrorCodes.Contains(errorCode);
        }
    }
}
