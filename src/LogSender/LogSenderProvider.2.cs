/*
 * Finds log files in a fixed folder and hands them, or a time-window slice of their text, to every
 * sender class found by reflection. SendLogFilesByRequest parses the request. GetFilePathsToSend
 * picks today's live .log files or a past day's dated .zip archives, and GetFilesStreamsToSend
 * turns them into lazy stream openers that each file sender receives. SendLogTextByRequest instead
 * builds one in-memory stream of the lines timestamped within an interval around a moment,
 * possibly spanning three daily files, and gives it to each text sender. The sender lists are
 * built once and shared by all calls, and a request fails only when every sender fails.
 */
using Base62;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.TallaRel.LogSender.Enums;
using Brarovo.Front.Api.TallaRel.LogSender.Helpers;
using Brarovo.Front.Api.TallaRel.LogSender.Senders.Text;
using Brarovo.Front.Api.TallaRel.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using LogSendResult = Brarovo.Front.Api.TallaRel.LogSender.Models.LogSendResult;
using GetLogFilesFromPluginRequestData = Brarovo.Front.Api.TallaRel.LogSender.Models.GetLogFilesFromPluginRequestData;
using GetLogTextFromPluginRequestData = Brarovo.Front.Api.TallaRel.LogSender.Models.GetLogTextFromPluginRequestData;

namespace Brarovo.Front.Api.TallaRel.LogSender
{
	internal static class LogSenderProvider
	{
		private const string PLUGIN_LOG_NAME = "TallaRel";
		private const string CASH_SERVER_LOG_NAME = "cash-server";
		private const string API_LOG_NAME = "api";
		private const string ERROR_LOG_NAME = "error";

		/// <summary>
		/// Every class in this assembly that implements ILogFileSender is instantiated once, on
		/// first use of this type, through a parameterless constructor, so adding such a class is
		/// enough for it to receive every file request.
		/// </summary>
		private static List<ILogFileSender> logFileSenders = Assembly.GetExecutingAssembly().GetTypes().Where(x => typeof(ILogFileSender).IsAssignableFrom(x) && x.IsClass).Select(x => (ILogFileSender)Activator.CreateInstance(x)).ToList() ?? new List<ILogFileSender>();
		/// <summary>
		/// Text senders are discovered the same way, through ILogTextSender.
		/// </summary>
		private static List<ILogTextSender> logTextSenders = Assembly.GetExecutingAssembly().GetTypes().Where(x => typeof(ILogTextSender).IsAssignableFrom(x) && x.IsClass).Select(x => (ILogTextSender)Activator.CreateInstance(x)).ToList() ?? new List<ILogTextSender>();

		/// <summary>
		/// All lookups scan only the top level of this folder, which sits under the current user's
		/// roaming application data directory.
		/// </summary>
		private static string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "CashServer", "Logs");

		public async static Task SendLogFilesByRequest(Request request)
		{
			// A missing data object ends the request with ArgumentException before any file is
			// touched.
			var requestData = request.data?.ToObject<GetLogFilesFromPluginRequestData>();
			if (requestData is null)
			{
				throw new ArgumentException("Data in request is empty");
			}

			// Captured once so that file selection compares the requested date against one fixed
			// day.
			DateTime today = DateTime.Today;

			// The sequence is lazy: nothing is opened here, and each sender that enumerates it
			// rescans the folder and reopens the files.
			await SendFilesToSenders(GetFilesStreamsToSend(requestData, today), request.pos_id, request.id, requestData);
		}

		/// <summary>
		/// Each archive yields only its first entry, and the zip stays open only until the consumer
		/// asks for the next item, so the returned opener must be used before then. Plain files are
		/// opened with FileShare.ReadWrite so that a log still being written can be read.
		/// </summary>
		private static IEnumerable<(Func<Stream> OpenStream, string Name)> GetFilesStreamsToSend(GetLogFilesFromPluginRequestData requestData, DateTime today)
		{
			foreach (var fileToSend in GetFilePathsToSend(requestData, today))
			{
				if (fileToSend.IsArchived)
				{
					using (ZipArchive logZip = ZipFile.OpenRead(fileToSend.FilePath))
					{
						ZipArchiveEntry logZipEntry = logZip.Entries.FirstOrDefault();
						if (logZipEntry is not null)
						{
							yield return (
								OpenStream: () => logZipEntry.Open(),
								Name: logZipEntry.Name);
						}
					}
				}
				else
				{
					yield return (
								OpenStream: () => File.Open(fileToSend.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
								Name: Path.GetFileName(fileToSend.FilePath));
				}
			}
		}
		/// <summary>
		/// Eager counterpart that reads each selected file, or the first zip entry, fully into a
		/// byte array. Files that read as empty and archives with no entries yield nothing.
		/// </summary>
		private static IEnumerable<(byte[] Data, string Name)> GetFilesDataToSend(GetLogFilesFromPluginRequestData requestData, DateTime today)
		{
			foreach (var fileToSend in GetFilePathsToSend(requestData, today))
			{
				byte[] buffer = null;
				string name = null;
				if (fileToSend.IsArchived)
				{
					using (ZipArchive logZip = ZipFile.OpenRead(fileToSend.FilePath))
					{
						ZipArchiveEntry logZipEntry = logZip.Entries.FirstOrDefault();
						if (logZipEntry is not null)
						{
							name = logZipEntry.Name;
							using (var stream = logZipEntry.Open())
							using (var ms = new MemoryStream())
							{
								stream.CopyTo(ms);
								ms.Seek(0, SeekOrigin.Begin);
								buffer = ms.ToArray();
							}
						}
					}
				}
				else
				{
					name = Path.GetFileName(fileToSend.FilePath);
					using (FileStream fs = File.Open(fileToSend.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					using (var ms = new MemoryStream())
					{
						fs.CopyTo(ms);
						ms.Seek(0, SeekOrigin.Begin);
						buffer = ms.ToArray();
					}
				}
				if (buffer is not null && buffer.Length > 0)
				{
					yield return (
						Data: buffer,
						Name: name);
				}
			}
		}

		/// <summary>
		/// Names from logNames are yielded first, then the built-in logs chosen by the logType
		/// flags, all resolved against one snapshot of the folder. A log asked for both ways is
		/// yielded twice.
		/// </summary>
		private static IEnumerable<(string FilePath, bool IsArchived)> GetFilePathsToSend(GetLogFilesFromPluginRequestData requestData, DateTime today)
		{
			// None is treated as a request for the plugin log alone.
			LogRequestTypes logType = requestData.logType == LogRequestTypes.None
				? LogRequestTypes.Plugin
				: requestData.logType;
			List<string> logNames = requestData.logNames;
			// Sorted newest-written first, so when several files match a name, the most recent one
			// wins.
			string[] files = Directory
				.GetFiles(logFolder)
				.OrderByDescending(f => new FileInfo(f).LastWriteTime)
				.ToArray();

			// A missing date means today, and the time of day is dropped so that only the calendar
			// day is compared.
			DateTime date = (requestData?.date ?? today).Date;
			bool isByDate = date != today;

			// For any other day, past or future, a name must start with that day's 'yyyy-MM-dd-'
			// and end in .zip. For today there is no prefix and the name must end in .log.
			string prefix = isByDate ? $"{date:yyyy-MM-dd}-" : null;
			string extension = isByDate ? ".zip" : ".log";
			if (logNames is not null && logNames.Any())
			{
				// Distinct keeps a name listed twice from being sent twice.
				foreach (string logName in logNames.Distinct())
				{
					if (TryGetLogFilePath(files, prefix, logName, extension, out string logFilePath))
					{
						yield return (FilePath: logFilePath, IsArchived: isByDate);
					}
				}
			}

			if (logType.HasFlag(LogRequestTypes.Plugin))
			{

				if (TryGetLogFilePath(files, prefix, PLUGIN_LOG_NAME, extension, out string pluginLogPath))
				{
					yield return (FilePath: pluginLogPath, IsArchived: isByDate);
				}
			}

			if (logType.HasFlag(LogRequestTypes.CashServer))
			{
				if (TryGetLogFilePath(files, prefix, CASH_SERVER_LOG_NAME, extension, out string cashServerLogPath))
				{
					yield return (FilePath: cashServerLogPath, IsArchived: isByDate);
				}
			}
			if (logType.HasFlag(LogRequestTypes.Api))
			{
				// Here the extension is part of the searched name. Today's file must contain
				// 'api.log', and another day's archive must contain 'api.zip' and end in .zip.
				if (TryGetLogFilePath(files, prefix, API_LOG_NAME + extension, extension, out string apiLogPath))
				{
					yield return (FilePath: apiLogPath, IsArchived: isByDate);
				}
			}
			if (logType.HasFlag(LogRequestTypes.Error))
			{
				// Matches the same way as the api log, with 'error.log' or 'error.zip' as the
				// required substring.
				if (TryGetLogFilePath(files, prefix, ERROR_LOG_NAME + extension, extension, out string errorLogPath))
				{
					yield return (FilePath: errorLogPath, IsArchived: isByDate);
				}
			}
		}

		/// <summary>
		/// Each sender gets the same lazy sequence in turn, so the files are read once per sender.
		/// A sender's exception is logged and counts as a failure, except FileNotFoundException,
		/// which stops the loop and propagates. Every returned result is recorded in
		/// TallaRel.logs_responses under the request id parsed as a Guid.
		/// </summary>
		private static async Task SendFilesToSenders(IEnumerable<(Func<Stream> OpenStream, string Name)> fs, string crmId, string requestId, GetLogFilesFromPluginRequestData requestData)
		{
			if (fs is null)
			{
				throw new ArgumentNullException(nameof(fs));
			}
			int senders = 0;
			int successSend = 0;
			foreach (var sender in logFileSenders)
			{
				++senders;
				LogSendResult result = null;
				try
				{
					result = await sender.SendFilesByRequest(fs, crmId, requestId, requestData);

					// new Guid throws FormatException for an id that is not a Guid, and the
					// general catch below then counts this sender as failed.
					TallaRel.logs_responses.Add(
					new LogResponse(
						new Guid(requestId),
						result.Success,
						result.FileName,
						result.FilePath,
						null,
						result.Data));

					PluginContext.Log.Info("Send log to '" + sender.Name + "' " + (result?.Success is true ? "Success" : "Failed") + ". Description: " + (result?.Data ?? "<NULL>"));

					if (result.Success)
					{
						++successSend;
					}
				}
				catch (FileNotFoundException)
				{
					throw;
				}
				catch (Exception exception)
				{
					PluginContext.Log.Error("Send log to '" + sender.Name + "'. Failed", exception);
				}
			}
			// With no senders discovered, the method returns quietly. Otherwise a total failure,
			// for example 0 of 2, throws so the caller sees the request as failed.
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
		/// Byte-array variant of the loop above, with the same counting and failure rule. No
		/// response is recorded, and every exception, FileNotFoundException included, is only
		/// logged.
		/// </summary>
		private static async Task SendFilesToSenders(IEnumerable<(byte[] Data, string Name)> fs, string crmId, string requestId, GetLogFilesFromPluginRequestData requestData)
		{
			if (fs is null)
			{
				throw new ArgumentNullException(nameof(fs));
			}
			int senders = 0;
			int successSend = 0;
			foreach (var sender in logFileSenders)
			{
				++senders;
				LogSendResult result = null;
				try
				{
					result = await sender.SendFilesByRequest(fs, crmId, requestId, requestData);

					PluginContext.Log.Info("Send log to '" + sender.Name + "' " + (result?.Success is true ? "Success" : "Failed") + ". Description: " + (result?.Data ?? "<NULL>"));

					if (result.Success)
					{
						++successSend;
					}
				}
				catch (Exception exception)
				{
					PluginContext.Log.Error("Send log to '" + sender.Name + "'. Failed", exception);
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

		public async static Task SendLogTextByRequest(Request request)
		{
			var requestData = request.data?.ToObject<GetLogTextFromPluginRequestData>();
			if (requestData is null)
			{
				throw new ArgumentException("Data in request is empty");
			}
			// The whole stream is built before any sender runs and is disposed once all of them
			// have finished.
			using (MemoryStream streamToSend = await GetTextStreamToSend(requestData))
			{
				await SendLogTextToSendersByRequest(streamToSend, request.pos_id, request.id, requestData);
			}
		}

		private static async Task SendLogTextToSendersByRequest(MemoryStream stream, string crmId, string requestId, GetLogTextFromPluginRequestData requestData)
		{
			if (stream is null)
			{
				throw new ArgumentNullException(nameof(stream));
			}
			int senders = 0;
			int successSend = 0;
			foreach (var sender in logTextSenders)
			{
				++senders;
				LogSendResult result = null;
				try
				{
					// A previous sender leaves the position at the end, and without this reset the
					// next sender would read no data.
					stream.Position = 0;
					result = await sender.SendTextByRequest(stream, requestId, requestData);

					PluginContext.Log.Info("Send log to '" + sender.Name + "' " + (result?.Success is true ? "Success" : "Failed") + ". Description: " + (result?.Data ?? "<NULL>"));

					if (result.Success)
					{
						++successSend;
					}
				}
				catch (Exception exception)
				{
					PluginContext.Log.Error("Send log to '" + sender.Name + "'. Failed", exception);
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
		/// Collects the lines within interval minutes either side of datetime from the named log,
		/// which defaults to the plugin log, across the days that window touches. Today is read
		/// from the live .log file and other days from their dated .zip archive. windowIsOpen
		/// carries over from one day's file to the next, so untimestamped continuation lines at the
		/// start of the next file are kept.
		/// </summary>
		private static async Task<MemoryStream> GetTextStreamToSend(GetLogTextFromPluginRequestData requestData)
		{
			DateTime today = DateTime.Today;
			string logName = requestData.logName ?? PLUGIN_LOG_NAME;
			string[] files = Directory.GetFiles(logFolder);
			// With datetime 00:10 and interval 30, the window runs from 23:40 of the previous day
			// to 00:40, so two daily files are read.
			DateTime minDateTime = requestData.datetime.AddMinutes(-requestData.interval);
			DateTime maxDateTime = requestData.datetime.AddMinutes(requestData.interval);

			MemoryStream memoryStream = new MemoryStream();
			bool windowIsOpen = false;
			foreach (DateTime requestedLogDate in GetRequestedLogTextDates(requestData.datetime, minDateTime, maxDateTime))
			{
				string datePrefix = requestedLogDate == today ? string.Empty : requestedLogDate.ToString("yyyy-MM-dd") + "-";
				bool isArchived = requestedLogDate != today;
				string extension = isArchived ? ".zip" : ".log";
				// A day whose file is missing is skipped and leaves windowIsOpen as it was.
				if (TryGetLogFilePath(files, datePrefix, logName, extension, out string pathToFile))
				{
					windowIsOpen = await AppendFileLogTextToStream(
						logFilePath: pathToFile,
						isArchive: isArchived,
						minTimestamp: minDateTime,
						maxTimestamp: maxDateTime,
						targetStream: memoryStream,
						windowIsOpen: windowIsOpen);
				}
			}
			// Rewound so that readers start at the first copied line.
			memoryStream.Position = 0;
			return memoryStream;
		}

		/// <summary>
		/// Yields days in ascending order, each once: the window's first day if it is earlier, the
		/// requested day, then the last day if it is later. Days strictly between the first and
		/// last day are not returned.
		/// </summary>
		private static IEnumerable<DateTime> GetRequestedLogTextDates(DateTime requestedDateTime, DateTime minDateTime, DateTime maxDateTime)
		{
			DateTime requestedDate = requestedDateTime.Date;
			DateTime minDate = minDateTime.Date;
			DateTime maxDate = maxDateTime.Date;

			if (minDate < requestedDate)
			{
				yield return minDate;
			}

			yield return requestedDate;

			if (maxDate > requestedDate)
			{
				yield return maxDate.Date;
			}
		}

		/// <summary>
		/// Only the first entry of an archive is read, and an archive with no entries leaves the
		/// window state unchanged.
		/// </summary>
		private static async Task<bool> AppendFileLogTextToStream(string logFilePath, bool isArchive, DateTime minTimestamp, DateTime maxTimestamp, MemoryStream targetStream, bool windowIsOpen)
		{
			if (targetStream is null)
			{
				throw new ArgumentNullException(nameof(targetStream));
			}

			if (isArchive)
			{
				using (ZipArchive logZip = ZipFile.OpenRead(logFilePath))
				{
					ZipArchiveEntry logZipEntry = logZip.Entries.FirstOrDefault();
					if (logZipEntry is not null)
					{
						using (Stream zipStream = logZipEntry.Open())
						{
							windowIsOpen = await CopyLogLinesWithCheckTimestamp(zipStream, targetStream, minTimestamp, maxTimestamp, windowIsOpen);
						}
					}
				}
			}
			else
			{
				using (FileStream fs = File.Open(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					windowIsOpen = await CopyLogLinesWithCheckTimestamp(fs, targetStream, minTimestamp, maxTimestamp, windowIsOpen);
				}
			}

			return windowIsOpen;
		}

		/// <summary>
		/// Copies lines in order and returns whether the window is still open at the end. A
		/// timestamped line before minTimestamp is dropped, and one inside the window is written
		/// and opens the window. The first line after maxTimestamp closes the window and stops
		/// reading this file. An untimestamped line is dropped while the window is closed. While it
		/// is open, its null timestamp fails both comparisons, so it is written and multi-line
		/// entries stay together.
		/// </summary>
		private static async Task<bool> CopyLogLinesWithCheckTimestamp(Stream source, Stream target, DateTime minTimestamp, DateTime maxTimestamp, bool windowIsOpen)
		{
			if (source is null)
			{
				throw new ArgumentNullException(nameof(source));
			}
			if (target is null)
			{
				throw new ArgumentNullException(nameof(target));
			}

			using (StreamReader streamReader = new StreamReader(source))
			using (StreamWriter streamWriter = new StreamWriter(target, System.Text.Encoding.UTF8, 1024, true))
			{
				string line = null;
				while ((line = await streamReader.ReadLineAsync()) is not null)
				{
					if (!LogTextLineParser.TryGetTimestamp(line, out DateTime? timestamp) && !windowIsOpen)
					{
						continue;
					}

					if (timestamp > maxTimestamp)
					{
						windowIsOpen = false;
						break;
					}

					if (!(timestamp < minTimestamp))
					{
						windowIsOpen = true;
						await streamWriter.WriteLineAsync(line);
					}
				}
			}

			return windowIsOpen;
		}

		/// <summary>
		/// Matches on the file name alone, as a substring test. With no prefix, any name containing
		/// fileName and ending in extension qualifies; for example, 'TallaRel.log' matches
		/// 'TallaRel' and '.log'. The first match in array order is returned, so that order decides
		/// between similar names.
		/// </summary>
		private static bool TryGetLogFilePath(string[] files, string prefix, string fileName, string extension, out string logFilePath)
		{
			string path = null;
			if (string.IsNullOrEmpty(prefix))
			{
				path = files.FirstOrDefault(x =>
				{
					string fName = Path.GetFileName(x);
					return fName.Contains(fileName) && fName.EndsWith(extension);
				});
			}
			else
			{
				path = files.FirstOrDefault(x =>
				{
					string fName = Path.GetFileName(x);
					return fName.StartsWith(prefix) && fName.Contains(fileName) && fName.EndsWith(extension);
				});
			}
			logFilePath = path;
			return path is not null;
		}
	}
}
