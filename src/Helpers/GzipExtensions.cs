/*
 * Compresses a string as gzip over its UTF-8 bytes. The dispatcher uses it for every log block it
 * sends.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    public static class GzipExtensions
    {
        /// <summary>
        /// gzip of the UTF-8 bytes of the text.
        /// </summary>
        public static byte[] GzipCompress(this string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }
                // ToArray runs after the inner using has closed the gzip stream, which writes its
                // final data first.
                return output.ToArray();
            }
        }
    }
}
