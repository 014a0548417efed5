/*
 * A log sender named DashboardService, with an archive-name format that takes the request id and
 * one further value.
 */
using Brarovo.Front.Api.TallaRel.LogSender.Models;

namespace Brarovo.Front.Api.TallaRel.LogSender.Senders
{
    internal class DashboardServiceLogSenderBase : ILogSender
    {
        protected const string STRING_FORMAT_ARCHIVE_NAME = "Logs_from_RequestId:{0}_{1}";

        public string Name => "DashboardService";
    }
}
