namespace Brarovo.Front.Api.TallaRel.Models
{
    /// <summary>
    /// A message the plug-in sends on its own: request_id and version are copied from the service's
    /// request it belongs to.
    /// </summary>
    public class StandartRequest
    {
        public string method { get; set; }
        public string id { get; set; }
        public string request_id { get; set; }
        public object data { get; set; }
        public bool success { get; set; }
        public string version { get; set; }
        public string description { get; set; }
        public string message { get; set; }
        public string details { get; set; }
    }
}
