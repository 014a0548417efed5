using System;
using System.IO;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    public static class PluginConfigurationHelper
    {
        /// <summary>
        /// The till's data folder (logs, pin-api-server, checks-config, __data__) in the user's roaming data,
        /// the one whose Logs folder the log senders read.
        /// </summary>
        public static string GetPluginConfigDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "CashServer");
        }
    }
}
