/*
 * Contract for senders that deliver log files for a request, given either stream factories or byte
 * arrays, each paired with a string, plus crmId and requestId.
 */
using Brarovo.Front.Api.TallaRel.LogSender.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.TallaRel.LogSender
{
    internal interface ILogFileSender : ILogSender
    {
        Task<LogSendResult> SendFilesByRequest(IEnumerable<(Func<Stream>, string)> streams, string crmId, string requestId, GetLogFilesFromPluginRequestData requestData);
        Task<LogSendResult> SendFilesByRequest(IEnumerable<(byte[], string)> files, string crmId, string requestId, GetLogFilesFromPluginRequestData requestData);
    }
}
