using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TallaRel.Exceptions;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;

namespace Brarovo.Front.Api.TallaRel
{
    /// <summary>
    /// The other tills of the group: the main till reaches them through the till's terminal
    /// operations, which every till answers with HandleTerminalOperation.
    /// </summary>
    public partial class Websocket
    {
        /// <summary>
        /// The operations every till registers for the main till (see HandleTerminalOperation).
        /// </summary>
        public static readonly string[] TerminalOperations = { "GetConfig", "SetConfig", "GetState" };

        /// <summary>
        /// Answers a terminal operation on this till. The argument and the answer are JSON: GetConfig
        /// gives RemoteConfigResponse with the settings, SetConfig takes RemoteConfigRequest and gives
        /// ApplyConfig's answer, GetState gives TerminalState. Exceptions go back to the calling till.
        /// </summary>
        public static string HandleTerminalOperation(string operationName, string argument)
        {
            PluginContext.Log.Info($"Операция {operationName} от главной кассы");
            switch (operationName)
            {
                case "GetConfig":
                    return JsonConvert.SerializeObject(new RemoteConfigResponse
                    {
                        config = GetCurrentConfig()
                    });
                case "SetConfig":
                {
                    var request = JsonConvert.DeserializeObject<RemoteConfigRequest>(argument);
                    PluginContext.Log.Info($"SetConfig по запросу {request.request_id}: {string.Join(", ", request.config?.DynamicKeys?.Keys ?? new List<string>())}");
                    return JsonConvert.SerializeObject(ApplyConfig(request.config));
                }
                case "GetState":
                    return JsonConvert.SerializeObject(GetTerminalState());
                default:
                    throw new NotSupportedException("Неизвестная операция " + operationName);
            }
        }

        /// <summary>
        /// The versions of this till, as GetState reports them.
        /// </summary>
        private static TerminalState GetTerminalState()
        {
            return new TerminalState
            {
                plugin_version = ThisAssembly.AssemblyInformationalVersion,
                iiko_front_version = PluginContext.Integration.GetHostVersion()
            };
        }

        /// <summary>
        /// The till of this till's group with that id. An id outside the group is reported like an
        /// unreachable till.
        /// </summary>
        private ITerminal FindTerminal(Guid terminalId)
        {
            var group = PluginContext.Operations.GetHostTerminalsGroup();
            var terminal = PluginContext.Operations.GetTerminalsGroupTerminals(group).FirstOrDefault(x => x.Id == terminalId);
            if (terminal == null)
                throw new TerminalNotAvailableException($"Касса {terminalId} не найдена в группе {group.Name}");
            return terminal;
        }

        /// <summary>
        /// Runs the operation on another till off the calling thread and reads its JSON answer as T
        /// (default for an empty answer). A till the host can't reach gives
        /// TerminalNotAvailableException.
        /// </summary>
        private async Task<T> CallTerminalOperation<T>(ITerminal terminal, string operationName, string argument)
        {
            string result;
            try
            {
                result = await Task.Run(() => PluginContext.Operations.CallTerminalOperation(terminal, operationName, argument));
            }
            catch (ExternalOperationCallingException ex)
            {
                throw new TerminalNotAvailableException($"Нет связи с кассой {terminal.Name} ({terminal.Id}): {ex.Message}", ex);
            }
            return string.IsNullOrEmpty(result) ? default(T) : JsonConvert.DeserializeObject<T>(result);
        }

        /// <summary>
        /// Fills online and the versions of each till: this till from its own state, the others
        /// through GetState, all at once. A till that doesn't answer is left offline. Never throws.
        /// </summary>
        private async Task FillTerminalStates(List<TerminalInfo> terminals, IReadOnlyList<ITerminal> groupTerminals)
        {
            try
            {
                var hostId = PluginContext.Operations.GetHostTerminal().Id;
                await Task.WhenAll(terminals.Select(async info =>
                {
                    try
                    {
                        var state = info.id == hostId
                            ? GetTerminalState()
                            : await CallTerminalOperation<TerminalState>(groupTerminals.First(x => x.Id == info.id), "GetState", "{}");
                        info.online = state != null;
                        info.plugin_version = state?.plugin_version;
                        info.iiko_front_version = state?.iiko_front_version;
                    }
                    catch (Exception ex)
                    {
                        info.online = false;
                        ErrorLog.Write($"get_terminals: касса {info.name} ({info.id}) не ответила", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                ErrorLog.Write("get_terminals: не удалось получить состояние касс", ex);
            }
        }
    }
}
