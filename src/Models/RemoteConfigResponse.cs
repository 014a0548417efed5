/*
 * Holds config as a raw JSON token, plus the names listed in not_applied.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.TallaRel.Models
{
    public class RemoteConfigResponse
    {
        public JToken config { get; set; }

        public List<string> not_applied { get; set; }
    }
}
