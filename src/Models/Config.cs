using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.TallaRel.Models
{
    /// <summary>
    /// Settings sent by the service: every key of the JSON object lands in DynamicKeys and is written back
    /// the same way.
    /// </summary>
    public class Config
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> DynamicKeys { get; set; }
    }
}
