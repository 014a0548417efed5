using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.TallaRel.Models;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// The other tills of the group as the service names them, and what may be written to the log about
    /// them.
    /// </summary>
    public static class RemoteTerminalHelper
    {
        /// <summary>
        /// Settings whose values are replaced by *** before a message is logged.
        /// </summary>
        private static readonly Regex SecretValues = new Regex(
            "\"(token|pin|api_key|cloud_api_key|access_key_store|secret_key_store)\"\\s*:\\s*(\"(?:[^\"\\\\]|\\\\.)*\"|[^,}\\]\\s]+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// The till named by data.terminal_id, or null when the request names none or the value is no id.
        /// </summary>
        public static Guid? ParseTerminalId(JObject data)
        {
            var value = data?["terminal_id"]?.ToString();
            return Guid.TryParse(value, out var terminalId) ? terminalId : (Guid?)null;
        }

        public static bool IsRemoteTerminal(Guid? terminalId, Guid hostTerminalId)
        {
            return terminalId.HasValue && terminalId.Value != hostTerminalId;
        }

        public static string MaskSecrets(string json)
        {
            return json == null ? null : SecretValues.Replace(json, m => "\"" + m.Groups[1].Value + "\":\"***\"");
        }

        /// <summary>
        /// One entry per till; online and the versions are filled in later.
        /// </summary>
        public static List<TerminalInfo> BuildTerminalList(IEnumerable<(Guid Id, string Name)> terminals, Guid? mainTerminalId)
        {
            return terminals.Select(x => new TerminalInfo
            {
                id = x.Id,
                name = x.Name,
                is_main = x.Id == mainTerminalId
            }).ToList();
        }
    }
}
