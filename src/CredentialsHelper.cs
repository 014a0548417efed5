using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.TallaRel.Helpers;

namespace Brarovo.Front.Api.TallaRel
{
    /// <summary>
    /// Credentials for the operations the plug-in runs on the till: the till user whose pin is configured
    /// (SettingsSecretWrapper.Pin), unless a pin is given.
    /// </summary>
    public static class CredentialsHelper
    {
        /// <summary>
        /// manuallyCreateChequeForPrepay marks the calls that print the cheque before payment; they run under
        /// the same user.
        /// </summary>
        public static ICredentials GetCredentials(string pin = null, bool manuallyCreateChequeForPrepay = false)
        {
            return PluginContext.Operations.AuthenticateByPin(pin ?? SettingsSecretWrapper.Pin);
        }
    }
}
