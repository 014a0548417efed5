/*
 * The message envelope: id, method, a JSON data object, status fields, pos_id, request_id, version
 * and error data. LogSenderProvider reads data, id and pos_id from it.
 */
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.TallaRel.Models
{
    public class Request
    {
        public string id { get; set; }
        public string method { get; set; }
        public JObject data { get; set; }
        public bool success { get; set; }
        public string description { get; set; }
        public string pos_id { get; set; }
        public string request_id { get; set; }
        public string version { get; set; }
        public string error_data { get; set; }
    }
}
