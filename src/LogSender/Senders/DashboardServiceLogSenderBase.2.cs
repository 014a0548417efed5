/*
 * Supplies the sender name shown in the provider's log messages and an archive-name format string
 * with two placeholders for subclasses.
 */
using Base62;
using Newtonsoft.Json;
using Brarovo.Front.Api.TallaRel.LogSender.Helpers;
using Brarovo.Front.Api.TallaRel.LogSender.Models;
using System.IO.Compression;
using System.Net.Http;

namespace Brarovo.Front.Api.TallaRel.LogSender.Senders
{
	internal class DashboardServiceLogSenderBase : ILogSender
	{
		protected const string STRING_FORMAT_ARCHIVE_NAME = "Logs_from_RequestId:{0}_{1}";

		public string Name => "DashboardService";
	}
}
