using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.TallaRel
{
    public partial class Websocket
    {
        /// <summary>
        /// Copies the newest files of a log folder for get_logs: at most maxFiles, newest first by
        /// last write time. With detailed the subfolders count too and keep their relative paths;
        /// without it only the folder's own files are taken.
        /// </summary>
        private void CopyDirectoryFiltered(string source, string destination, bool detailed, int maxFiles)
        {
            var sourceFolder = new DirectoryInfo(source);
            var files = sourceFolder
                .GetFiles("*", detailed ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .OrderByDescending(x => x.LastWriteTimeUtc)
                .Take(maxFiles);
            foreach (var file in files)
            {
                var relativePath = file.FullName.Substring(sourceFolder.FullName.Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var target = Path.Combine(destination, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                file.CopyTo(target, true);
            }
        }
    }
}
