/*
 * Plain property bags for a remote log-files request (id, folder, plugin request data and storage
 * endpoint with keys), plus a response saying whether it was accepted and why.
 */
namespace Brarovo.Front.Api.TallaRel.LogSender.Models
{
    public class LogStorageOptions
    {
        public string service_url { get; set; }
        public string bucket { get; set; }
        public string access_key { get; set; }
        public string secret_key { get; set; }
    }

    public class RemoteLogFilesRequest
    {
        public string request_id { get; set; }
        public string folder { get; set; }
        public GetLogFilesFromPluginRequestData data { get; set; }
        public LogStorageOptions storage { get; set; }
    }

    public class RemoteLogFilesResponse
    {
        public bool accepted { get; set; }
        public string description { get; set; }
    }
}
