using Brarovo.Front.Api.TallaRel.Helpers;

namespace Brarovo.Front.Api.TallaRel
{
    internal static class Program
    {
        /// <summary>
        /// The text packed for the log archive: gzip of its UTF-8 bytes, saved as .json.gz.
        /// </summary>
        public static byte[] EncryptJson(string json)
        {
            return (json ?? string.Empty).GzipCompress();
        }
    }
}
