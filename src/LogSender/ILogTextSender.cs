/*
 * Contract for senders that deliver log text for a request, taking either a string or a
 * MemoryStream, with the result returned asynchronously.
 */
using Brarovo.Front.Api.TallaRel.LogSender.Models;
using System.IO;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.TallaRel.LogSender
{
    internal interface ILogTextSender : ILogSender
    {
        Task<LogSendResult> SendTextByRequest(string text, string requestId, GetLogTextFromPluginRequestData requestData);
        Task<LogSendResult> SendTextByRequest(MemoryStream text, string requestId, GetLogTextFromPluginRequestData requestData);
    }
}
