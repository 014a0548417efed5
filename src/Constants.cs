namespace Brarovo.Front.Api.TallaRel
{
    /// <summary>
    /// Files of the plug-in in the till's working folder that get_logs adds to the archive when they exist.
    /// </summary>
    internal static class Constants
    {
        public const string model_file_name = "elsavia_model.json";
        public const string log_file_name = "elsavia.log";
        public const string loyalty_file_name = "elsavia_loyalty.json";
    }
}
