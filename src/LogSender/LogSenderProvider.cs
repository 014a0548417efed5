/*
 * Finds log files for one day in a fixed log folder, unpacks a past day's zip archive if needed,
 * and passes the files to every discovered log sender. Each public entry point checks its request
 * and builds a lazy sequence of stream factories with GetFilesStreamsToSend and
 * GetFilePathsToSend. It then hands that sequence to SendFilesToSenders, together with a callback
 * that either records a LogResponse or writes a log line. Senders are awaited one after another.
 * The call throws when senders exist but none of them succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.LogSender.Models;
using Brarovo.Front.Api.TallaRel.LogSender.Enums;
using System.Reflection;

namespace Brarovo.Front.Api.TallaRel.LogSender
{
    /// <summary>
    /// Провайдер для поиска файлов логов, распаковки архивных логов и их отправки
    /// </summary>
    internal static class LogSenderProvider
    {

        /// <summary>
        /// Built once, on first use of the class. Every class in this assembly that implements
        /// ILogFileSender is created through its parameterless constructor, and each of them
        /// receives every request.
        /// </summary>
        private static List<ILogFileSender> logFileSenders = Assembly.GetExecutingAssembly().GetTypes()
            .Where(x => typeof(ILogFileSender).IsAssignableFrom(x) && x.IsClass)
            .Select(x => (ILogFileSender)Activator.CreateInstance(x))
            .ToList() ?? new List<ILogFileSender>();

        /// <summary>
        /// A fixed folder under the current user's application-data directory. It is listed again
        /// on every enumeration of GetFilePathsToSend.
        /// </summary>
        private static string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "CashServer", "Logs");



        /// <summary>
        /// These fragments are matched with Contains, so any file whose name includes the fragment
        /// and ends with the right extension can be chosen.
        /// </summary>
        private const string PLUGIN_LOG_NAME = "TallaRel";
        private const string CASH_SERVER_LOG_NAME = "cash-server";
        private const string API_LOG_NAME = "api";
        private const string ERROR_LOG_NAME = "error";


        /// <summary>
        /// Отправляет файлы с логами по переданному запросу, результат каждой отправки добавляется в список ответов
        /// </summary>
        public static async Task SendLogFilesByRequest(Request request)
        {
            // The JSON data object is mapped onto the request model. Missing data gives null and
            // stops the call before any file is touched.
            GetLogFilesFromPluginRequestData requestData = request.data?.ToObject<GetLogFilesFromPluginRequestData>();
            if (requestData == null)
                throw new ArgumentException("Data in request is empty");

            // Captured once, so file selection compares against a single fixed day for the whole
            // call.
            var today = DateTime.Today;

            // The terminal's pos_id goes into the folder slot, and no storage options are passed
            // on this path.
            await SendFilesToSenders(
                GetFilesStreamsToSend(requestData, today),
                request.pos_id,
                request.id,
                requestData,
                null,
                (LogSendResult result) =>
                {
                    // Runs once per sender. If request.id is not a GUID, the constructor throws.
                    // SendFilesToSenders catches and logs that, so this result is lost but the
                    // remaining senders still run.
                    TallaRel.logs_responses.Add(new LogResponse(new Guid(request.id),
                        result.Success,
                        result.FileName,
                        result.FilePath,
                        null,
                        result.Data));
                });
        }

        /// <summary>
        /// Отправляет файлы с логами по удаленному запросу, результат каждой отправки пишется в лог
        /// </summary>
        public static async Task SendLogFilesByRemoteRequest(RemoteLogFilesRequest request)
        {
            if (request?.data == null)
                throw new ArgumentException("Data in request is empty");

            var today = DateTime.Today;

            await SendFilesToSenders(
                GetFilesStreamsToSend(request.data, today),
                request.folder,
                request.request_id,
                request.data,
                request.storage,
                (LogSendResult result) =>
                {
                    PluginContext.Log.Info($"get_logs remote: выгрузка по запросу {request.request_id} " +
                        $"{(result.Success ? "выполнена" : "не выполнена")}, " +
                        $"файл {result.FileName}, путь {result.FilePath}, {result.Data}");
                });
        }

        /// <summary>
        /// Yields a factory for each file instead of an open stream, so every sender opens and
        /// disposes its own stream. For a past day, only the first zip entry is used, and an
        /// archive with no entries is skipped. The archive stays open only while the enumerator
        /// rests on that item, so a caller must call the factory and finish reading before moving
        /// on.
        /// </summary>
        private static IEnumerable<(Func<Stream> stream, string fileName)> GetFilesStreamsToSend(GetLogFilesFromPluginRequestData requestData, DateTime today)
        {
            foreach (var fileToSend in GetFilePathsToSend(requestData, today))
            {
                if (fileToSend.unpackRequired)
                {
                    using (ZipArchive logZip = ZipFile.OpenRead(fileToSend.path))
                    {
                        ZipArchiveEntry logZipEntry = logZip.Entries.FirstOrDefault();
                        if (logZipEntry != null)
                        {
                            yield return (
                                stream: () => logZipEntry.Open(),
                                fileName: logZipEntry.Name);
                        }
                    }
                }
                else
                {
                    yield return (
                        stream: () => File.Open(fileToSend.path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
                        fileName: Path.GetFileName(fileToSend.path));
                }
            }
        }

        /// <summary>
        /// Makes the same selection as GetFilesStreamsToSend, but reads each file fully into a byte
        /// array up front. A file or entry that reads as zero bytes, or an archive with no entries,
        /// is not yielded.
        /// </summary>
        private static IEnumerable<(byte[] fileData, string fileName)> GetFilesDataToSend(GetLogFilesFromPluginRequestData requestData, DateTime today)
        {
            foreach (var fileToSend in GetFilePathsToSend(requestData, today))
            {
                byte[] fileData = null;
                string fileName = null;
                if (fileToSend.unpackRequired)
                {
                    using (ZipArchive logZip = ZipFile.OpenRead(fileToSend.path))
                    {
                        ZipArchiveEntry logZipEntry = logZip.Entries.FirstOrDefault();
                        if (logZipEntry != null)
                        {
                            fileName = logZipEntry.Name;
                            using (Stream stream = logZipEntry.Open())
                            {
                                using (MemoryStream mStream = new MemoryStream())
                                {
                                    stream.CopyTo(mStream);
                                    mStream.Seek(0, SeekOrigin.Begin);
                                    fileData = mStream.ToArray();
                                }
                            }
                        }
                    }
                }
                else
                {
                    fileName = Path.GetFileName(fileToSend.path);
                    using (var fileStream = File.Open(fileToSend.path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (MemoryStream mStream = new MemoryStream())
                        {
                            fileStream.CopyTo(mStream);
                            mStream.Seek(0, SeekOrigin.Begin);
                            fileData = mStream.ToArray();
                        }
                    }
                }
                
                if (fileData != null && fileData.Length > 0)
                {
                    yield return (
                        fileData: fileData,
						fileName: fileName);
                }
            }
        }

        /// <summary>
        /// A null result becomes a failure with a fixed message. Any exception other than
        /// FileNotFoundException becomes a failure carrying its message, returned together with the
        /// exception for logging. FileNotFoundException is rethrown, which ends the sender loop
        /// before the success count is checked.
        /// </summary>
        internal static async Task<(LogSendResult sendResult, Exception exception)> SendWithSender(Func<Task<LogSendResult>> send)
        {
            try
            {
                var result = await send();
                return (result ?? new LogSendResult(false, $"Отправитель логов не вернул результат"), null);
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (new LogSendResult(false, $"Ошибка при выгрузке логов: {ex.Message}"), ex);
            }
        }

        /// <summary>
        /// The same lazy sequence is passed to every sender. Each sender that enumerates it
        /// therefore lists the folder and opens the files again.
        /// </summary>
        private static async Task SendFilesToSenders(IEnumerable<(Func<Stream> stream, string fileName)> fs, string folder,
            string requestId, GetLogFilesFromPluginRequestData requestData, LogStorageOptions storage,
            Action<LogSendResult> onSent)
        {
            if (fs == null)
                throw new ArgumentNullException(nameof(fs));

            int senders = 0;
            int successSend = 0;
            foreach (var sender in logFileSenders)
            {
                senders++;
                var (sendResult, exception) = await SendWithSender(
                    () => sender.SendFilesByRequest(
                                fs, folder, requestId, requestData, storage));

                if (exception != null)
                    PluginContext.Log.Error($"Send log to '{sender.Name}'. Failed", exception);
                // A failing callback is logged and swallowed, so it cannot stop the remaining
                // senders or change the success count.
                try
                {
                    onSent(sendResult);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Send log to '{sender.Name}': result not delivered", ex);
                }

                PluginContext.Log.Info($"Send log to '{sender.Name}' {(sendResult.Success ? "Success" : "Failed")}. Description: {sendResult.Data ?? "<NULL>"}");
                if (sendResult.Success)
                    successSend++;
            }

            // With no senders, the method returns quietly. Example: 3 senders with 0 successes
            // throws "not sended by any of 3 senders", while 1 success out of 3 only logs 1/3.
            if (senders > 0)
            {
                PluginContext.Log.Info(
                    $"Log request with id '{requestId}' finished with {successSend}/{senders} success sends");

                if (successSend == 0)
                {
                    throw new ApplicationException(
                        $"Log file not sended by any of {senders} senders");
                }
            }
        }

        /// <summary>
        /// The byte-array variant of the loop. A sender that throws is logged and counted as
        /// attempted but not successful, and the same zero-success rule applies afterwards.
        /// </summary>
        private static async Task SendFilesToSenders(IEnumerable<(byte[] fileData, string fileName)> fs, string crmId,
            string requestId, GetLogFilesFromPluginRequestData requestData)
        {
            if (fs == null)
                throw new ArgumentNullException(nameof(fs));

            int senders = 0;
            int successSend = 0;
            foreach (var sender in logFileSenders)
            {
                LogSendResult sendResult = null;
                senders++;
                try
                {
                    sendResult = await sender.SendFilesByRequest(fs, crmId, requestId, requestData);
                    PluginContext.Log.Info($"Send log to '{sender.Name}' {(sendResult?.Success == true ? "Success" : "Failed")}. Description: {sendResult?.Data ?? "<NULL>"}");
                    if (sendResult.Success)
                        successSend++;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Send log to '{sender.Name}'. Failed", ex);
                    continue;
                }
            }

            if (senders > 0)
            {
                PluginContext.Log.Info($"Log request with id '{requestId}' finished with {successSend}/{senders} success sends");
                if (successSend == 0)
                {
                    throw new ApplicationException($"Log file not sended by any of {senders} senders");
                }
            }
        }

        /// <summary>
        /// Returns the first matching name in files; because the caller sorts newest first, this is
        /// the most recently written match. A name must contain fileName and end with extension,
        /// and must also start with prefix when one is given. Example: with prefix "yyyy-MM-dd-" of
        /// the requested day, fileName TallaRel and extension .zip, the newest archive of that day
        /// whose name contains TallaRel is chosen.
        /// </summary>
        private static bool TryGetLogFilePath(string[] files, string prefix, string fileName, string extension,
            out string logFilePath)
        {
            string path = null;

            if (string.IsNullOrEmpty(prefix))
                path = files.FirstOrDefault(x =>
                    Path.GetFileName(x).Contains(fileName) && Path.GetFileName(x).EndsWith(extension));
            else
                path = files.FirstOrDefault(x =>
                    Path.GetFileName(x).StartsWith(prefix) && Path.GetFileName(x).Contains(fileName) &&
                    Path.GetFileName(x).EndsWith(extension));

            logFilePath = path;
            if (path == null)
            {
                return false;
            }

            return true;
        }

        private static IEnumerable<(string path, bool unpackRequired)> GetFilePathsToSend(GetLogFilesFromPluginRequestData requestData, DateTime today)
        {
            // None falls back to the plugin's own log. Other values are tested as flags, so
            // several types can be combined.
            LogRequestTypes logType = requestData.logType == LogRequestTypes.None ? LogRequestTypes.Plugin : requestData.logType;
            List<string> logNames = requestData.logNames;

            // Sorted by last write time, newest first.
            String[] files = Directory.GetFiles(logFolder)
                .OrderByDescending(f => new FileInfo(f).LastWriteTime).ToArray();

            var date = requestData?.date?.Date ?? today;
            // Any day other than today, earlier or later, counts as archived. Names must then
            // start with that day as "yyyy-MM-dd-" and end in .zip, and each yielded path is
            // marked for unpacking.
            var isOldFile = date != today;

            var prefix = isOldFile ? date.ToString("yyyy-MM-dd") + "-" : null;
            var extension = isOldFile ? ".zip" : ".log";

            // Explicit log names take priority, and the type flags are ignored. Distinct drops
            // repeated names, but two different names can still match the same file and yield it
            // twice.
            if (logNames != null && logNames.Any())
            {
                foreach (var logName in logNames.Distinct())
                {
                    if (TryGetLogFilePath(files, prefix, logName, extension, out var logFilePath))
                        yield return (logFilePath, isOldFile);
                }
            }
            else
            {
                // Each selected type is looked up on its own, so a type with no matching file is
                // simply left out.
                if(logType.HasFlag(LogRequestTypes.Plugin))
                    if (TryGetLogFilePath(files, prefix, PLUGIN_LOG_NAME, extension, out var logFilePath))
                        yield return (logFilePath, isOldFile);

                if (logType.HasFlag(LogRequestTypes.CashServer))
                    if (TryGetLogFilePath(files, prefix, CASH_SERVER_LOG_NAME, extension, out var csLogFilePath))
                        yield return (csLogFilePath, isOldFile);

                // The extension is appended to the fragment, so a name must contain "api.log" (or
                // "api.zip" for a past day) as a whole, not just "api".
                if (logType.HasFlag(LogRequestTypes.Api))
                    if (TryGetLogFilePath(files, prefix, $"{API_LOG_NAME}{extension}", extension, out var apiLogFilePath))
                        yield return (apiLogFilePath, isOldFile);

                // With the prefix, a past day takes the newest file of that day containing error.zip.
                if (logType.HasFlag(LogRequestTypes.Error))
                    if (TryGetLogFilePath(files, prefix, $"{ERROR_LOG_NAME}{extension}", extension, out var errorLogFilePath))
                        yield return (errorLogFilePath, isOldFile);
            }
        }
    }
}
