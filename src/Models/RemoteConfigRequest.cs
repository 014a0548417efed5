/*
 * Pairs a request id with the Config object it carries.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class RemoteConfigRequest
    {
        public string request_id { get; set; }

        public Config config { get; set; }
    }
}
