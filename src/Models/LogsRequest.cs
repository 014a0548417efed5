namespace Brarovo.Front.Api.TallaRel.Models
{
    /// <summary>
    /// One block of a log upload.
    /// </summary>
    public class LogsRequest : StandartRequest
    {
        public bool is_long_running { get; set; }
    }
}
