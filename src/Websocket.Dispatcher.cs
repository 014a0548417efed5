/*
 * Answers each JSON message from the service: handle parses a Request, replays the stored Response
 * when its id was answered before, and otherwise runs the case for its method. A Response starts
 * as a success, and the cases mark failures. The cacheResult and successSend flags decide whether
 * it is stored in hash and whether it is sent. Replies to the plugin's own requests only complete
 * waits held in shared collections, and long jobs run in background tasks that send later. Nested
 * catches map exceptions to error codes, and one finally block serializes, stores, sends and then
 * starts any requested config fetch.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.TallaRel.Clients;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.TallaRel.Exceptions;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Properties;
using PluginSettings = Brarovo.Front.Api.TallaRel.Properties.Settings;
using Task = System.Threading.Tasks.Task;

namespace Brarovo.Front.Api.TallaRel
{
    public partial class Websocket : IDisposable
    {
        /// <summary>
        /// Runs once for every text message. It never throws to its caller, because the outermost
        /// catch logs whatever escapes and nothing more. Several messages may be in this method at
        /// once, so the shared fields it touches, such as hash, return_data, logsToken, _stopwatch
        /// and waiting_settings, can change between its steps.
        /// </summary>
        private async Task handle(string text)
        {
            // This try only catches what escapes the answer handling: text that doesn't
            // deserialize, or a failure in the finally block below while the answer is serialized,
            // stored or followed by the config fetch. Nothing is sent from its catch.
            try
            {
                // The raw text is logged only after masking. Every response logged below goes
                // through the same masking.
                PluginContext.Log.Info("Handle message: " + RemoteTerminalHelper.MaskSecrets(text));
                // Text that can't be deserialized throws before a response exists. The exception
                // lands in the outermost catch, where it is only logged and nothing is sent back.
                Request request = JsonConvert.DeserializeObject<Request>(text);
                // Defaults: every answer is stored and sent unless a case says otherwise.
                // waiting_settings_flag asks for a config fetch after the reply.
                bool cacheResult = true;
                // Cleared by the cases whose message is itself a reply to the plugin, and by
                // get_logs, which answers later from a background task. The finally block calls
                // Send only while this is true and ws.State is Open.
                bool successSend = true;
                // Only apply_server_config sets this local flag. It is read once in the finally
                // block, after the answer has been sent.
                bool waiting_settings_flag = false;
                // The response starts out as a success, so each case only has to mark failures. A
                // case that sets nothing still answers with success true.
                Response response = new Response()
                {
                    method = request.method,
                    id = request.id,
                    success = true
                };
                // The finally attached to this try runs on every path out of the switch, including
                // a break buried in a nested catch. Every answer is therefore serialized, stored
                // and sent in one place.
                try
                {
                    // Exceptions that a case throws or rethrows, and doesn't handle itself, land
                    // in the catches at the end of this block. Each of those catches sets an error
                    // code and clears cacheResult.
                    try
                    {
                        Response cachedResult;
                        // A request id that was already answered gets its stored response back
                        // without the handler running again. A retried pay_order, intent_pay_order
                        // or hold_booking therefore does not repeat its side effects once its
                        // answer is stored. Answers with cacheResult cleared, or with an error
                        // code that CanCacheResponse refuses, are not stored, so those requests
                        // run again on retry.
                        if (hash.TryGet(request.id, out cachedResult))
                        {
                            // The replayed object replaces the fresh response entirely.
                            // cacheResult and successSend keep their defaults of true, so the
                            // stored answer is always sent again.
                            response = cachedResult;
                            PluginContext.Log.Info("We have hashed answer:\r\n" + RemoteTerminalHelper.MaskSecrets(JsonConvert.SerializeObject(response)));
                        }
                        else
                        {
                            // Each case fills response and adjusts the three flags. A break at the
                            // end of a case leads straight into the finally block.
                            switch (request.method)
                            {
                                case "get_config":
                                {
                                    try
                                    {
                                        // Only remote get_config results skip the cache. Local
                                        // answers are stored and replayed for the same id.
                                        if (RemoteTerminalHelper.IsRemoteTerminal(RemoteTerminalHelper.ParseTerminalId(request.data), PluginContext.Operations.GetHostTerminal().Id))
                                        {
                                            cacheResult = false;
                                            // The id is parsed a second time and looked up in the
                                            // host's group. A failure of FindTerminal or of the
                                            // remote call is handled by the catches below.
                                            ITerminal terminal = FindTerminal(RemoteTerminalHelper.ParseTerminalId(request.data).Value);
                                            PluginContext.Log.Info(string.Format("get_config remote: запрашиваем настройки кассы {0} ({1})", terminal.Name, terminal.Id));
                                            // The remote till gets an empty JSON object. When its
                                            // reply is null, config is null too, and the
                                            // null-ignoring serializer leaves data as an empty
                                            // object.
                                            RemoteConfigResponse configResponse = await CallTerminalOperation<RemoteConfigResponse>(terminal, "GetConfig", "{}");
                                            response.data = new
                                            {
                                                config = configResponse?.config
                                            };
                                            PluginContext.Log.Info("get_config remote: настройки кассы " + terminal.Name + " получены");
                                        }
                                        else
                                        {
                                            response.data = new
                                            {
                                                config = GetCurrentConfig()
                                            };
                                        }
                                        successSend = true;
                                    }
                                    catch (TerminalNotAvailableException ex)
                                    {
                                        // An unreachable till gets its own code,
                                        // TerminalNotAvailable. Other errors are logged and
                                        // answered with an empty code.
                                        response.error_code = "TerminalNotAvailable";
                                        response.success = false;
                                        response.description = ex.Message;
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLog.Write(ex);
                                        // A failed get_config is never stored, so a retry with the
                                        // same id asks again. error_code is an empty string rather
                                        // than null, so the key still appears in the JSON.
                                        cacheResult = false;
                                        response.error_code = "";
                                        response.success = false;
                                        response.description = ex.Message;
                                    }
                                    break;
                                }
                                case "set_config":
                                {
                                    // Nothing from set_config is ever stored, so a retry with the
                                    // same id applies the settings once more.
                                    cacheResult = false;
                                    try
                                    {
                                        // request.data may be null here. The null-conditional
                                        // chain then yields a null config instead of throwing, and
                                        // the refusal below answers it.
                                        Models.Config config = request.data?.ToObject<Body>()?.config;
                                        // A missing or empty DynamicKeys set is refused. The break
                                        // leaves the switch from inside the try.
                                        if (config?.DynamicKeys == null || !config.DynamicKeys.Any())
                                        {
                                            PluginContext.Log.Warn("set_config: не были получены настройки");
                                            response.error_code = "";
                                            response.success = false;
                                            response.description = "Не были получены настройки";
                                            break;
                                        }

                                        // A terminal id in data that names another till of the
                                        // group sends the config there through
                                        // CallTerminalOperation. Otherwise the config is applied
                                        // locally.
                                        Guid? terminalId = RemoteTerminalHelper.ParseTerminalId(request.data);
                                        RemoteConfigResponse configResponse;
                                        if (RemoteTerminalHelper.IsRemoteTerminal(terminalId, PluginContext.Operations.GetHostTerminal().Id))
                                        {
                                            ITerminal terminal = FindTerminal(terminalId.Value);
                                            // Only the key names go into the log line, not their
                                            // values.
                                            PluginContext.Log.Info(string.Format("set_config remote: отправляем {0} настроек на кассу {1} ({2}): {3}",
                                                config.DynamicKeys.Count, terminal.Name, terminal.Id,
                                                string.Join(", ", config.DynamicKeys.Keys)));
                                            // The remote call carries this request's id in
                                            // request_id, so the other till sees the same id the
                                            // service used.
                                            configResponse = await CallTerminalOperation<RemoteConfigResponse>(terminal, "SetConfig",
                                                JsonConvert.SerializeObject(new RemoteConfigRequest()
                                                {
                                                    request_id = request.id,
                                                    config = config
                                                }));
                                        }
                                        else
                                        {
                                            PluginContext.Log.Info(string.Format("set_config: меняем {0} настроек этой кассы: {1}",
                                                config.DynamicKeys.Count, string.Join(", ", config.DynamicKeys.Keys)));
                                            // The local path also produces a RemoteConfigResponse,
                                            // so both paths share the answer-building code below.
                                            configResponse = ApplyConfig(config);
                                        }

                                        // A missing not_applied list is reported as an empty one.
                                        List<string> notApplied = configResponse?.not_applied ?? new List<string>();
                                        PluginContext.Log.Info("set_config: настройки сохранены, не изменены: " + (notApplied.Any() ? string.Join(", ", notApplied) : "нет"));
                                        // config is left out of the JSON when it is null.
                                        // not_applied is always present, at least as an empty
                                        // array.
                                        response.data = new
                                        {
                                            config = configResponse?.config,
                                            not_applied = notApplied
                                        };
                                    }
                                    catch (TerminalNotAvailableException ex)
                                    {
                                        // cacheResult was already cleared when this case began, so
                                        // neither this error nor the general one below is stored.
                                        response.error_code = "TerminalNotAvailable";
                                        response.success = false;
                                        response.description = ex.Message;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Unlike get_config, this failure goes to the plugin log,
                                        // not to ErrorLog.
                                        PluginContext.Log.Error("set_config: ошибка сохранения настроек", ex);
                                        response.error_code = "";
                                        response.success = false;
                                        response.description = ex.Message;
                                    }
                                    break;
                                }
                                case "fetch_config_to_apply":
                                {
                                    try
                                    {
                                        // fetch_config_to_apply arrives as the service's reply. A
                                        // failed reply is dropped without an answer.
                                        if (!request.success)
                                        {
                                            PluginContext.Log.Error("Ответный запрос на неуспешное получение настроек, пропускаем сохранение");
                                            // cacheResult is left true. The untouched success
                                            // response is therefore stored under this id even
                                            // though it is never sent.
                                            successSend = false;
                                            break;
                                        }

                                        // Any failure while reading the body or saving the
                                        // settings ends in the catch below.
                                        Body data = request.data.ToObject<Body>();
                                        // Only a missing config is answered. A successful apply
                                        // stores the settings, clears waiting_settings and sends
                                        // nothing.
                                        if (data.config == null)
                                        {
                                            PluginContext.Log.Error("Не были получены настройки");
                                            successSend = true;
                                            response.error_code = "";
                                            response.success = false;
                                            response.description = "Не были получены настройки";
                                            break;
                                        }

                                        // The config read back by GetCurrentConfig goes only into
                                        // the stored response, because successSend is cleared two
                                        // lines further on.
                                        ParseSettingsAndSave(data);
                                        response.data = new
                                        {
                                            config = GetCurrentConfig()
                                        };
                                        PluginContext.Log.Info("Set waiting setting to false");
                                        // waiting_settings is cleared only after
                                        // ParseSettingsAndSave has returned. When the save throws,
                                        // the catch below leaves the field as it was.
                                        waiting_settings = false;
                                        successSend = false;
                                    }
                                    catch (Exception ex)
                                    {
                                        // An exception that comes before successSend is cleared is
                                        // sent as a failure with an empty code and an empty
                                        // description. cacheResult is not cleared, so that failure
                                        // is stored as well.
                                        PluginContext.Log.Error("Error applying server config", ex);
                                        response.error_code = "";
                                        response.success = false;
                                        response.description = "";
                                    }
                                    break;
                                }
                                case "apply_server_config":
                                {
                                    // waiting_settings is a field that outlives this call. A
                                    // second apply_server_config while it is still set is only
                                    // logged, not refused.
                                    if (waiting_settings)
                                        PluginContext.Log.Warn("apply_server_config: waiting_settings=true, fetch_config_to_apply будет ждать или сбросит таймаут.");
                                    // Only the flag is set here, and the fetch itself happens
                                    // after the reply is sent. The answer reports success and
                                    // restart_performed true without checking anything first.
                                    waiting_settings_flag = true;
                                    response.description = "Configuration applied successfully";
                                    response.data = new
                                    {
                                        restart_performed = true
                                    };
                                    break;
                                }
                                case "refund_order_complete":
                                {
                                    try
                                    {
                                        // Only order_id is read from the body, for logging and for
                                        // matching.
                                        Body orderCompleteBody = request.data.ToObject<Body>();
                                        PluginContext.Log.Info("Refund completed for order " + orderCompleteBody.order_id);
                                        var orderId = orderCompleteBody.order_id;
                                        // return_data is shared with the code that registers
                                        // return requests and waits on them, so it is searched
                                        // only while returnDataSync is held.
                                        lock (returnDataSync)
                                        {
                                            // refund_order_complete matches its return request by
                                            // OrderId. start_refund_order and start_refund_booking
                                            // match by RequestId.
                                            OrderReturnRequest returnRequest = return_data.FirstOrDefault(x => x.OrderId == orderId);
                                            // Only the first request found for this OrderId is
                                            // completed. Processed(null) finishes it without an
                                            // error text.
                                            if (returnRequest != null)
                                                returnRequest.Processed(null);
                                            else
                                                PluginContext.Log.Warn(string.Format("Get refund_order_complete request for order {0}, which is not waiting", orderId));
                                        }
                                        // This break sits inside the try. The answer goes out as a
                                        // success and is stored like any other.
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLog.Write("Error processing refund_order_complete", ex);
                                        // This is rethrown to the outermost catch, which answers
                                        // with code Error.
                                        throw;
                                    }
                                }
                                case "start_refund_order":
                                {
                                    try
                                    {
                                        lock (returnDataSync)
                                        {
                                            // The match is by this message's id. A reply whose id
                                            // has no waiting request is only logged.
                                            OrderReturnRequest returnRequest = return_data.FirstOrDefault(x => x.RequestId == request.id);
                                            if (returnRequest == null)
                                            {
                                                PluginContext.Log.Warn("Get response for start_refund_order request " + request.id + ", which is not waiting");
                                            }
                                            else if (request.success)
                                            {
                                                returnRequest.Processed(null);
                                            }
                                            else
                                            {
                                                PluginContext.Log.Info("returnRequest " + JsonConvert.SerializeObject(returnRequest));
                                                PluginContext.Log.Info("Return error for order: " + returnRequest.OrderId + ", " + (request.description ?? "Ошибка при возврате"));
                                                // The same text is logged and handed to Processed.
                                                // The waiting side gets either the service's
                                                // description or the fixed fallback text.
                                                returnRequest.Processed(request.description ?? "Ошибка при возврате");
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure here is only logged. The flags below still
                                        // make this a reply that is neither sent nor stored.
                                        ErrorLog.Write(ex);
                                    }
                                    // start_refund_order is the service's reply to a request the
                                    // plugin sent. The matching return request is completed with
                                    // null on success, or with the description or a default text
                                    // on failure, and nothing is sent back.
                                    successSend = false;
                                    cacheResult = false;
                                    break;
                                }
                                case "start_refund_booking":
                                {
                                    try
                                    {
                                        lock (returnBookingDataSync)
                                        {
                                            // Booking returns have their own list and lock,
                                            // return_booking_data under returnBookingDataSync. A
                                            // reply can therefore complete only a booking request,
                                            // never an order request.
                                            OrderReturnRequest returnRequest = return_booking_data.FirstOrDefault(x => x.RequestId == request.id);
                                            if (returnRequest == null)
                                            {
                                                PluginContext.Log.Warn("Get response for start_refund_booking request " + request.id + ", which is not waiting");
                                            }
                                            else
                                            {
                                                if (!request.success)
                                                {
                                                    // This failure mark is never sent, because the case
                                                    // clears successSend below.
                                                    response.success = false;
                                                    PluginContext.Log.Info("returnRequest " + JsonConvert.SerializeObject(returnRequest));
                                                    PluginContext.Log.Info("Return error for order: " + returnRequest.OrderId + ", " + (request.description ?? "Ошибка при возврате"));
                                                    returnRequest.Processed(request.description ?? "Ошибка при возврате");
                                                }
                                                else
                                                    returnRequest.Processed(null);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLog.Write(ex);
                                    }
                                    // These flags are set whatever happened above, so this reply
                                    // is never sent or stored, success or not.
                                    successSend = false;
                                    cacheResult = false;
                                    break;
                                }
                                case "get_terminals":
                                {
                                    // get_terminals is never cached, because FillTerminalStates
                                    // fills in the current online state of each till.
                                    cacheResult = false;
                                    // A failure while reading the group or its terminals is not
                                    // caught in this case. It is answered by the general catch
                                    // with code Error.
                                    ITerminalsGroup terminalGroup = PluginContext.Operations.GetHostTerminalsGroup();
                                    IReadOnlyList<ITerminal> groupTerminals = PluginContext.Operations.GetTerminalsGroupTerminals(terminalGroup);
                                    // The group may have no main terminal, and BuildTerminalList
                                    // then gets null.
                                    var mainTerminalId = terminalGroup.MainTerminal?.Id;
                                    // Only (Id, Name) pairs and the main terminal id go into
                                    // BuildTerminalList. The online flag counted in the log line
                                    // comes from FillTerminalStates.
                                    var terminals = RemoteTerminalHelper.BuildTerminalList(
                                        groupTerminals.Select(terminal => (terminal.Id, terminal.Name)), mainTerminalId);
                                    // FillTerminalStates receives both the built entries and the
                                    // original ITerminal list. This await is the only asynchronous
                                    // step in the case.
                                    await FillTerminalStates(terminals, groupTerminals);
                                    PluginContext.Log.Info(string.Format(
                                        "get_terminals: группа {0}, касс {1}, на связи {2}",
                                        terminalGroup.Name, terminals.Count,
                                        terminals.Count(x => x.online)));
                                    response.data = new
                                    {
                                        terminals = terminals
                                    };
                                    break;
                                }
                                case "ping":
                                {
                                    // Data that can't be read as a Body throws here. The general
                                    // catch answers it with code Error.
                                    Body pingData = request.data.ToObject<Body>();
                                    cacheResult = false;
                                    // ping is never stored, so each ping gets fresh timestamps.
                                    response.description = "pong";
                                    // utcNow and utcTime are taken one right after the other.
                                    // response_timestamp and the elapsed time therefore describe
                                    // nearly the same moment.
                                    DateTime utcNow = DateTime.UtcNow;
                                    DateTime? timestamp = pingData.timestamp;
                                    DateTime utcTime = DateTime.UtcNow;
                                    // The elapsed time runs from the sender's timestamp, so it
                                    // includes transit and any difference between the two clocks.
                                    // Example: a timestamp 250 ms before utcTime gives 250. A
                                    // missing timestamp gives 0 through GetValueOrDefault. A
                                    // sender clock that runs ahead gives a negative number.
                                    TimeSpan? timeUpdated = timestamp.HasValue ? utcTime - timestamp.Value : (TimeSpan?)null;
                                    long milliseconds = (long)timeUpdated.GetValueOrDefault().TotalMilliseconds;
                                    // original_timestamp is left out of the JSON when it is null.
                                    // response_timestamp uses the round-trip "o" format.
                                    response.data = new
                                    {
                                        original_timestamp = pingData.timestamp,
                                        response_timestamp = utcNow.ToString("o"),
                                        processing_time_ms = milliseconds,
                                        module_status = "healthy"
                                    };
                                    break;
                                }
                                case "get_hall_plan":
                                {
                                    // TallaRel.terminalGroup is a static shared with the rest of
                                    // the plugin. It is read for the log and for the filter below.
                                    PluginContext.Log.Info("terminalGroup" + TallaRel.terminalGroup.Name);
                                    // The query is lazy and runs only when the finally block
                                    // serializes the response. An exception inside it therefore
                                    // skips every catch of this method except the outermost one,
                                    // and nothing is sent or stored. With show_current_group on,
                                    // sections match by the group's Name, not its Id. Table ids
                                    // are sent as strings.
                                    response.data = new
                                    {
                                        hall_plan = PluginContext.Operations.GetRestaurantSections().Where(x => !PluginSettings.Default.show_current_group || x.TerminalsGroup.Name == TallaRel.terminalGroup.Name).Select(a => new
                                        {
                                            section = a.Name,
                                            tables = a.Tables.Select(b => new
                                            {
                                                id = b.Id.ToString(),
                                                number = b.Number
                                            })
                                        })
                                    };
                                    break;
                                }
                                case "get_table":
                                {
                                    // A missing table_id throws a plain Exception. The general
                                    // catch answers it with code Error and the description "Не
                                    // указан стол".
                                    Body bodyForTable = request.data.ToObject<Body>();
                                    Guid? tableId = bodyForTable.table_id;
                                    if (!tableId.HasValue)
                                        throw new Exception("Не указан стол");
                                    // all is a lazy query over the tables of every section in the
                                    // restaurant, not only the current group's. It is enumerated
                                    // twice below.
                                    IEnumerable<ITable> all = PluginContext.Operations.GetRestaurantSections().SelectMany(a => a.Tables);
                                    // Only active tables are logged. The id checks below use every
                                    // table, active or not.
                                    List<ITable> activeTables = all.Where(a => a.IsActive).ToList();
                                    foreach (ITable table in activeTables)
                                        PluginContext.Log.Info(string.Format(
                                            "Помещение Id {0} Name {1} IsActive {2} TerminalsGroupName {3} TerminalsGroupId {4} ",
                                            table.Id, table.Name, table.IsActive,
                                            table.RestaurantSection.TerminalsGroup.Name,
                                            table.RestaurantSection.TerminalsGroup.Id));
                                    List<Guid> sectionTableIds = all.Select(a => a.Id).ToList();
                                    PluginContext.Log.Info(string.Format(
                                        "Settings.Default.show_current_group {0} terminalGroup.Name {1}  terminalGroup.Id {2}  ",
                                        Settings.Default.show_current_group, TallaRel.terminalGroup.Name,
                                        TallaRel.terminalGroup.Id));
                                    // A table outside TallaRel.tables is only logged, and its
                                    // orders are still returned. "Не найден стол" is answered only
                                    // for an id that is in TallaRel.tables but not among the
                                    // section tables.
                                    if (!TallaRel.tables.Contains(tableId.Value))
                                        PluginContext.Log.Info(string.Format(
                                            "Среди выбранной терминальной группы не нашли бы стол {0}", bodyForTable.table_id));
                                    else if (!sectionTableIds.Contains(tableId.Value))
                                    {
                                        response.success = false;
                                        response.description = "Не найден стол";
                                        break;
                                    }
                                    // The count logged next is taken before the status filter.
                                    List<IOrder> allOrders = GetAllOrders(tableId);
                                    PluginContext.Log.Info(string.Format("Orders on table (without filter) {0} = {1}",
                                        tableId, allOrders.Count));
                                    // The reserve check calls GetReserveById for each banquet
                                    // order that has a reserve. This runs while ToList enumerates
                                    // the filter.
                                    List<Models.Order> orders = allOrders.Where(a => a.Status == OrderStatus.New
                                                                                     || a.Status == OrderStatus.Bill)
                                        .Where(order =>
                                        {
                                            // Banquet orders whose reserve is still New are left
                                            // out. Other orders in status New or Bill are listed.
                                            if (order.IsBanquetOrder && order.ReserveId.HasValue)
                                                return PluginContext.Operations
                                                           .GetReserveById(order.ReserveId.Value).Status !=
                                                       ReserveStatus.New;
                                            return true;
                                        })
                                        .Select(a => ConvertToOrder(a, null, null, false, false, null)).ToList();
                                    PluginContext.Log.Info("GetOrders Done");
                                    // Loyalty data is added in one call, after every order has
                                    // been converted.
                                    List<Models.Order> orderResultWithLoyalty = GetOrderResultWithLoyalty(orders);
                                    PluginContext.Log.Info("orders_result " + orderResultWithLoyalty.Count);
                                    PluginContext.Log.Info("GetOrderResultWithLoyalty Done");
                                    response.data = new
                                    {
                                        orders = orderResultWithLoyalty
                                    };
                                    break;
                                }
                                case "create_order":
                                {
                                    Body bodyForCreateOrder = request.data.ToObject<Body>();
                                    PluginContext.Operations.CreateEditSession();
                                    // CreateOrder gets the requested items and a single guest
                                    // name. The other three arguments are passed as null.
                                    IOrder createdOrder = CreateOrder(bodyForCreateOrder.items, new List<string>()
                                    {
                                        "Гость"
                                    }, null, null, null);
                                    // A null from CreateOrder is answered as a failure. It carries
                                    // the same text get_last_order uses, but no error code.
                                    if (createdOrder != null)
                                    {
                                        response.data = new
                                        {
                                            order = ConvertToOrder(createdOrder, null, null, false, false, null)
                                        };
                                        break;
                                    }
                                    response.success = false;
                                    response.description = "Нет оплаченных заказов";
                                    break;
                                }
                                case "combine_orders":
                                {
                                    // Only table_id is read from the body.
                                    Guid? tableId = request.data.ToObject<Body>().table_id;
                                    if (!tableId.HasValue)
                                        throw new Exception("Не указан стол");
                                    // combine_orders and get_last_order both refuse tables outside
                                    // TallaRel.tables.
                                    if (!TallaRel.tables.Contains(tableId.Value))
                                    {
                                        response.success = false;
                                        response.description = "Не найден стол";
                                        break;
                                    }
                                    // Delivery orders are never combined, whatever their status.
                                    List<IOrder> openOrders = GetAllOrders(tableId)
                                        .Where(a => !(a is IDeliveryOrder))
                                        .Where(a => a.Status == OrderStatus.New || a.Status == OrderStatus.Bill)
                                        .ToList();
                                    // With zero or one open order, nothing is moved and the
                                    // current state is returned.
                                    if (openOrders.Count <= 1)
                                    {
                                        List<Models.Order> combinedOrders = GetOrderResultWithLoyalty(openOrders
                                            .Select(a => ConvertToOrder(a, null, null, false, false, null)).ToList());
                                        response.data = new
                                        {
                                            orders = combinedOrders
                                        };
                                    }
                                    else
                                    {
                                        // All items move into the first guest of the first order,
                                        // taking the orders in the sequence GetAllOrders returns.
                                        // Both orders are read by id for each item, so every move
                                        // sees the state left by the previous one.
                                        IOrder targetOrder = openOrders[0];
                                        // The source orders are not closed here. The re-read after
                                        // the loop lists any that are still New or Bill, so an
                                        // emptied order may appear again in the answer.
                                        for (int i = 1; i < openOrders.Count; i++)
                                        {
                                            IOrder sourceOrder = openOrders[i];
                                            // sourceOrder.Items is the list read before the moves
                                            // began. Each of its items is moved even though both
                                            // orders are read afresh for every call.
                                            foreach (IOrderRootItem item in sourceOrder.Items)
                                                PluginContext.Operations.MoveOrderItemToAnotherOrder(item,
                                                    PluginContext.Operations.GetOrderById(sourceOrder.Id),
                                                    targetOrder.Guests.FirstOrDefault(),
                                                    PluginContext.Operations.GetOrderById(targetOrder.Id),
                                                    CredentialsHelper.GetCredentials());
                                        }
                                        // The orders are read again after the moves, so the answer
                                        // shows where the items ended up.
                                        openOrders = GetAllOrders(tableId)
                                            .Where(a => !(a is IDeliveryOrder))
                                            .Where(a => a.Status == OrderStatus.New || a.Status == OrderStatus.Bill)
                                            .ToList();
                                        List<Models.Order> combinedOrders = GetOrderResultWithLoyalty(openOrders
                                            .Select(a => ConvertToOrder(a, null, null, false, false, null)).ToList());
                                        response.data = new
                                        {
                                            orders = combinedOrders
                                        };
                                    }
                                    response.success = true;
                                    break;
                                }
                                case "get_last_order":
                                {
                                    // Only table_id is used from this body.
                                    Body bodyForLastOrder = request.data.ToObject<Body>();
                                    Guid? table_id = bodyForLastOrder.table_id;
                                    if (!table_id.HasValue)
                                        throw new Exception("Не указан стол");
                                    if (!TallaRel.tables.Contains(table_id.Value))
                                    {
                                        response.success = false;
                                        response.description = "Не найден стол";
                                        break;
                                    }
                                    // The last order is the closed, non-delivery order with at
                                    // least one guest and the highest Number.
                                    IOrder lastOrder = GetAllOrders(bodyForLastOrder.table_id)
                                        .Where(a => !(a is IDeliveryOrder)).Where(a => a.Status == OrderStatus.Closed)
                                        .Where(a => a.Guests.Count > 0).OrderByDescending(a => a.Number).FirstOrDefault();
                                    if (lastOrder != null)
                                    {
                                        response.data = new
                                        {
                                            order = ConvertToOrder(lastOrder, null, null, false, false, null)
                                        };
                                        break;
                                    }
                                    response.success = false;
                                    response.description = "Нет оплаченных заказов";
                                    // Only this failure carries an error code. The refusals above,
                                    // for a missing or unknown table, carry none.
                                    response.error_code = "NoPaidOrders";
                                    break;
                                }
                                case "pay_order":
                                {
                                    // Without the plugin's payment type, no payment of that type
                                    // can be set or found. The request stops with CurrencyNotFound
                                    // before the body is read.
                                    if (TallaRel.PaymentType == null)
                                    {
                                        PluginContext.Log.Error("Тип оплаты ELSAVIA не настроен");
                                        response.success = false;
                                        response.description = "Тип оплаты ELSAVIA не настроен";
                                        // cacheResult stays true, so this refusal is stored unless
                                        // CanCacheResponse refuses CurrencyNotFound. A retry with
                                        // the same id would then get it again, even after the
                                        // payment type is configured.
                                        response.error_code = "CurrencyNotFound";
                                        break;
                                    }

                                    // The body is parsed outside the pay_order try. A malformed
                                    // body is therefore answered by the outermost catches, not by
                                    // the pay_order ones.
                                    var body = request.data.ToObject<Body>();
                                    // operations is taken once here and handed to the helper
                                    // methods below.
                                    var operations = PluginContext.Operations;

                                    // Everything up to the end of this case runs inside this try.
                                    // Its catches map each exception type to an error code, and
                                    // the last catch first looks for a split that has already
                                    // finished.
                                    try
                                    {
                                        // order_id is required. A missing id throws at .Value and
                                        // reaches the general catch below, which then looks up
                                        // Guid.Empty.
                                        var orderId = body.order_id;
                                        // TryGetOrderById may return null. The split lookup is
                                        // given that null, and GetOrderById is tried further down.
                                        var requestedOrder = PluginContext.Operations.TryGetOrderById(orderId.Value);
                                        // The body is passed together with the requested order. A
                                        // non-null result carries the parent id, the child ids and
                                        // their Sum.
                                        var splittedGroup = ExternalDataHelper.FindProcessedSplitGroup(
                                            orderId.Value, requestedOrder, body);
                                        // The request total is sum plus bonus_to_apply. When that
                                        // total equals the total of a split group already recorded
                                        // for this order, the group's child orders are paid
                                        // instead of the requested order. Example: children of 700
                                        // and 300 match a sum of 900 with a bonus of 100.
                                        if (splittedGroup != null && splittedGroup.Sum == body.sum + body.bonus_to_apply)
                                        {
                                            PluginContext.Log.Info(
                                                $"Заказ {splittedGroup.ParentOrderId} уже разделён по ФР на {string.Join(",", splittedGroup.ChildOrderIds)}, оплачиваем дочерние заказы (запрос по заказу {orderId})");

                                            // The first child is used only to build the cheque
                                            // additional info, and that info is passed for all
                                            // children.
                                            var firstChildOrder = PluginContext.Operations.GetOrderById(splittedGroup.ChildOrderIds[0]);
                                            // Every child gets the same external data: the group's
                                            // parent as MainOrderId and the split-by-cash-register
                                            // mark.
                                            var splitGroupExternalData = new ExternalData
                                            {
                                                MainOrderId = splittedGroup.ParentOrderId,
                                                SplitByCashRegisters = true
                                            };

                                            // The case ends here whether
                                            // ProcessSplitChildOrdersOnPayment succeeds or not. A
                                            // false result only forces the answer, which that call
                                            // has filled, to be sent.
                                            if (!ProcessSplitChildOrdersOnPayment(
                                                    request, response, body, operations,
                                                    splittedGroup.ChildOrderIds, splitGroupExternalData,
                                                    SetChequeAdditionalInfo(body, firstChildOrder), ref cacheResult))
                                            {
                                                successSend = true;
                                                break;
                                            }

                                            break;
                                        }

                                        // A recorded split group whose total differs from the
                                        // request is ignored. Payment continues on the order named
                                        // in the request.
                                        if (splittedGroup != null)
                                        {
                                            PluginContext.Log.Info(
                                                $"Сумма запроса {body.sum} не равна сумме дочерних заказов {splittedGroup.Sum} заказа {splittedGroup.ParentOrderId}, ищем оплачиваемый дочерний заказ");
                                        }

                                        // When the first lookup found nothing, GetOrderById is
                                        // tried. If the order is still missing, the failure is
                                        // handled by the catches below.
                                        var order = requestedOrder;
                                        if (order == null)
                                            order = PluginContext.Operations.GetOrderById(orderId.Value);
                                        var originOrder = order;
                                        // ValidateOrderState and ValidateOrderSum may replace
                                        // order through ref. originOrder keeps the order from the
                                        // request, so ValidateRequestedItems also checks the items
                                        // against it.
                                        ValidateOrderState(body, request.id, response, operations, true, ref order);
                                        // ValidateOrderSum runs twice, before and after the item
                                        // check. Each call may replace order through ref.
                                        ValidateOrderSum(body.sum, body.bonus_to_apply, ref order);
                                        // A false result ends the case with whatever
                                        // ValidateRequestedItems wrote into response.
                                        if (!ValidateRequestedItems(body, response, order, new IOrder[] { originOrder }))
                                            break;

                                        ValidateOrderSum(body.sum, body.bonus_to_apply, ref order);
                                        // An order linked to a reserve passes through
                                        // ValidateReserve, and its return value becomes the order
                                        // that is paid.
                                        if (order.ReserveId.HasValue)
                                            order = ValidateReserve(order);
                                        // A non-null response.data at this point means one of the
                                        // steps above has already written the answer. It is sent
                                        // as is, with nothing paid. The successful paths below set
                                        // data only after this check.
                                        if (response.data != null)
                                            break;
                                        // These are payments of another type that are real: not
                                        // prepay, not processed as discount, and past status New.
                                        // When there is no payment of the plugin's type, they mean
                                        // the order was settled some other way. They are cleared
                                        // and the plugin's payments are set in their place, and
                                        // the log asks for a refund.
                                        var unexpectedPayments = order.Payments
                                            .Where(x => x.Type.Id != TallaRel.PaymentType?.Id
                                                        && !x.IsPrepay && !x.IsProcessedAsDiscount
                                                        && x.Status != PaymentItemStatus.New)
                                            .ToList();
                                        // Any non-prepay payment of the plugin's type counts here,
                                        // whatever its status.
                                        bool hasActualPayment = order.Payments.Any(x =>
                                            x.Type.Id == TallaRel.PaymentType?.Id && !x.IsPrepay);

                                        if (unexpectedPayments.Any() && !hasActualPayment)
                                        {
                                            var paymentTypes = string.Join(", ", unexpectedPayments.Select(x => x.Type.Name));
                                            PluginContext.Log.Warn(
                                                $"Заказ {order.Id} уже оплачен другим способом ({paymentTypes}), ELSAVIA оплата отсутствует. Требуется возврат.");
                                            // Only the point-of-sale name is taken from the split
                                            // check on this path, and no split happens here.
                                            ClearNotELSAVIAPayments(order);
                                            var needToSplitResult = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
                                            // From here on, order is the object SetPayments
                                            // returns.
                                            order = SetPayments(request, body, operations, order.Id,
                                                needToSplitResult.PointOfSale?.Name);
                                        }

                                        var chequeAdditionalInfo = order.ChequeAdditionalInfo;
                                        // A non-empty email replaces the order's cheque info with
                                        // one that carries this address. Without an email, the
                                        // order's own cheque info is used for every print and
                                        // close below.
                                        if (!String.IsNullOrEmpty(body.email))
                                        {
                                            // Only the email comes from the request. The other
                                            // arguments are fixed values.
                                            chequeAdditionalInfo = new ChequeAdditionalInfo(
                                                true, null, body.email, null, null, false);
                                        }
                                        // An order with a zero total goes straight to PayOrder
                                        // without any payment added. The answer lists the order as
                                        // it stands after closing.
                                        if (order.ResultSum == 0)
                                        {
                                            PluginContext.Log.Info($"Нулевая стоимость заказа {order.Id}");
                                            // A zero total is closed even when the request sum is
                                            // not zero. No payment is added and no split check
                                            // runs.
                                            PayOrder(operations, order, chequeAdditionalInfo);
                                            response.data = new
                                            {
                                                orders = new List<Models.Order>
                                                {
                                                    ConvertToOrder(
                                                        PluginContext.Operations.GetOrderById(order.Id),
                                                        null, null, false, true, null)
                                                }
                                            };
                                            break;
                                        }
                                        PluginContext.Log.Info(string.Format("Check order {0}, numbe={1}, fiscal state={2}", order.Id, order.Number, order.IsFiscalizedBeforePayment));
                                        // This is true when the payment type prints cheques,
                                        // fiscal cheques before payment are enabled, and the order
                                        // is not fiscalized yet. In that case the cheque is
                                        // printed further down, just before the order is closed.
                                        bool fiscalChequeAfterPayment =
                                            TallaRel.PaymentType.PrintCheque
                                            && IsFiscalChequeBeforePaymentEnabled(order)
                                            && !order.IsFiscalizedBeforePayment;
                                        if (fiscalChequeAfterPayment)
                                        {
                                            PluginContext.Log.Info($"Заказ {order.Id} не фискализован до оплаты, чек будет напечатан при оплате");
                                        }
                                        // The fixed order comment is written before any payment is
                                        // added or changed. It stays on the order even if a later
                                        // step fails.
                                        operations.ChangeOrderComment("ElsaviaTipsPayment",
                                            PluginContext.Operations.GetOrderById(order.Id),
                                            CredentialsHelper.GetCredentials(null, true));
                                        // From here, data is an empty object until a later branch
                                        // replaces it. The error catches below don't reset data,
                                        // so a failure after this point also answers with {}.
                                        response.data = new { };

                                        // An order already fiscalized before payment must carry a
                                        // non-prepay payment of the plugin's type. Without one,
                                        // AlreadyPayedByAnotherTypeException is answered as
                                        // PaymentError and nothing is closed.
                                        if (TallaRel.PaymentType.PrintCheque && IsFiscalChequeBeforePaymentEnabled(order) && order.IsFiscalizedBeforePayment)
                                        {
                                            PluginContext.Log.Info(string.Format("Заказ фискализован {0}",
                                                order.Id));
                                            // Only the presence of such a payment is checked. Its
                                            // sum is not compared with the request.
                                            var prepaid = order
                                                .Payments
                                                .FirstOrDefault(x =>
                                                    x.Type.Id == TallaRel.PaymentType.Id && !x.IsPrepay);
                                            if (prepaid == null)
                                            {
                                                PluginContext.Log.Info("Payments: " + LogFormatHelper.Payments(order.Payments));
                                                throw new AlreadyPayedByAnotherTypeException("ELSAVIA-оплата отсутствует в заказе при pay_order");
                                            }

                                            // On this path the already fiscalized order is closed
                                            // without comparing body.sum to the order.
                                            PayOrder(operations, order, chequeAdditionalInfo);
                                            PluginContext.Log.Info(string.Format("Заказ оплачен {0}",
                                                order.Id));
                                            response.data = new
                                            {
                                                orders = new List<Models.Order>
                                                {
                                                    ConvertToOrder(
                                                        PluginContext.Operations.GetOrderById(order.Id), null, null, false, true, null)
                                                },
                                                info = ""
                                            };
                                            break;
                                        }

                                        // newOrder is set only when items are moved out. Otherwise
                                        // the rest of the case works on order.
                                        IOrder newOrder = null;
                                        PluginContext.Log.Info(string.Format("data.sum {0} order.ResultSum {1}",
                                            body.sum, order.ResultSum));
                                        var prepay_sum = order.Payments.Where(x => x.IsPrepay).Sum(x => x.Sum);
                                        var discount_sum = order.Payments.Where(x => x.IsProcessedAsDiscount).Sum(x => x.Sum);
                                        // This is what the guest still owes: the total minus
                                        // bonuses, prepayments and payments processed as discount.
                                        // Example: ResultSum 2000, bonus 100, prepay 500 and
                                        // discount 0 give 1400, so a request sum of 900 is a
                                        // partial payment.
                                        var need_pay = order.ResultSum
                                                      - body.bonus_to_apply
                                                      - prepay_sum - discount_sum;
                                        // A partial payment needs listed items. Those items move
                                        // to a new order, and only the new order is paid. A
                                        // smaller sum without items continues on the whole order.
                                        // This path also requires multi_entity_enabled, otherwise
                                        // the answer is RefundNeeded.
                                        if (body.sum < need_pay && body.items != null)
                                        {
                                            if (!PluginSettings.Default.multi_entity_enabled)
                                                throw new RefundNeededException(
                                                    "Раздельная оплата заказа не разрешена");
                                            // newOrder is still null when it is passed in. A null
                                            // result means no move, and the code below keeps
                                            // working on order.
                                            newOrder = MoveProductItemToDestOrder(body, operations, order, newOrder);
                                            if (newOrder != null)
                                                PluginContext.Log.Info(
                                                    $"Переносим продукты их заказа {order.Id} в новый заказ {newOrder.Id}");
                                        }

                                        if (newOrder != null)
                                        {
                                            // The link between the requested order and the new
                                            // order is saved in external data. From here on, order
                                            // refers to the new order.
                                            ExternalDataHelper.SaveExternalData(body.order_id.Value, order, newOrder);
                                            orderId = newOrder.Id;
                                            order = PluginContext.Operations.GetOrderById(newOrder.Id);
                                        }

                                        var requestSum = body?.sum + body?.bonus_to_apply;
                                        // A null body field makes requestSum null. A null or zero
                                        // total skips all payment work, and the answer goes out
                                        // with success and an empty data object.
                                        if (requestSum > 0)
                                        {
                                            // After an item move, order is the new order. The
                                            // split check and any split therefore cover only the
                                            // moved items.
                                            var needToSplitBeforePayment = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);

                                            // Both NeedToSplit and AlreadySplitted run
                                            // SplitOrderBetweenCashRegisters, and the resulting
                                            // orders are paid one by one. In that case the
                                            // single-order path below is not reached.
                                            if (needToSplitBeforePayment.CheckSplitRequiredResult == CheckSplitRequiredResult.NeedToSplit
                                                ||
                                                needToSplitBeforePayment.CheckSplitRequiredResult ==
                                                CheckSplitRequiredResult.AlreadySplitted)
                                            {
                                                PluginContext.Log.Info("CheckSplitRequired");

                                                // Bonuses are refused on orders split between cash
                                                // registers. The refusal comes before the split, so
                                                // the order is left unsplit.
                                                if (body.bonus_to_apply > 0)
                                                {
                                                    throw new RefundNeededException(
                                                        "Нельзя списывать бонусы в заказе на 2 юрлица");
                                                }

                                                // The existing split data is read before the split
                                                // changes the order. It is then saved together with
                                                // the new child orders.
                                                var externalData = PluginContext.Operations.TryGetOrderExternalDataByKey(
                                                        PluginContext.Operations.GetOrderById(order.Id), "elsaviaSplitPaymentData");
                                                // The split gets a fresh read of the order. Its
                                                // child orders are passed on in the sequence it
                                                // returns them.
                                                var splittedOrders = operations.SplitOrderBetweenCashRegisters(
                                                    PluginContext.Operations.GetOrderById(order.Id),
                                                    CredentialsHelper.GetCredentials());

                                                // This overload takes the parent, the split data
                                                // read before the split, and the children. After an
                                                // item move, a different overload links the
                                                // requested order to the new one.
                                                ExternalDataHelper.SaveExternalData(order, externalData, splittedOrders);

                                                // MainOrderId is the order being paid. After an item
                                                // move, that is the new order, not the one named in
                                                // the request.
                                                var childOrderExternalData = new ExternalData
                                                {
                                                    MainOrderId = order.Id,
                                                    SplitByCashRegisters = true
                                                };

                                                // ProcessSplitChildOrdersOnPayment writes the answer
                                                // and may clear cacheResult through ref. Either
                                                // result ends the case.
                                                if (!ProcessSplitChildOrdersOnPayment(
                                                        request, response, body, operations,
                                                        splittedOrders.Select(x => x.Id).ToList(), childOrderExternalData,
                                                        chequeAdditionalInfo, ref cacheResult))
                                                {
                                                    successSend = true;
                                                    break;
                                                }

                                                break;
                                            }

                                            // This snapshot holds the payment ids that exist
                                            // before SetPayments and SetLoyality add anything.
                                            // ClearPaymentsAddedInRequest receives it when
                                            // fiscalization fails, so it removes only payments
                                            // this request created and leaves prepayments and
                                            // earlier payments alone. It must be taken before the
                                            // calls below change the payment list.
                                            var prepaidGuids = new HashSet<Guid>(
                                                order.Payments.Select(x => x.Id));
                                            // Payments of other types are cleared before the
                                            // plugin's payment is set. The point-of-sale name from
                                            // the split check is passed to SetPayments.
                                            ClearNotELSAVIAPayments(order);
                                            // The check above returned neither NeedToSplit nor
                                            // AlreadySplitted, but its PointOfSale may still be
                                            // set, and its name is passed on.
                                            order = SetPayments(request, body, operations, order.Id, needToSplitBeforePayment.PointOfSale?.Name);

                                            // Only a positive bonus_to_apply calls SetLoyality.
                                            // Zero skips it.
                                            if (body != null && body.bonus_to_apply > 0)
                                            {
                                                // Bonuses are applied only after the plugin's
                                                // payment exists. The order is then re-read, because
                                                // SetLoyality changes it.
                                                SetLoyality(response, body, operations, order.Id, order,
                                                    body?.bonus_to_apply ?? 0);

                                                order = PluginContext.Operations.GetOrderById(order.Id);
                                            }

                                            // payment may be null when no payment of the plugin's
                                            // type exists. It is read only in the PayOrder catch
                                            // below.
                                            var payment = order.Payments.
                                                FirstOrDefault(x => x.Type.Id == TallaRel.PaymentType.Id);

                                            // The order is closed only when all payments together
                                            // reach ResultSum. Otherwise it stays open and "Skip
                                            // PayOrder" is logged, but the answer still lists the
                                            // order with success.
                                            if (order.Payments.
                                                    Sum(a => a.Sum) >= order.ResultSum)
                                            {
                                                // fiscalChequeAfterPayment was computed before any
                                                // payment changed. The order's current fiscal state
                                                // is checked again here.
                                                if (fiscalChequeAfterPayment
                                                    && !order.IsFiscalizedBeforePayment)
                                                {
                                                    try
                                                    {
                                                        // A cheque that is due is printed before PayOrder.
                                                        // The order is then re-read so PayOrder sees its new
                                                        // fiscal state.
                                                        PrintFiscalChequeBeforePayment(operations, order, needToSplitBeforePayment, chequeAdditionalInfo);
                                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                                    }
                                                    catch (PaymentActionFailedException ex)
                                                    {
                                                        // Every failure here first removes the payments this
                                                        // request added. The exception type then picks the
                                                        // answer: a busy register becomes
                                                        // PaymentRetryLaterException (UnknownError), and any
                                                        // other payment-action failure becomes
                                                        // NotAvailableException (FnNotAvailable).
                                                        ClearPaymentsAddedInRequest(order.Id, prepaidGuids);
                                                        // The helper may find no message. The fixed text
                                                        // about the fiscal register is then used for both
                                                        // the retry answer and the not-available answer.
                                                        string message = Helper.GetPaymentActionFailedMessage(ex);
                                                        PluginContext.Log.Error(
                                                            "Во время фискализации произошла ошибка: " + message);
                                                        if (Helper.IsCashRegisterBusy(ex))
                                                            throw new PaymentRetryLaterException(message ??
                                                                "Проверьте доступность фискального регистратора");
                                                        throw new NotAvailableException(message ??
                                                            "Проверьте доступность фискального регистратора");
                                                    }
                                                    catch (ConstraintViolationException ex)
                                                    {
                                                        ClearPaymentsAddedInRequest(order.Id, prepaidGuids);
                                                        ErrorLog.Write("Не удалось фискализировать заказ", ex);
                                                        // A closed cash-register session gets its own code,
                                                        // CashRegisterSessionIsClosed. The break leaves the
                                                        // switch, and the finally still sends the answer.
                                                        // Other constraint violations are rethrown to the
                                                        // pay_order catch and answered as CurrencyNotFound.
                                                        if (Helper.IsCafeSessionClosed(ex))
                                                        {
                                                            response.success = false;
                                                            response.error_code = "CashRegisterSessionIsClosed";
                                                            successSend = true;
                                                            break;
                                                        }
                                                        throw;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        ClearPaymentsAddedInRequest(order.Id, prepaidGuids);
                                                        ErrorLog.Write(ex);
                                                        // This English exception text is the only thing used
                                                        // to recognise an interrupted fiscalization, which
                                                        // is answered as RefundNeeded. Any other error is
                                                        // rethrown unchanged.
                                                        if ((ex.Message ?? string.Empty).Contains("The fiscalization of the order failed or was interrupted"))
                                                            throw new RefundNeededException("Заказ не фискализован");
                                                        throw;
                                                    }
                                                }

                                                // With close_order_on_payment off, the order keeps
                                                // its payments but is not closed. Staff get a
                                                // notification to close it by hand.
                                                if (Settings.Default.close_order_on_payment)
                                                {
                                                    PluginContext.Log.Info("PayOrder");
                                                    try
                                                    {
                                                        // fiscalizedLocally is used only in the log line.
                                                        // PayOrder is called the same way whatever it holds.
                                                        bool fiscalizedLocally =
                                                            order.Payments
                                                                .FirstOrDefault(x =>
                                                                    x.Type.Id == TallaRel.PaymentType.Id)
                                                                ?.IsFiscalizedLocally ?? false;
                                                        PluginContext.Log.Info("Фискализован локально " + fiscalizedLocally);
                                                        // After a successful close, the answer below reads
                                                        // the order again, so it shows the closed state.
                                                        PayOrder(operations, order, chequeAdditionalInfo);
                                                    }
                                                    catch (EntityAlreadyInUseException)
                                                    {
                                                        // A locked order is not cached, so a retry with the
                                                        // same id runs the payment again. The error on
                                                        // screen asks the cashier to leave the order.
                                                        cacheResult = false;
                                                        PluginContext.Log.Error("Заказ заблокирован");
                                                        response.success = false;
                                                        response.description = "Заказ заблокирован";
                                                        // This catch doesn't rethrow. The case goes on to
                                                        // build the order list below, so the answer carries
                                                        // success false with OrderBlocked, and also the
                                                        // order.
                                                        response.error_code = "OrderBlocked";
                                                        PluginContext.Operations.AddErrorMessage(
                                                            "ELSAVIA - заказ заблокирован. Необходимо выйти из заказа.", "ELSAVIA");
                                                    }
                                                    catch (ConstraintViolationException ex)
                                                    {
                                                        // Unlike the fiscal cheque step, a failed close
                                                        // doesn't remove the payments this request added.
                                                        ErrorLog.Write("Не удалось провести оплату", ex);
                                                        if (Helper.IsCafeSessionClosed(ex))
                                                        {
                                                            response.success = false;
                                                            response.error_code = "CashRegisterSessionIsClosed";
                                                            successSend = true;
                                                            break;
                                                        }
                                                        PluginContext.Log.Warn("pay_order: заказ не закрыт из-за ConstraintViolationException, отвечаем ошибкой");
                                                        throw;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // When the plugin's payment was processed
                                                        // externally, the error is rethrown unchanged to the
                                                        // pay_order catches instead of becoming
                                                        // RefundNeeded.
                                                        if (payment.IsProcessedExternally)
                                                            throw;
                                                        ErrorLog.Write(ex);
                                                        // The checks run in this order: a busy register or a
                                                        // rejected operation gets a retry answer with
                                                        // UnknownError, and everything else becomes
                                                        // RefundNeeded with the payment error message.
                                                        if (Helper.IsCashRegisterBusy(ex))
                                                            throw new PaymentRetryLaterException(
                                                                Helper.GetPaymentErrorMessage(ex));
                                                        if (Helper.IsOrderPaymentRejected(ex))
                                                            throw new PaymentRetryLaterException(
                                                                "Касса отклонила операцию. Проверьте сообщение на экране кассы и устраните причину");
                                                        // Example: a generic failure during PayOrder, with
                                                        // the register neither busy nor rejecting, becomes
                                                        // RefundNeeded. It carries GetPaymentErrorMessage's
                                                        // text, unless the plugin's payment was processed
                                                        // externally.
                                                        throw new RefundNeededException(
                                                            Helper.GetPaymentErrorMessage(ex));
                                                    }
                                                }
                                                else
                                                {
                                                    // The order keeps its payments and only the
                                                    // notification is shown. The answer below still
                                                    // lists it as a success.
                                                    PluginContext.Log.Info("PayOrder manually");
                                                    PluginContext.Operations.AddNotificationMessage("ELSAVIA: Заказ " + order.Number + " - Оплачен. Закройте заказ вручную", "ELSAVIAPlugin");
                                                }
                                            }
                                            else
                                                PluginContext.Log.Info("Skip PayOrder " + order.Number);

                                            // The point-of-sale name from the split check is
                                            // passed to ConvertToOrder for the answer.
                                            response.data = new
                                            {
                                                orders = new List<Models.Order>
                                                {
                                                    ConvertToOrder(
                                                        PluginContext.Operations.GetOrderById(order.Id),
                                                        needToSplitBeforePayment.PointOfSale?.Name, null, false, true, null)
                                                }
                                            };
                                        }
                                    }
                                    catch (ConstraintViolationException ex)
                                    {
                                        // Each of these catches clears cacheResult, so a failed
                                        // payment is never replayed from the store. Each one also
                                        // shows a message on the till screen.
                                        cacheResult = false;
                                        ErrorLog.Write(ex);
                                        response.success = false;
                                        response.description = ex.Message;
                                        response.error_code = "CurrencyNotFound";
                                        PluginContext.Operations.AddErrorMessage(
                                            "ELSAVIA - ошибка оплаты" + ex.Message, "ELSAVIA");
                                    }
                                    catch (RefundNeededException ex)
                                    {
                                        // This catch receives every RefundNeededException from the
                                        // try. That includes the refused split bonuses, the
                                        // disallowed partial payment, and the interrupted
                                        // fiscalization.
                                        cacheResult = false;
                                        ErrorLog.Write(ex);
                                        response.success = false;
                                        response.description = ex.Message;
                                        response.error_code = "RefundNeeded";
                                        PluginContext.Operations.AddErrorMessage(
                                            "ELSAVIA - ошибка оплаты. " + ex.Message, "ELSAVIA");
                                    }
                                    catch (NotAvailableException ex)
                                    {
                                        // NotAvailableException comes from the fiscal cheque step
                                        // above.
                                        cacheResult = false;
                                        ErrorLog.Write(ex);
                                        response.success = false;
                                        response.description = ex.Message;
                                        response.error_code = "FnNotAvailable";
                                        PluginContext.Operations.AddErrorMessage(
                                            "ELSAVIA - ошибка фискализации. " + ex.Message, "ELSAVIA");
                                    }
                                    catch (PaymentRetryLaterException ex)
                                    {
                                        // A busy register and a rejected operation both become
                                        // this exception, and both are answered with UnknownError.
                                        cacheResult = false;
                                        ErrorLog.Write(ex);
                                        response.success = false;
                                        response.description = ex.Message;
                                        response.error_code = "UnknownError";
                                        PluginContext.Operations.AddErrorMessage(
                                            "ELSAVIA - ошибка фискализации. " + ex.Message, "ELSAVIA");
                                    }
                                    catch (AlreadyPayedByAnotherTypeException ex)
                                    {
                                        // Only the already-fiscalized path above throws this
                                        // exception.
                                        cacheResult = false;
                                        ErrorLog.Write(ex);
                                        response.success = false;
                                        response.description = ex.Message;
                                        response.error_code = "PaymentError";
                                        PluginContext.Operations.AddErrorMessage(
                                            "ELSAVIA - ошибка оплаты. " + ex.Message, "ELSAVIA");
                                    }
                                    catch (EntityAlreadyInUseException)
                                    {
                                        // A lock reported outside PayOrder's own catch, for
                                        // example by SetPayments, ends here. Unlike that inner
                                        // catch, this one ends the case without listing the order.
                                        cacheResult = false;
                                        PluginContext.Log.Error("Заказ заблокирован");
                                        response.success = false;
                                        response.description = "Заказ заблокирован";
                                        response.error_code = "OrderBlocked";
                                        PluginContext.Operations.AddErrorMessage(
                                            "ELSAVIA - заказ заблокирован. Необходимо выйти из заказа.", "ELSAVIA");
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLog.Write(ex);
                                        if (ex is EntityAlreadyInUseException) ex = new EntityAlreadyInUseException("Заказ заблокирован");
                                        response.success = false;
                                        // The general failure path first looks for a split of the
                                        // requested order. If every child order is found and
                                        // closed, the payment counts as done, and a success answer
                                        // lists the children.
                                        var errorOrder = PluginContext.Operations.TryGetOrderById(body?.order_id ?? Guid.Empty);
                                        // The exception is passed along with the order id and the
                                        // order. An empty list means no split applies, and the
                                        // error answer follows.
                                        List<Guid> childrensOrderIds =
                                            ExternalDataHelper.HandleSplittedOrders(body?.order_id, errorOrder, ex);
                                        // Each id goes through TryGetOrderById, so a child that
                                        // can't be found is null at the same index. The log below
                                        // pairs them by that index.
                                        var childOrders = childrensOrderIds
                                            .Select(o => PluginContext.Operations.TryGetOrderById(o)).ToList();

                                        if (childOrders.Any() && childOrders.All(o => o != null && o.Status == OrderStatus.Closed))
                                        {
                                            response.success = true;
                                            response.data = new
                                            {
                                                orders =
                                                    childOrders.Select(o => ConvertToOrder(o, null, null, false, true, null)).ToList()
                                            };
                                            // cacheResult is not cleared here. If nothing above
                                            // cleared it, this success is stored under the request
                                            // id.
                                            break;
                                        }

                                        // A split with some children open or not found falls
                                        // through to an error answer. Each child id is logged with
                                        // its status, or with "не найден".
                                        if (childOrders.Any())
                                        {
                                            PluginContext.Log.Warn(
                                                string.Format("Заказ {0} разделён, но не все дочерние заказы закрыты: ", body?.order_id)
                                                + string.Join(", ", childOrders.Select((o, i) =>
                                                    string.Format("{0} {1}", childrensOrderIds[i], o == null ? "не найден" : o.Status.ToString()))));
                                        }

                                        var elsaviaPayment = errorOrder?.Payments.FirstOrDefault(x =>
                                            x.Type.Id == TallaRel.PaymentType.Id);
                                        // An externally processed payment of the plugin's type is
                                        // rethrown to the outermost handlers. Any other case
                                        // clears caching and answers RefundNeeded, or UnknownError
                                        // when the register is busy.
                                        if (elsaviaPayment != null && elsaviaPayment.IsProcessedExternally)
                                            throw;
                                        cacheResult = false;
                                        response.description = Helper.GetPaymentErrorMessage(ex);
                                        // busy is judged here from the exception with
                                        // IsCashRegisterBusy. The outer
                                        // PaymentActionFailedException catch reads ex.Details
                                        // instead.
                                        response.error_code = Helper.IsCashRegisterBusy(ex) ? "UnknownError" : "RefundNeeded";
                                        PluginContext.Operations.AddErrorMessage("ELSAVIA - ошибка оплаты. " + response.description, "ELSAVIA");
                                    }
                                    break;
                                }
                                case "hold_booking":
                                {
                                    try
                                    {
                                        // A body that can't be read lands in this case's general
                                        // catch, with UnknownError.
                                        var data = request.data.ToObject<BanquetBody>();
                                        // The booking is refused with InvalidInn unless
                                        // InnHelper.InnExists accepts the INN from the request.
                                        // This check comes before any client is looked up or
                                        // created.
                                        if (!InnHelper.InnExists(data.inn))
                                        {
                                            PluginContext.Log.Error("Ошибка создания бронирования");
                                            response.success = false;
                                            response.description =
                                                "Ошибка создания бронирования, инн не совпадает";
                                            response.error_code = "InvalidInn";
                                            break;
                                        }

                                        // The client is looked up by phone first. Only an unknown
                                        // phone creates a new client.
                                        var client =
                                            PluginContext.Operations.TryGetClientByPhone(data.phone,
                                                CredentialsHelper.GetCredentials());
                                        if (client == null)
                                        {
                                            // When both name parts are empty, the result is a
                                            // single space. IsNullOrWhiteSpace treats that as
                                            // blank, so the client is named "Гость".
                                            var name = data.first_name + " " + data.last_name;
                                            if (String.IsNullOrWhiteSpace(name))
                                            {
                                                name = "Гость";
                                            }
                                            // The new client gets a fresh random id, the name, the
                                            // phone as its main phone, the bonus card from the
                                            // request, and the current local time.
                                            client = OperationServiceExtensions.CreateClient(PluginContext.Operations, Guid.NewGuid(), name, new List<PhoneDto>()
                                            {
                                                new PhoneDto()
                                                {
                                                    IsMain = true,
                                                    PhoneValue = data.phone,
                                                },
                                            }, data.bonus_card, DateTime.Now, PluginContext.Operations.AuthenticateByPin(
                                                "PIN_PLACEHOLDER"));
                                        }
                                        // The start is the requested date at midnight plus the
                                        // time of day, and the end adds duration minutes. Example:
                                        // a time of 19:30 with a duration of 150 gives 19:30 to
                                        // 22:00.
                                        var dateWithoutTime = data.date.Date;
                                        var dateTime = dateWithoutTime.Add(data.time);
                                        var endTime = dateTime.Add(TimeSpan.FromMinutes(data.duration));
                                        PluginContext.Log.Info("Date is " + dateTime);
                                        // CanCreateReserve takes the end before the start. When it
                                        // refuses, the answer is TableUnavailable, and a client
                                        // created just above is kept.
                                        if (!CanCreateReserve(data.table_id_list, endTime, dateTime))
                                        {
                                            response.success = false;
                                            response.description =
                                                "Невозможно создать банкет на указанное время";
                                            response.error_code = "TableUnavailable";
                                            break;
                                        }

                                        var editSession = PluginContext.Operations.CreateEditSession();
                                        // The banquet exists only as a stub until SubmitChanges.
                                        // The comment, guest count and duration go through the
                                        // same edit session and are committed together, and
                                        // Get(newReserveStub) returns the saved reserve.
                                        var newReserveStub = editSession.CreateBanquet(dateTime,
                                            "ELSAVIA: " + data.event_type,
                                            client, data.table_id_list.Select(x => PluginContext.Operations.GetTableById(x))
                                                .ToList(), Guid.Empty);

                                        // An empty comment leaves the banquet without one. Guest
                                        // count and duration are always set.
                                        if (!String.IsNullOrEmpty(data.comment))
                                            editSession.ChangeReserveComment(data.comment, newReserveStub);
                                        editSession.ChangeReserveGuestsCount(data.guest_count, newReserveStub);
                                        editSession.ChangeReserveDuration(TimeSpan.FromMinutes(data.duration), newReserveStub);
                                        // A failure in SubmitChanges is caught below. A client
                                        // created earlier in this case stays.
                                        var newReserve =
                                            PluginContext.Operations.SubmitChanges(editSession,
                                                CredentialsHelper.GetCredentials()).Get(newReserveStub);
                                        PluginContext.Log.Info($"hold_booking: создана бронь {LogFormatHelper.Reserve(newReserve)}");
                                        // This background thread for the reserve is separate from
                                        // the confirmation waiter further down. Being a background
                                        // thread, it doesn't keep the process alive.
                                        new Thread(new HoldBookingAutoCancel { owner = new HoldBookingOwner { websocket = this }, reserveId = newReserve.Id }.Run) { IsBackground = true }.Start();

                                        // booking_expire is local time, now plus booking_timeout,
                                        // in "yyyy-MM-dd HH:mm:ss". It is computed before the
                                        // waiter starts.
                                        response.data = new
                                        {
                                            booking_id = newReserve.Id,
                                            booking_expire =
                                                (DateTime.Now + Settings.Default.booking_timeout).ToString(
                                                    "yyyy-MM-dd HH:mm:ss"),
                                            status = "pending",
                                            classificators = new List<Models.Classificator>()
                                            {
                                                new Models.Classificator()
                                                {
                                                    // name is always "-", and inn echoes the request.
                                                    name = "-",
                                                    inn = data.inn
                                                }
                                            }
                                        };
                                        response.success = true;
                                        // The reserve and its tables are recorded with CashHelper
                                        // before the answer is sent.
                                        CashHelper.AddReserve(newReserve.Id, data.table_id_list);

                                        // The id is copied into a local so that the waiter closure
                                        // can use it.
                                        var reserveId = newReserve.Id;
                                        // A background waiter handles the booking confirmation.
                                        // The hold_booking answer is sent right away and doesn't
                                        // wait for it. All waiters share
                                        // update_booking_status_sync.
                                        Task.Run(() =>
                                        {
                                            // booking_timeout is re-read on every pass of the loop
                                            // below. A value saved by another waiter in the
                                            // meantime therefore changes this waiter's limit.
                                            PluginContext.Log.Info($"hold_booking: ожидаем подтверждения брони {reserveId} до {Settings.Default.booking_timeout}");
                                            lock (update_booking_status_sync)
                                            {
                                                var idx = 0;
                                                while (true)
                                                {
                                                    // idx grows by 10 on each pass to match the 10 ms
                                                    // waits, so it roughly counts elapsed milliseconds.
                                                    // Example: a booking_timeout of 5 minutes is 300,000
                                                    // ms, about 30,000 passes.
                                                    if (idx > Settings.Default.booking_timeout.TotalMilliseconds)
                                                    {
                                                        PluginContext.Log.Info($"Нет ответа от кассы по броне {reserveId}");

                                                        // On timeout, the service is told the booking is
                                                        // unpaid, with success false. The reserve is removed
                                                        // only when remove_reserve_after_timeout is set. A
                                                        // failed removal is only logged, and the loop still
                                                        // ends.
                                                        var timeoutBody = new ClientResponse()
                                                        {
                                                            booking_id = reserveId.ToString(),
                                                            paid = false
                                                        };
                                                        // The timeout message reuses the hold_booking
                                                        // request's id, request_id and version.
                                                        var request_response_request = new StandartRequest()
                                                        {
                                                            method = "update_booking_status",
                                                            id = request.id,
                                                            request_id = request.request_id,
                                                            data = timeoutBody,
                                                            success = false,
                                                            version = request.version
                                                        };

                                                        string request_response_string =
                                                            JsonConvert.SerializeObject(request_response_request);
                                                        PluginContext.Log.Info("Response: " + RemoteTerminalHelper.MaskSecrets(request_response_string));
                                                        Send(request_response_string);

                                                        if (Settings.Default.remove_reserve_after_timeout)
                                                        {
                                                            try
                                                            {
                                                                PluginContext.Operations.RemoveReserve(
                                                                    PluginContext.Operations.GetReserveById(reserveId), null,
                                                                    CredentialsHelper.GetCredentials());
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                ErrorLog.Write(ex);
                                                            }
                                                        }

                                                        // This break ends the while loop, which releases the
                                                        // lock and ends the waiter.
                                                        break;
                                                    }
                                                    // Monitor.Wait releases update_booking_status_sync
                                                    // for up to 10 ms and then takes it back. Other
                                                    // waiters can run a pass in that gap.
                                                    Monitor.Wait(update_booking_status_sync, 10);
                                                    // The thread already holds this lock, so TryEnter
                                                    // succeeds at once and only raises the hold count.
                                                    // Each path then calls Exit to lower it again.
                                                    if (Monitor.TryEnter(update_booking_status_sync, 10))
                                                    {
                                                        // update_booking_status serves here as a lock and
                                                        // also holds the waits that TrySetResult completes.
                                                        // TryEnter with 1 ms only tests whether it is free.
                                                        if (Monitor.TryEnter(update_booking_status, 1))
                                                        {
                                                            PluginContext.Log.Info(
                                                                $"update_booking_status: ответ от кассы {reserveId} IsTimeout {Settings.Default.booking_timeout}  ");
                                                            // booking_timeout is reset from initial_timeout,
                                                            // read as milliseconds, and saved. The next hold
                                                            // then starts from that value.
                                                            Settings.Default.booking_timeout =
                                                                TimeSpan.FromMilliseconds(Settings.Default
                                                                    .initial_timeout);
                                                            // booking_timeout is user-scoped, so Save keeps the
                                                            // reset value across restarts.
                                                            Settings.Default.Save();
                                                            // The ids and success passed here are those of the
                                                            // hold_booking request itself. False means no wait
                                                            // is registered under that id any more.
                                                            if (!update_booking_status.TrySetResult(request.id, request.success, out var id))
                                                            {
                                                                PluginContext.Log.Warn($"update_booking_status: ответ на запрос {request.id}, который уже не ждём (таймаут или перезапуск плагина)");
                                                                // Both monitors are released once, matching the two
                                                                // TryEnter calls. The lock statement releases its
                                                                // own hold when the loop ends.
                                                                Monitor.Exit(update_booking_status);
                                                                Monitor.Exit(update_booking_status_sync);
                                                                break;
                                                            }

                                                            PluginContext.Log.Info(
                                                                $"Update booking status for reserve: {id} {(!request.success ? "С ошибкой" : "Успешно")}");

                                                            // The hold_booking request's own data is read as a
                                                            // ClientResponse and sent back under the method name
                                                            // update_booking_status.
                                                            var confirmedBody = request.data.ToObject<ClientResponse>();
                                                            var request_response_request = new StandartRequest()
                                                            {
                                                                method = "update_booking_status",
                                                                id = request.id,
                                                                request_id = request.request_id,
                                                                data = confirmedBody,
                                                                success = request.success,
                                                                version = request.version
                                                            };

                                                            string request_response_string =
                                                                JsonConvert.SerializeObject(
                                                                    request_response_request);
                                                            PluginContext.Log.Info("Response: " + RemoteTerminalHelper.MaskSecrets(request_response_string));
                                                            Send(request_response_string);

                                                            Monitor.Exit(update_booking_status);
                                                            Monitor.Exit(update_booking_status_sync);
                                                            break;
                                                        }
                                                        // Only the extra hold from TryEnter is released. The
                                                        // lock statement's hold remains, and the loop tries
                                                        // again after the next wait.
                                                        Monitor.Exit(update_booking_status_sync);
                                                    }

                                                    idx += 10;
                                                }
                                            }
                                        });
                                    }
                                    catch (ConstraintViolationException ex)
                                    {
                                        // A constraint violation while creating the client or the
                                        // banquet is answered as CurrencyNotFound and is not
                                        // stored.
                                        cacheResult = false;
                                        ErrorLog.Write(ex);
                                        response.success = false;
                                        response.description = ex.Message;
                                        response.error_code = "CurrencyNotFound";
                                        PluginContext.Operations.AddErrorMessage(
                                            "ELSAVIA - ошибка создания бронирования. " + ex.Message, "ELSAVIA");
                                    }
                                    catch (EntityAlreadyInUseException)
                                    {
                                        // This catch leaves cacheResult true, so the blocked
                                        // answer is stored unless CanCacheResponse refuses
                                        // OrderBlocked.
                                        PluginContext.Log.Error("Заказ заблокирован");
                                        response.success = false;
                                        response.description = "Заказ заблокирован";
                                        response.error_code = "OrderBlocked";
                                    }
                                    catch (Exception ex)
                                    {
                                        // cacheResult also stays true here. A retry with the same
                                        // id gets this stored failure unless CanCacheResponse
                                        // refuses UnknownError.
                                        response.success = false;
                                        response.error_code = "UnknownError";
                                        response.description = Helper.GetPaymentErrorMessage(ex);
                                        ErrorLog.Write(ex);
                                    }
                                    break;
                                }
                                // This case follows pay_order up to the fiscal cheque. Payments
                                // are set and the cheque is printed before payment, but no order
                                // is closed here.
                                case "intent_pay_order":
                                {
                                    if (TallaRel.PaymentType == null)
                                    {
                                        PluginContext.Log.Error("Тип оплаты ELSAVIA не настроен");
                                        response.success = false;
                                        response.description = "Тип оплаты ELSAVIA не настроен";
                                        // As in pay_order, cacheResult is not cleared, so this
                                        // refusal may be stored under the request id.
                                        response.error_code = "CurrencyNotFound";
                                        break;
                                    }

                                    // The body is parsed outside the try, so a malformed body goes
                                    // to the outermost handlers.
                                    var body = request.data.ToObject<Body>();

                                    try
                                    {
                                        var operations = PluginContext.Operations;
                                        var orderId = body.order_id;
                                        // order starts as the TryGetOrderById result. GetOrderById
                                        // is tried below only when that result is null.
                                        var order = PluginContext.Operations.TryGetOrderById(orderId.Value);
                                        var splittedGroup = ExternalDataHelper.FindProcessedSplitGroup(
                                            orderId.Value, order, body);
                                        // A split already recorded for this order is handled as a
                                        // group through ProcessSplitChildOrders, and the order
                                        // from the request is not fiscalized itself.
                                        if (splittedGroup != null)
                                        {
                                            PluginContext.Log.Info(
                                                $"Заказ {splittedGroup.ParentOrderId} уже разделён по ФР на {string.Join(",", splittedGroup.ChildOrderIds)}, обрабатываем дочерние заказы (запрос по заказу {orderId})");
                                            // Unlike pay_order, a recorded split group whose total
                                            // differs from the request is refused with
                                            // RefundNeeded. There is no fallback to the requested
                                            // order.
                                            if (splittedGroup.Sum != body.sum + body.bonus_to_apply)
                                            {
                                                PluginContext.Log.Warn(
                                                    $"Сумма в запросе {body.sum} (бонусы {body.bonus_to_apply}) не равна сумме дочерних заказов {splittedGroup.Sum}");
                                                throw new RefundNeededException(
                                                    "Суммы не совпадают. Сумма запроса не равна сумме заказов после разделения по ФР.");
                                            }

                                            // The first child supplies the cheque additional info
                                            // for the whole group, as in pay_order.
                                            var firstChildOrder = PluginContext.Operations.GetOrderById(splittedGroup.ChildOrderIds[0]);
                                            var splitGroupExternalData = new ExternalData
                                            {
                                                MainOrderId = splittedGroup.ParentOrderId,
                                                SplitByCashRegisters = true
                                            };

                                            // Unlike ProcessSplitChildOrdersOnPayment in
                                            // pay_order, this call also gets the parent order id.
                                            if (!ProcessSplitChildOrders(
                                                    request, response, body, operations,
                                                    splittedGroup.ParentOrderId, splittedGroup.ChildOrderIds, splitGroupExternalData,
                                                    SetChequeAdditionalInfo(body, firstChildOrder), ref cacheResult))
                                            {
                                                successSend = true;
                                                break;
                                            }

                                            break;
                                        }

                                        if (order == null)
                                            order = PluginContext.Operations.GetOrderById(orderId.Value);
                                        // Items are checked first, against this order alone with
                                        // no origin orders. The state and sum checks come after,
                                        // and they may replace order through ref.
                                        if (!ValidateRequestedItems(body, response, order, Array.Empty<IOrder>()))
                                            break;
                                        // ValidateOrderState gets false here, where pay_order
                                        // passes true.
                                        ValidateOrderState(body, request.id, response, operations, false, ref order);
                                        ValidateOrderSum(body.sum, body.bonus_to_apply, ref order);
                                        if (order.ReserveId.HasValue)
                                            order = ValidateReserve(order);

                                        // A payment type that doesn't print cheques has nothing to
                                        // fiscalize. The order is returned without any change.
                                        if (!TallaRel.PaymentType.PrintCheque)
                                        {
                                            response.data = new
                                            {
                                                orders = new List<Models.Order>
                                                {
                                                    ConvertToOrder(
                                                        PluginContext.Operations.GetOrderById(order.Id), null, null, false, false, null)
                                                },
                                                info = ""
                                            };
                                            PluginContext.Log.Info("Тип оплаты не фискальный");
                                            break;
                                        }

                                        // An order already fiscalized, and either past New or with
                                        // exactly the requested total, gets no new cheque. The
                                        // plugin's payment is added if it is missing, and the
                                        // request is checked against the order's total.
                                        if (order.IsFiscalizedBeforePayment
                                            && (order.Status != OrderStatus.New || order.ResultSum == body.sum))
                                        {
                                            // A fiscalized order without a non-prepay payment of
                                            // the plugin's type gets one now, with no
                                            // point-of-sale name.
                                            if (!order.Payments.Any(x => x.Type.Id == TallaRel.PaymentType?.Id && !x.IsPrepay))
                                            {
                                                ClearNotELSAVIAPayments(order);
                                                order = SetPayments(request, body, operations, order.Id, null);
                                            }

                                            var fiscalizedDiscountSum = order.Payments.Where(x => x.IsProcessedAsDiscount).Sum(x => x.Sum);
                                            // The sum must equal ResultSum minus payments
                                            // processed as discount. Example: ResultSum 1500 with
                                            // 200 processed as discount requires a sum of 1300,
                                            // and anything else is RefundNeeded.
                                            if (body.sum != order.ResultSum - fiscalizedDiscountSum)
                                            {
                                                PluginContext.Log.Warn(string.Format(
                                                    "Сумма в запросе {0} не равна сумме заказа {1} (ResultSum={2}, DiscountSum={3})",
                                                    body.sum, order.ResultSum - fiscalizedDiscountSum,
                                                    order.ResultSum, fiscalizedDiscountSum));
                                                throw new RefundNeededException(
                                                    "Суммы не совпадают. Возможно двойное применение лояльности.");
                                            }

                                            // Bonuses are applied after the sum check, so a
                                            // mismatch is refused before any bonus is written off.
                                            if (body != null && body.bonus_to_apply > 0)
                                            {
                                                SetLoyality(response, body, operations, order.Id, order,
                                                    body?.bonus_to_apply ?? 0);
                                                order = PluginContext.Operations.GetOrderById(order.Id);
                                            }

                                            response.data = new
                                            {
                                                orders = new List<Models.Order>
                                                {
                                                    ConvertToOrder(
                                                        PluginContext.Operations.GetOrderById(order.Id), null, null, false, false, null)
                                                },
                                                info = ""
                                            };
                                            PluginContext.Log.Info("Заказ уже фискализован");
                                            break;
                                        }

                                        // The credentials flag is false here, where pay_order
                                        // passes true.
                                        operations.ChangeOrderComment("ElsaviaTipsPayment",
                                            PluginContext.Operations.GetOrderById(order.Id),
                                            CredentialsHelper.GetCredentials(null, false));
                                        // An intent that stops at the payment-total check below is
                                        // answered with this empty object and success.
                                        response.data = new { };

                                        IOrder newOrder = null;
                                        PluginContext.Log.Info(string.Format("data.sum {0} order.ResultSum {1}",
                                            body.sum, order.ResultSum));
                                        var prepay_sum = order.Payments.Where(x => x.IsPrepay).Sum(x => x.Sum);
                                        var discount_sum = order.Payments.Where(x => x.IsProcessedAsDiscount).Sum(x => x.Sum);
                                        // Example: ResultSum 1200 with no bonus, prepay 200 and
                                        // discount 0 gives 1000. A sum of 600 with items then
                                        // moves those items to a new order.
                                        var need_pay = order.ResultSum
                                                       - body.bonus_to_apply
                                                       - prepay_sum - discount_sum;
                                        // The same partial-payment rule as pay_order applies:
                                        // listed items plus a sum below what is owed move those
                                        // items to a new order.
                                        if (body.sum < need_pay && body.items != null)
                                        {
                                            if (!PluginSettings.Default.multi_entity_enabled)
                                                throw new RefundNeededException(
                                                    "Раздельная оплата заказа не разрешена");
                                            newOrder = MoveProductItemToDestOrder(body, operations, order, newOrder);
                                            if (newOrder != null)
                                                PluginContext.Log.Info(
                                                    $"Переносим продукты их заказа {order.Id} в новый заказ {newOrder.Id}");
                                        }

                                        if (newOrder != null)
                                        {
                                            // As in pay_order, the link to the requested order is
                                            // saved before order switches to the new one.
                                            ExternalDataHelper.SaveExternalData(body.order_id.Value, order, newOrder);
                                            orderId = newOrder.Id;
                                            order = PluginContext.Operations.GetOrderById(newOrder.Id);
                                        }

                                        // Here the cheque info always comes from
                                        // SetChequeAdditionalInfo on the order being fiscalized.
                                        // pay_order uses the order's own info or the email.
                                        var additionalInfo =
                                            SetChequeAdditionalInfo(body, order);
                                        // The split check runs on a fresh read of the order.
                                        var needToSplitBeforePayment = PluginContext.Operations.NeedToSplitOrderBeforePayment(operations.GetOrderById(order.Id));

                                        if (needToSplitBeforePayment.CheckSplitRequiredResult == CheckSplitRequiredResult.NeedToSplit
                                            ||
                                            needToSplitBeforePayment.CheckSplitRequiredResult ==
                                            CheckSplitRequiredResult.AlreadySplitted)
                                        {
                                            PluginContext.Log.Info("CheckSplitRequired");

                                            // Bonuses are refused before the split, as in
                                            // pay_order.
                                            if (body.bonus_to_apply > 0)
                                            {
                                                throw new RefundNeededException(
                                                    "Нельзя списывать бонусы в заказе на 2 юрлица");
                                            }

                                            var externalData = PluginContext.Operations.TryGetOrderExternalDataByKey(
                                                    PluginContext.Operations.GetOrderById(order.Id), "elsaviaSplitPaymentData");
                                            var splittedOrders = operations.SplitOrderBetweenCashRegisters(
                                                PluginContext.Operations.GetOrderById(order.Id),
                                                CredentialsHelper.GetCredentials());

                                            ExternalDataHelper.SaveExternalData(order, externalData, splittedOrders);

                                            var childOrderExternalData = new ExternalData
                                            {
                                                MainOrderId = order.Id,
                                                SplitByCashRegisters = true
                                            };

                                            if (!ProcessSplitChildOrders(
                                                    request, response, body, operations,
                                                    order.Id, splittedOrders.Select(x => x.Id).ToList(), childOrderExternalData,
                                                    additionalInfo, ref cacheResult))
                                            {
                                                successSend = true;
                                                break;
                                            }

                                            break;
                                        }

                                        // These are the payment ids that existed before this
                                        // request. ClearPaymentsAddedInRequest uses them to remove
                                        // only what this request added if printing fails.
                                        var prepaidGuids = new HashSet<Guid>(
                                            order.Payments.Select(x => x.Id));
                                        // Payments are set only when no non-prepay payment of the
                                        // plugin's type exists yet. A repeated intent for the same
                                        // order therefore doesn't add a second one.
                                        if (order.Payments.Any(x => x.Type.Id == TallaRel.PaymentType?.Id && !x.IsPrepay) == false)
                                        {
                                            ClearNotELSAVIAPayments(order);
                                            order = SetPayments(request, body, operations, order.Id, needToSplitBeforePayment.PointOfSale?.Name);
                                        }

                                        // The order is re-read so the bonus step and the sum check
                                        // work on the current payments.
                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                        if (body != null && body.bonus_to_apply > 0)
                                        {
                                            SetLoyality(response, body, operations, order.Id, order,
                                                body?.bonus_to_apply ?? 0);

                                            order = PluginContext.Operations.GetOrderById(order.Id);
                                        }

                                        // This is null when no payment of the plugin's type
                                        // exists. It is read in the general catch of the print
                                        // step below.
                                        var elsaviaPayment = order.Payments.
                                            FirstOrDefault(x => x.Type.Id == TallaRel.PaymentType?.Id);

                                        // The cheque is printed only when payments reach
                                        // ResultSum. Otherwise nothing is printed, and the empty
                                        // data object set above is the answer.
                                        if (order.Payments.
                                                Sum(a => a.Sum) >= order.ResultSum)
                                        {
                                            PluginContext.Log.Info($"PrintFiscalChequeBeforePaymentOrder {order.Id} {order.Number}");
                                            try
                                            {
                                                // Without point-of-sale data, OFD support is
                                                // assumed. The cheque is printed only with OFD
                                                // support and never for delivery orders, but the
                                                // answer lists the order in every case.
                                                bool isOfdSupported = needToSplitBeforePayment.PointOfSale?.CashRegister?.IsOfdSupported ?? true;
                                                PluginContext.Log.Info($"isOfdSupported {isOfdSupported}");
                                                if (isOfdSupported && !(order is IDeliveryOrder))
                                                    operations.PrintFiscalChequeBeforePaymentOrder(
                                                        PluginContext.Operations.GetOrderById(order.Id), true,
                                                        CredentialsHelper.GetCredentials(null, true), additionalInfo);
                                                PluginContext.Log.Info($"orderId {order.Id} LastChangedTerminalId  {PluginContext.Operations.GetOrderById(order.Id).LastChangedTerminalId}");
                                                response.data = new
                                                {
                                                    orders = new List<Models.Order>
                                                    {
                                                        ConvertToOrder(
                                                            PluginContext.Operations.GetOrderById(order.Id), null, null, false, false, null)
                                                    },
                                                    info = ""
                                                };
                                            }
                                            catch (PaymentActionFailedException ex)
                                            {
                                                // As in pay_order, the payments added by this
                                                // request are removed before the error is mapped to
                                                // a code.
                                                ClearPaymentsAddedInRequest(order.Id, prepaidGuids);
                                                string message = Helper.GetPaymentActionFailedMessage(ex);
                                                PluginContext.Log.Error(
                                                    "Во время фискализации произошла ошибка: " + message);
                                                if (Helper.IsCashRegisterBusy(ex))
                                                    throw new PaymentRetryLaterException(message ??
                                                        "Проверьте доступность фискального регистратора");
                                                throw new NotAvailableException(message ??
                                                    "Проверьте доступность фискального регистратора");
                                            }
                                            catch (NotAvailableException ex)
                                            {
                                                // A NotAvailableException from printing also removes
                                                // this request's payments. It is rethrown to the
                                                // outer catch, which answers FnNotAvailable.
                                                PluginContext.Log.Info("Во время фискализации произошла ошибка:" + ex.Message);
                                                ClearPaymentsAddedInRequest(order.Id, prepaidGuids);
                                                throw;
                                            }
                                            catch (EntityAlreadyInUseException)
                                            {
                                                // A locked order ends the case here with no cheque
                                                // printed. The payments this request added are left
                                                // in place.
                                                cacheResult = false;
                                                PluginContext.Log.Error("Заказ заблокирован");
                                                response.success = false;
                                                response.description = "Заказ заблокирован";
                                                response.error_code = "OrderBlocked";
                                                PluginContext.Operations.AddErrorMessage(
                                                    "ELSAVIA - заказ заблокирован. Необходимо выйти из заказа.", "ELSAVIA");
                                            }
                                            catch (ConstraintViolationException ex)
                                            {
                                                ErrorLog.Write("Не удалось фискализировать заказ", ex);
                                                ClearPaymentsAddedInRequest(order.Id, prepaidGuids);
                                                if (Helper.IsCafeSessionClosed(ex))
                                                {
                                                    response.success = false;
                                                    response.error_code = "CashRegisterSessionIsClosed";
                                                    successSend = true;
                                                    break;
                                                }
                                                PluginContext.Log.Warn("intent_pay_order: чек до оплаты не напечатан из-за ConstraintViolationException, отвечаем ошибкой");
                                                throw;
                                            }
                                            catch (BeforeProceedOrderPaymentOperationException ex)
                                            {
                                                // The payments this request added are removed, and
                                                // the rejection is answered as a retry with
                                                // UnknownError.
                                                ErrorLog.Write(ex);
                                                ClearPaymentsAddedInRequest(order.Id, prepaidGuids);
                                                throw new PaymentRetryLaterException(
                                                    "Касса отклонила операцию. Проверьте сообщение на экране кассы и устраните причину");
                                            }
                                            catch (Exception ex)
                                            {
                                                // Other failures don't remove the payments this
                                                // request added. The checks then run in the same
                                                // sequence as in pay_order.
                                                ErrorLog.Write(ex);
                                                if (elsaviaPayment.IsProcessedExternally)
                                                    throw;
                                                if (Helper.IsCashRegisterBusy(ex))
                                                    throw new PaymentRetryLaterException(Helper.GetPaymentErrorMessage(ex));
                                                if (Helper.IsOrderPaymentRejected(ex))
                                                    throw new PaymentRetryLaterException(
                                                        "Касса отклонила операцию. Проверьте сообщение на экране кассы и устраните причину");
                                                throw new RefundNeededException(Helper.GetPaymentErrorMessage(ex));
                                            }
                                        }
                                        else
                                            PluginContext.Log.Info("Skip PayOrder. Payments.Sum(a => a.Sum): " + order.Payments.Sum(a => a.Sum));
                                    }
                                    catch (ConstraintViolationException ex)
                                    {
                                        // This catch also receives constraint violations rethrown
                                        // by the print step when the session is not closed.
                                        cacheResult = false;
                                        ErrorLog.Write(ex);
                                        response.success = false;
                                        response.description = ex.Message;
                                        response.error_code = "CurrencyNotFound";
                                        PluginContext.Operations.AddErrorMessage(
                                            "ELSAVIA - ошибка фискализации. " + ex.Message, "ELSAVIA");
                                    }
                                    catch (RefundNeededException ex)
                                    {
                                        cacheResult = false;
                                        ErrorLog.Write(ex);
                                        response.success = false;
                                        response.description = ex.Message;
                                        response.error_code = "RefundNeeded";
                                        PluginContext.Operations.AddErrorMessage(
                                            "ELSAVIA - ошибка фискализации. " + ex.Message, "ELSAVIA");
                                    }
                                    catch (NotAvailableException ex)
                                    {
                                        cacheResult = false;
                                        ErrorLog.Write(ex);
                                        response.success = false;
                                        response.description = ex.Message;
                                        response.error_code = "FnNotAvailable";
                                        PluginContext.Operations.AddErrorMessage(
                                            "ELSAVIA - ошибка фискализации. " + ex.Message, "ELSAVIA");
                                    }
                                    catch (PaymentRetryLaterException ex)
                                    {
                                        cacheResult = false;
                                        ErrorLog.Write(ex);
                                        response.success = false;
                                        response.description = ex.Message;
                                        response.error_code = "UnknownError";
                                        PluginContext.Operations.AddErrorMessage(
                                            "ELSAVIA - ошибка фискализации. " + ex.Message, "ELSAVIA");
                                    }
                                    catch (EntityAlreadyInUseException)
                                    {
                                        cacheResult = false;
                                        PluginContext.Log.Error("Заказ заблокирован");
                                        response.success = false;
                                        response.description = "Заказ заблокирован";
                                        response.error_code = "OrderBlocked";
                                        PluginContext.Operations.AddErrorMessage(
                                            "ELSAVIA - заказ заблокирован. Для фискализации необходимо выйти из заказа.", "ELSAVIA");
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLog.Write(ex);
                                        if (ex is EntityAlreadyInUseException) ex = new EntityAlreadyInUseException("Заказ заблокирован");
                                        // The body's order id is used here, even when items were
                                        // moved to a new order above.
                                        var intentErrorOrder = PluginContext.Operations.TryGetOrderById(body?.order_id ?? Guid.Empty);
                                        var intentSplittedOrdersIds =
                                            ExternalDataHelper.HandleSplittedOrders(body?.order_id, intentErrorOrder, ex);

                                        // Unlike pay_order, any split child ids found count as
                                        // success here, whatever the children's status.
                                        if (intentSplittedOrdersIds.Any())
                                        {
                                            response.success = true;
                                            response.data = new
                                            {
                                                orders =
                                                    intentSplittedOrdersIds.Select(o => ConvertToOrder(
                                                        PluginContext.Operations.GetOrderById(o), null, null, false, true, null)).ToList()
                                            };
                                            break;
                                        }

                                        var intentElsaviaPayment = intentErrorOrder?.Payments.FirstOrDefault(x =>
                                            x.Type.Id == TallaRel.PaymentType.Id);
                                        if (intentElsaviaPayment != null && intentElsaviaPayment.IsProcessedExternally)
                                            throw;
                                        cacheResult = false;
                                        response.success = false;
                                        response.description = Helper.GetPaymentErrorMessage(ex);
                                        response.error_code = Helper.IsCashRegisterBusy(ex) ? "UnknownError" : "RefundNeeded";
                                        PluginContext.Operations.AddErrorMessage("ELSAVIA - фискализации. " + response.description, "ELSAVIA");
                                    }
                                    break;
                                }
                                case "checkin":
                                case "loyalty_checkin":
                                {
                                    // Both method names run the same code. The body gives the
                                    // order, the search type and the identifier.
                                    var checkInData = request.data.ToObject<Body>();
                                    var searchOrderId = checkInData.order_id;
                                    // GetOrderById is called directly, so a missing order or
                                    // order_id ends in the outermost catch with code Error.
                                    var searchOrder = PluginContext.Operations.GetOrderById(searchOrderId.Value);
                                    // An empty object is the default data, so a failure that sets
                                    // no data still carries {}.
                                    response.data = new { };

                                    // Closed orders are refused before any loyalty lookup.
                                    if (searchOrder.Status == OrderStatus.Closed)
                                    {
                                        response.success = false;
                                        response.description = "Заказ уже закрыт";
                                        break;
                                    }
                                    string loyaltyResponse = null;

                                    // IikoCardApi takes precedence. Every path in this block
                                    // breaks out of the switch, so loyalty_module_id is never
                                    // consulted while iiko_card_loyalty is on.
                                    if (Settings.Default.iiko_card_loyalty)
                                    {
                                        try
                                        {
                                            // FindClient searches by the type and identifier from
                                            // the request. A null result is answered with success
                                            // false and no description.
                                            var personSearch =
                                                IikoCardApi.FindClient(checkInData.type, checkInData.identifier);
                                            if (personSearch != null)
                                            {
                                                PluginContext.Log.Info("Client info: " + JsonConvert.SerializeObject(personSearch));
                                                response.success = true;

                                                // The phone from the card search is used to find or
                                                // create the till's own client.
                                                var client = PluginContext.Operations.TryGetClientByPhone(personSearch.phone,
                                                    CredentialsHelper.GetCredentials());
                                                if (client == null)
                                                {
                                                    var name = personSearch.name;
                                                    if (String.IsNullOrWhiteSpace(name))
                                                    {
                                                        name = "Гость";
                                                    }
                                                    // The new client gets the card holder's name and
                                                    // phone, no bonus card, and the current local time.
                                                    client = OperationServiceExtensions.CreateClient(PluginContext.Operations, Guid.NewGuid(), name, new List<PhoneDto>()
                                                    {
                                                        new PhoneDto()
                                                        {
                                                            IsMain = true,
                                                            PhoneValue = personSearch.phone,
                                                        },
                                                    }, null, DateTime.Now, PluginContext.Operations.AuthenticateByPin(
                                                        "PIN_PLACEHOLDER"));
                                                }

                                                // The client is attached to the order first, and the
                                                // order is re-read so Calculate sees the client.
                                                PluginContext.Operations.AddClientToOrder(searchOrder, client,
                                                    CredentialsHelper.GetCredentials());

                                                searchOrder = PluginContext.Operations.GetOrderById(searchOrderId.Value);

                                                // Calculate gets the search result and the order id
                                                // after the client has been attached.
                                                var calculateResult = IikoCardApi.Calculate(personSearch, searchOrder.Id);

                                                // Only the first available payment and its first
                                                // wallet are used. The bonus is the balance of the
                                                // wallet with the same id, and missing values are
                                                // sent as 0.
                                                var availablePayment = calculateResult?.availablePayments.FirstOrDefault();
                                                var walletInfo = availablePayment?.walletInfos.FirstOrDefault();
                                                var maxSum = walletInfo?.maxSum;

                                                // Example: a wallet balance of 350 with a maxSum of
                                                // 200 is sent as bonus 350 and max_to_apply 200.
                                                var walletBalance = personSearch.walletBalances.FirstOrDefault(x => x.id == walletInfo?.id);
                                                decimal? walletBalanceSum = walletBalance?.balance;

                                                response.data = new
                                                {
                                                    client = new
                                                    {
                                                        surname = personSearch.surname,
                                                        name = personSearch.name,
                                                        birthday = personSearch.birthday,
                                                        phone = personSearch.phone
                                                    },
                                                    balance = new
                                                    {
                                                        bonus = walletBalanceSum.GetValueOrDefault(),
                                                        max_to_apply = maxSum.GetValueOrDefault(),
                                                        sms_confirmation = false
                                                    }
                                                };
                                            }
                                            else
                                            {
                                                PluginContext.Log.Info("Client not found");
                                                response.success = false;
                                            }
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any failure in the search, the client creation or
                                            // the calculation is answered as LoyaltyError with the
                                            // exception text. cacheResult is not cleared.
                                            response.success = false;
                                            response.error_code = "LoyaltyError";
                                            response.description = $"Ошибка при поиске клиента: {ex.Message}";
                                            ErrorLog.Write(ex);
                                            break;
                                        }
                                    }

                                    // The external module is called only for an id above zero. The
                                    // default of 0 skips it.
                                    if (Settings.Default.loyalty_module_id > 0)
                                    {
                                        try
                                        {
                                            // The module gets a JSON object with type, orderId and
                                            // number, and answers with a string.
                                            loyaltyResponse = PluginContext.Operations
                                                .CallExternalOperation<string, string>(
                                                    Settings.Default.loyalty_module_id,
                                                    "LoyaltyExchange",
                                                    "Checkin", JsonConvert.SerializeObject(new
                                                    {
                                                        type = checkInData.type,
                                                        orderId = checkInData.order_id,
                                                        number = checkInData.identifier,
                                                    }));
                                            if (loyaltyResponse != null)
                                            {
                                                // The module's answer is first read as
                                                // ErrorResponse. If error is true, the answer is a
                                                // failure with its error_message. Otherwise the
                                                // whole JSON is passed on as data.
                                                var errorResponse =
                                                    JsonConvert.DeserializeObject<ErrorResponse>(loyaltyResponse);
                                                if (errorResponse?.error == true)
                                                {
                                                    response.success = false;
                                                    response.description = errorResponse.error_message;
                                                }
                                                else
                                                {
                                                    // DeserializeObject without a type yields a token
                                                    // tree, which is written back out as the same JSON.
                                                    response.data = JsonConvert.DeserializeObject(loyaltyResponse);
                                                    response.success = true;
                                                }
                                            }
                                            else
                                            {
                                                // A null answer from the module is a failure with no
                                                // description and no code.
                                                response.success = false;
                                            }
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            // Unlike the card branch, no description is set here.
                                            response.success = false;
                                            response.error_code = "LoyaltyError";
                                            ErrorLog.Write(ex);
                                            break;
                                        }
                                    }

                                    // With neither loyalty source configured, the answer is
                                    // success with empty data.
                                    break;
                                }
                                case "call_waiter":
                                {
                                    // The waiter call text reaches the screen only when
                                    // show_waiter_notification is on, but the answer is a success
                                    // either way.
                                    Body waiterData = request.data.ToObject<Body>();
                                    // The notification text comes straight from the request body.
                                    if (Settings.Default.show_waiter_notification)
                                        PluginContext.Operations.AddNotificationMessage(waiterData.text, "ELSAVIA");
                                    response.success = true;
                                    break;
                                }
                                case "order_closed":
                                {
                                    // TrySetResult completes a wait registered for this id, and
                                    // false means nobody is waiting for it any more. These
                                    // messages are replies to the plugin's own requests, so
                                    // nothing is sent back or stored.
                                    if (!closed_orders.TrySetResult(request.id, request.success, out var closedOrderId))
                                    {
                                        PluginContext.Log.Warn($"order_closed: ответ на запрос {request.id}, который уже не ждём (таймаут или перезапуск плагина)");
                                    }
                                    else
                                    {
                                        PluginContext.Log.Info(
                                            $"Closed order for order: {closedOrderId} {(!request.success ? "С ошибкой" : "Успешно")}");
                                    }

                                    successSend = false;
                                    cacheResult = false;
                                    break;
                                }
                                case "cashdesk_session":
                                {
                                    // Same as order_closed: the reply to a cash-session notice is
                                    // only matched to its waiter.
                                    if (!cashdeskSessions.TrySetResult(request.id, request.success, out var sessionId))
                                    {
                                        PluginContext.Log.Warn($"cashdesk_session: ответ на запрос {request.id}, который уже не ждём (таймаут или перезапуск плагина)");
                                    }
                                    else
                                    {
                                        PluginContext.Log.Info(
                                            $"Оповестили об изменении кассовой смены {sessionId} {(!request.success ? "С ошибкой" : "Успешно")}");
                                    }

                                    successSend = false;
                                    cacheResult = false;
                                    break;
                                }
                                // The hold_booking waiter also calls TrySetResult on
                                // update_booking_status. Whichever call comes first completes the
                                // wait, and the later one gets false.
                                case "update_booking_status":
                                {
                                    // The service's reply resolves the pending booking status
                                    // wait. Like the other replies, it is neither answered nor
                                    // stored.
                                    if (!update_booking_status.TrySetResult(request.id, request.success, out var reserveId))
                                    {
                                        PluginContext.Log.Warn($"update_booking_status: ответ на запрос {request.id}, который уже не ждём (таймаут или перезапуск плагина)");
                                    }
                                    else
                                    {
                                        PluginContext.Log.Info(
                                            $"Update booking status for reserve: {reserveId} {(!request.success ? "С ошибкой" : "Успешно")}");
                                    }

                                    successSend = false;
                                    cacheResult = false;
                                    break;
                                }
                                case "loyalty_settings":
                                {
                                    try
                                    {
                                        // The card source takes precedence over the module id, as
                                        // in the checkin case.
                                        if (Settings.Default.iiko_card_loyalty)
                                        {
                                            PluginContext.Log.Info("Using IikoCard");
                                            response.data = new
                                            {
                                                phone = true,
                                                card = true,
                                                loyalty_name = "IikoCard"
                                            };
                                            response.success = true;
                                        }
                                        else
                                        {
                                            if (Settings.Default.loyalty_module_id > 0)
                                            {
                                                PluginContext.Log.Info("Using " + Settings.Default.loyalty_module_id);
                                                // The module gets an empty JSON object, and its
                                                // reply is passed on as data.
                                                var result = PluginContext.Operations.CallExternalOperation<string, string>(
                                                    Settings.Default.loyalty_module_id, "LoyaltyExchange",
                                                    "LoyaltySettings", JsonConvert.SerializeObject(new { }));
                                                if (result != null)
                                                {
                                                    response.data = JsonConvert.DeserializeObject(result);
                                                    response.success = true;
                                                }
                                                else
                                                {
                                                    response.success = false;
                                                }
                                            }
                                            else
                                            {
                                                // With no loyalty source, phone and card are both
                                                // reported false, still as a success.
                                                response.data = new
                                                {
                                                    phone = false,
                                                    card = false
                                                };
                                                response.success = true;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Every failure here is LoyaltyError with no description,
                                        // and cacheResult stays true.
                                        ErrorLog.Write(ex);
                                        response.error_code = "LoyaltyError";
                                        response.success = false;
                                    }
                                    break;
                                }
                                case "confirm_prepayment":
                                {
                                    // ConfirmPrepayment decides whether the answer is stored. The
                                    // answer itself is always sent.
                                    cacheResult = ConfirmPrepayment(request, response);
                                    successSend = true;
                                    break;
                                }
                                case "get_logs":
                                {
                                    // Only one upload runs at a time: a run younger than 10
                                    // minutes gets TIMEOUT. An older run is treated as hung and a
                                    // new upload starts. The old task is not cancelled here. The
                                    // check and the restart are one step under the lock: handle
                                    // runs each message on its own thread, so two get_logs that
                                    // come together must not both start.
                                    object thisLogsRun;
                                    // _stopwatch is both the lock object and the run timer.
                                    lock (_stopwatch)
                                    {
                                        // Example: a run started 4 minutes ago gets TIMEOUT. A run
                                        // started 12 minutes ago is restarted.
                                        if (_stopwatch.IsRunning && _stopwatch.Elapsed < TimeSpan.FromMinutes(10))
                                        {
                                            response.error_code = "TIMEOUT";
                                            response.success = false;
                                            response.description = "Логи уже отправляются. Повторите попытку позже.";
                                            response.data = new { };
                                            // This break leaves the lock and the switch before
                                            // cacheResult is cleared. The TIMEOUT answer is sent,
                                            // and it is stored unless CanCacheResponse refuses
                                            // that code.
                                            break;
                                        }

                                        if (_stopwatch.IsRunning)
                                        {
                                            PluginContext.Log.Warn($"get_logs: предыдущая выгрузка идёт {_stopwatch.Elapsed}, считаем её зависшей и начинаем новую");
                                        }

                                        // The stopwatch is the only marker of a running upload. The
                                        // finally of the latest run's background task stops it and
                                        // clears logsToken, which also ends any block wait still running.
                                        _stopwatch.Restart();
                                        // Each run gets a new token object. The finally block at
                                        // the end compares it with logsRun, so only the latest run
                                        // stops the stopwatch and clears logsToken.
                                        thisLogsRun = logsRun = new object();
                                    }

                                    // pos_id is copied onto the request because the background
                                    // task sees only logsRequest. It uses pos_id in the archive
                                    // name and in log lines.
                                    request.pos_id = PluginSettings.Default.pos_id;
                                    // get_logs gets no immediate reply. The background task
                                    // answers with set_server_logs messages that reuse this
                                    // request's id and request_id.
                                    successSend = false;
                                    cacheResult = false;
                                    // The closure captures this request object and reads its id,
                                    // request_id, version, pos_id and error_data.
                                    var logsRequest = request;
                                    // The task is not awaited. handle returns at once, and its
                                    // finally block sends nothing for get_logs.
                                    Task.Run(async () =>
                                    {
                                        try
                                        {
                                            // success also gates the sends below. It is set true
                                            // just before each final message and stays false while
                                            // blocks go out.
                                            bool success = false;
                                            // Each run gets a fresh folder under the system temp
                                            // path. The finally below deletes it, and a failed
                                            // delete is only logged.
                                            var tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                                            Directory.CreateDirectory(tempFolder);
                                            try
                                            {
                                                // The plugin's config directory is the root of what
                                                // is collected. When it is missing, the exception is
                                                // reported through the catch below.
                                                var logsFolder = PluginConfigurationHelper.GetPluginConfigDirectory();
                                                if (string.IsNullOrEmpty(logsFolder) || !Directory.Exists(logsFolder))
                                                    throw new DirectoryNotFoundException("logs folder not found");

                                                var subDirs = new[]
                                                {
                                                    "logs",
                                                    "pin-api-server/logs",
                                                    "checks-config",
                                                    "__data__/licence"
                                                };

                                                foreach (var sub in subDirs)
                                                {
                                                    var sourcePath = Path.Combine(logsFolder, sub);
                                                    if (Directory.Exists(sourcePath))
                                                    {
                                                        var destination = Path.Combine(tempFolder, sub);
                                                        Directory.CreateDirectory(destination);
                                                        // At most 10 files are taken from each listed
                                                        // subfolder, and a subfolder that doesn't exist is
                                                        // skipped.
                                                        CopyDirectoryFiltered(sourcePath, destination, detailed: false, maxFiles: 10);
                                                    }
                                                }

                                                // Every file directly in the root is copied, with no
                                                // count limit, and overwrites any copy of the same
                                                // name.
                                                var filesInRoot = Directory.GetFiles(logsFolder);
                                                foreach (var file in filesInRoot)
                                                {
                                                    var fileName = Path.GetFileName(file);
                                                    var dest = Path.Combine(tempFolder, fileName);
                                                    File.Copy(file, dest, true);
                                                }

                                                // GetErrorLogs runs on the background thread. A null
                                                // or empty result adds nothing.
                                                var exportedLogs = PluginContext.Operations.GetErrorLogs();

                                                // GetErrorLogs returns a zip as bytes. It is
                                                // unpacked into the temp folder so its files sit
                                                // beside the others in the final archive, and then
                                                // the intermediate zip is deleted.
                                                if (exportedLogs != null && exportedLogs.Length > 0)
                                                {
                                                    File.WriteAllBytes(Path.Combine(tempFolder, "iikologs.zip"), exportedLogs);
                                                    // ExtractToDirectory throws when an entry's file
                                                    // already exists in tempFolder. That failure ends
                                                    // the run through the catch below.
                                                    ZipFile.ExtractToDirectory(
                                                        Path.Combine(tempFolder, "iikologs.zip"),
                                                        tempFolder);
                                                    File.Delete(Path.Combine(tempFolder, "iikologs.zip"));
                                                }

                                                // The TallaRel subfolder receives the model, log and
                                                // loyalty files copied below.
                                                var elsaviaFolder = Path.Combine(tempFolder, "TallaRel");
                                                Directory.CreateDirectory(elsaviaFolder);
                                                // The request's error_data goes through
                                                // Program.EncryptJson, and the resulting bytes are
                                                // written to the .json.gz file.
                                                var gzipContent = Program.EncryptJson(logsRequest.error_data);
                                                File.WriteAllBytes(Path.Combine(tempFolder, "elsavia_error_log.json.gz"),
                                                    gzipContent);
                                                // terminal.txt holds the host terminal id and the
                                                // common settings id, passed through the same
                                                // EncryptJson.
                                                File.WriteAllBytes(Path.Combine(tempFolder, "terminal.txt"),
                                                    Program.EncryptJson($"terminal_id:  {PluginContext.Operations.GetHostTerminal().Id}\nclient_id: {PluginContext.Operations.GetCommonSettings().Id}"));

                                                // The Constants file names are relative, so
                                                // File.Exists and File.Copy resolve them against the
                                                // process's current directory.
                                                if (File.Exists(Constants.model_file_name))
                                                {
                                                    File.Copy(Constants.model_file_name,
                                                        Path.Combine(elsaviaFolder, Constants.model_file_name), true);
                                                }

                                                if (File.Exists(Constants.log_file_name))
                                                {
                                                    File.Copy(Constants.log_file_name, Path.Combine(elsaviaFolder, Constants.log_file_name),
                                                        true);
                                                }

                                                if (File.Exists(Constants.loyalty_file_name))
                                                {
                                                    File.Copy(Constants.loyalty_file_name,
                                                        Path.Combine(elsaviaFolder, Constants.loyalty_file_name), true);
                                                }

                                                // The archive is written to the temp root, not into
                                                // tempFolder, so ZipFile.CreateFromDirectory does
                                                // not try to pack the archive it is writing.
                                                var zipPath = Path.Combine(Path.GetTempPath(),
                                                    logsRequest.pos_id + "_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + "_logs.zip");
                                                // Only files directly in tempFolder are counted.
                                                // Files in subfolders are not.
                                                if (Directory.GetFiles(tempFolder).Length == 0)
                                                {
                                                    PluginContext.Log.Warn(
                                                        $"get_logs: нечего отдавать, pos_id: {PluginSettings.Default.pos_id}");

                                                    var emptyRequest = new StandartRequest
                                                    {
                                                        method = "set_server_logs",
                                                        id = logsRequest.id,
                                                        request_id = logsRequest.request_id,
                                                        description = "Нечего отправлять",
                                                        success = false,
                                                        version = logsRequest.version
                                                    };

                                                    // success is set before the send so that the
                                                    // open-socket check lets this message through.
                                                    success = true;
                                                    var empty_request_string = JsonConvert.SerializeObject(
                                                        emptyRequest, new JsonSerializerSettings
                                                        {
                                                            NullValueHandling = NullValueHandling.Ignore
                                                        });

                                                    PluginContext.Log.Info($"Sending logs: {logsRequest.pos_id}");
                                                    if (ws.State == WebSocketState.Open && success)
                                                    {
                                                        Send(empty_request_string);
                                                        PluginContext.Log.Info($"Отослали пустой лог: {logsRequest.pos_id}");
                                                    }

                                                    // return still runs both finally blocks, so the temp
                                                    // folder is deleted and the stopwatch stopped.
                                                    return;
                                                }

                                                // ZipFile.CreateFromDirectory throws when the
                                                // destination already exists. A leftover archive
                                                // with the same name, which has a resolution of one
                                                // second, is removed first.
                                                if (File.Exists(zipPath))
                                                {
                                                    File.Delete(zipPath);
                                                }

                                                // The archive is built from everything collected in
                                                // tempFolder, subfolders included.
                                                ZipFile.CreateFromDirectory(tempFolder, zipPath);

                                                // 16 * 1024 * 1024 = 16,777,216 bytes. This size is
                                                // used only when need_blocks is -1.
                                                const int blockSize = 16 * 1024 * 1024;

                                                using FileStream inFile = File.OpenRead(zipPath);
                                                // Any need_blocks other than -1 is used as given.
                                                // The default of -1 derives the count from the
                                                // archive size.
                                                var blocks = PluginSettings.Default.need_blocks;
                                                if (blocks == -1)
                                                {
                                                    // Example: a 40,000,000-byte archive gives 2 full
                                                    // blocks of 16,777,216 bytes plus a remainder, so 3.
                                                    // The count is then held between 2 and 5, so a small
                                                    // archive still goes in 2 blocks and a
                                                    // 200,000,000-byte one in 5.
                                                    var div = inFile.Length / blockSize;
                                                    var rem = inFile.Length % blockSize > 0;
                                                    var blockCount = (int)(div + (rem ? 1 : 0));
                                                    blocks = Math.Min(Math.Max(blockCount, 2), 5);
                                                }

                                                // One random id is shared by every block of this
                                                // upload. Random.Next excludes its upper bound, so
                                                // the values run from 0 to 65534.
                                                var partId = (ushort)new Random().Next(ushort.MinValue, ushort.MaxValue);
                                                // Bytes per block, rounded up so that blocks * blockLength
                                                // covers the whole file. Example: a 10,000,003-byte
                                                // archive in 5 blocks gives 2,000,001 bytes per
                                                // block.
                                                var blockLength = inFile.Length / blocks + (inFile.Length % blocks > 0 ? 1 : 0);
                                                for (int block = 0; block < blocks; block++)
                                                {
                                                    // Each block goes out under this fresh id, not the
                                                    // get_logs request id. Only request_id ties it to
                                                    // the original request.
                                                    var id = Guid.NewGuid();
                                                    // Later blocks get shorter windows: with 5 blocks
                                                    // the spans are 75, 60, 45, 30 and 15 seconds. The
                                                    // same span is stored with the id in logsToken and
                                                    // sent as apply_time, except that a single-block
                                                    // upload reports 10.
                                                    var applyTime = TimeSpan.FromSeconds(15 * (blocks - block));
                                                    // The stored value is another new Guid, kept
                                                    // together with applyTime.
                                                    logsToken.AddOrUpdate(id, Guid.NewGuid(),
                                                        applyTime);

                                                    byte[] b = new byte[blockLength];
                                                    PluginContext.Log.Info($"Read logs block {block}");
                                                    // The last block, or a short read, carries only the bytes read.
                                                    var read = inFile.Read(b, 0, b.Length);
                                                    if (read < b.Length) Array.Resize(ref b, read);
                                                    // Newtonsoft writes a byte[] as a base64 JSON
                                                    // string. The logs field is therefore base64 of the
                                                    // gzipped JSON string, which itself holds the block
                                                    // bytes in base64.
                                                    var json = JsonConvert.SerializeObject(b);

                                                    ushort partIndex = (ushort)block;
                                                    // part.count is the block count and part.index is
                                                    // this block's zero-based index. is_long_running is
                                                    // true for any upload of more than one block.
                                                    var logs_request = new LogsRequest
                                                    {
                                                        method = "set_server_logs",
                                                        id = id.ToString(),
                                                        request_id = logsRequest.request_id,
                                                        data = new
                                                        {
                                                            apply_time = blocks == 1 ? 10 : (int)applyTime.TotalSeconds,
                                                            logs = Convert.ToBase64String(json.GzipCompress()),
                                                            compressed = true,
                                                            part = new
                                                            {
                                                                id = partId,
                                                                index = partIndex,
                                                                count = (ushort)blocks,
                                                            }
                                                        },
                                                        success = true,
                                                        version = logsRequest.version,
                                                        details = "",
                                                        message = "",
                                                        is_long_running = blocks > 1
                                                    };

                                                    var logs_request_response_string = JsonConvert.SerializeObject(
                                                        logs_request, new JsonSerializerSettings
                                                        {
                                                            NullValueHandling = NullValueHandling.Ignore
                                                        });

                                                    PluginContext.Log.Info($"Sending logs: block {partIndex} {logsRequest.pos_id}");
                                                    // success stays false while blocks go out and is set
                                                    // only after the loop. Each open-socket check here
                                                    // therefore sends its block.
                                                    if (ws.State == WebSocketState.Open && !success)
                                                    {
                                                        Send(logs_request_response_string);
                                                    }

                                                    // Each block waits until its id leaves logsToken
                                                    // before the next block is read. The wait also ends
                                                    // when the socket closes or the stopwatch stops.
                                                    // There is no other time limit in this loop.
                                                    while (logsToken.ContainsKey(id))
                                                    {
                                                        // The condition is checked once a second, so a
                                                        // block's wait ends about a second after its id is
                                                        // removed.
                                                        await Task.Delay(TimeSpan.FromSeconds(1));
                                                        if (ws.State != WebSocketState.Open)
                                                        {
                                                            PluginContext.Log.Warn(
                                                                $"get_logs: ws закрылся во время отправки блока {partIndex} pos_id {logsRequest.pos_id}");
                                                            break;
                                                        }

                                                        if (!_stopwatch.IsRunning)
                                                        {
                                                            PluginContext.Log.Warn(
                                                                "get_logs: stopwatch не запущен, выходим");
                                                            break;
                                                        }
                                                    }

                                                    if (!logsToken.ContainsKey(id))
                                                    {
                                                        PluginContext.Log.Info($"[logsToken] Отослали логи: {logsRequest.pos_id}");
                                                    }
                                                    else
                                                    {
                                                        // An id still present here means the wait was cut
                                                        // short. It is removed so no entry for this block is
                                                        // left behind.
                                                        logsToken.TryRemove(id, out var _);
                                                    }

                                                    if (ws.State != WebSocketState.Open)
                                                    {
                                                        PluginContext.Log.Warn(
                                                            $"get_logs: выходим из отправки блоков, ws не открыт, pos_id {logsRequest.pos_id}");
                                                        // Leaving in the middle of an upload sends no final
                                                        // message. The finally blocks still clean up.
                                                        return;
                                                    }

                                                    if (!_stopwatch.IsRunning)
                                                    {
                                                        PluginContext.Log.Warn(
                                                            $"get_logs: выходим из отправки блоков, stopwatch не запущен, pos_id {logsRequest.pos_id}");
                                                        return;
                                                    }
                                                }

                                                success = true;

                                                // The final message reuses the original request id
                                                // and is sent only while the socket is open.
                                                var std = new StandartRequest
                                                {
                                                    method = "set_server_logs",
                                                    id = logsRequest.id,
                                                    request_id = logsRequest.request_id,
                                                    description = "Логи успешно отправлены",
                                                    message = "",
                                                    details = "",
                                                    success = true,
                                                    version = logsRequest.version
                                                };

                                                var std_req_string = JsonConvert.SerializeObject(
                                                    std, new JsonSerializerSettings
                                                    {
                                                        NullValueHandling = NullValueHandling.Ignore
                                                    });

                                                if (ws.State == WebSocketState.Open && success)
                                                {
                                                    Send(std_req_string);
                                                    PluginContext.Log.Info($"Отослали завершающий лог: {logsRequest.pos_id}");
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                ErrorLog.Write(ex);
                                                // The failure report also reuses the original id. A
                                                // second failure while sending it is only logged.
                                                try
                                                {
                                                    var errorRequest = new StandartRequest
                                                    {
                                                        method = "set_server_logs",
                                                        id = logsRequest.id,
                                                        request_id = logsRequest.request_id,
                                                        description = ex.Message,
                                                        success = false,
                                                        version = logsRequest.version
                                                    };

                                                    success = true;
                                                    var error_request_string = JsonConvert.SerializeObject(
                                                        errorRequest, new JsonSerializerSettings
                                                        {
                                                            NullValueHandling = NullValueHandling.Ignore
                                                        });

                                                    PluginContext.Log.Info($"set_server_logs error: {logsRequest.pos_id}");
                                                    if (ws.State == WebSocketState.Open && success)
                                                    {
                                                        Send(error_request_string);
                                                        PluginContext.Log.Info($"Отослали лог об ошибке: {logsRequest.pos_id}");
                                                    }
                                                }
                                                catch (Exception ex2)
                                                {
                                                    ErrorLog.Write(ex2);
                                                }
                                            }
                                            finally
                                            {
                                                try
                                                {
                                                    // The zip was written outside tempFolder, so this
                                                    // recursive delete doesn't touch it.
                                                    Directory.Delete(tempFolder, true);
                                                }
                                                catch (Exception ex)
                                                {
                                                    PluginContext.Log.Warn(
                                                        $"get_logs: не удалось удалить временную папку {tempFolder}: {ex.Message}");
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // The outer catch covers creating the temp folder and
                                            // anything its inner finally throws.
                                            ErrorLog.Write(ex);
                                        }
                                        finally
                                        {
                                            // This finally runs on every exit, including the early
                                            // returns. Unless a newer run has started since, the
                                            // stopwatch is stopped, so the next get_logs is accepted
                                            // at once.
                                            lock (_stopwatch)
                                            {
                                                // logsRun is shared by every run. A run that is no
                                                // longer the latest only exits, and leaves the newer
                                                // run's stopwatch and tokens alone.
                                                if (logsRun == thisLogsRun)
                                                {
                                                    if (_stopwatch.IsRunning) _stopwatch.Stop();
                                                    logsToken.Clear();
                                                }
                                            }
                                        }
                                    });
                                    break;
                                }
                                default:
                                    // An unknown method is only logged. The response keeps success
                                    // true with no data and is sent.
                                    PluginContext.Log.Warn(request.method + " not implemented");
                                    break;
                            }
                        }
                    }
                    catch (RefundNeededException ex)
                    {
                        // Every catch of this inner try clears cacheResult, so an answer built
                        // here is never stored.
                        cacheResult = false;
                        PluginContext.Log.Error(ex.Message);
                        response.success = false;
                        response.description = ex.Message;
                        response.error_code = "RefundNeeded";
                        PluginContext.Operations.AddErrorMessage(
                            "ELSAVIA - ошибка оплаты. " + ex.Message, "ELSAVIA");
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancellation leaves success true and any data already set, and that
                        // answer is still sent.
                        cacheResult = false;
                        PluginContext.Log.Info("Task canceled");
                    }
                    catch (PaymentActionFailedException ex)
                    {
                        cacheResult = false;
                        // When the helper finds no message, the exception's own message is used.
                        string message = Helper.GetPaymentActionFailedMessage(ex) ?? ex.Message;
                        // A busy register is detected from ex.Details and gets UnknownError. When
                        // the request carried bonuses, LoyaltyError overrides both codes.
                        bool isBusy = Helper.IsCashRegisterBusyMessage(ex.Details);
                        PluginContext.Log.Error(message);
                        response.success = false;
                        response.description = message;
                        response.error_code = isBusy ? "UnknownError" : "PaymentError";
                        // If reading the body throws here, the rest of this catch is skipped. The
                        // finally block still sends the answer as set so far, and the exception
                        // then reaches the outermost catch.
                        var requestBody = request.data.ToObject<Body>();
                        if (requestBody != null && requestBody.bonus_to_apply > 0)
                        {
                            response.error_code = "LoyaltyError";
                        }

                        PluginContext.Operations.AddErrorMessage(message, "ELSAVIA");
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        cacheResult = false;
                        PluginContext.Log.Error("Заказ заблокирован");
                        response.success = false;
                        response.description = "Заказ заблокирован";
                        response.error_code = "OrderBlocked";
                        PluginContext.Operations.AddErrorMessage(
                            "ELSAVIA - заказ заблокирован. Необходимо выйти из заказа.", "ELSAVIA");
                    }
                    catch (Exception ex)
                    {
                        cacheResult = false;
                        // Example: a busy register gives UnknownError with the payment error
                        // message. Any other exception gives Error with its own message.
                        bool isBusy = Helper.IsCashRegisterBusy(ex);
                        string message = isBusy
                            ? Helper.GetPaymentErrorMessage(ex)
                            : ex.Message;
                        response.error_code = isBusy ? "UnknownError" : "Error";
                        // Only pay_order shows a general error on the till screen. Other methods
                        // only log it and answer.
                        if (request.method == "pay_order")
                        {
                            PluginContext.Operations.AddErrorMessage("ELSAVIA: " + message, "ELSAVIA");
                        }

                        ErrorLog.Write(ex);
                        response.success = false;
                        response.description = message;
                    }
                }
                finally
                {
                    // Null fields are left out, so an unset error_code, description or data
                    // doesn't appear in the message.
                    string response_string = JsonConvert.SerializeObject(response, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

                    PluginContext.Log.Info("Reponse: " + RemoteTerminalHelper.MaskSecrets(response_string));

                    // The response is stored under request.id before it is sent, and the lookup at
                    // the top uses the same key. Any case whose outcome must be recomputed on
                    // retry has to clear cacheResult itself. Examples are remote-terminal calls,
                    // locked orders, failed payments and replies to the plugin's own requests.
                    if (cacheResult && WebSocketMessageHelper.CanCacheResponse(response.error_code))
                        hash.TryAdd(request.id, response);
                    try
                    {
                        // successSend is false for replies to the plugin's own requests and for
                        // work that answers later from a background task.
                        if (ws?.State == WebSocketState.Open && successSend)
                            Send(response_string);
                    }
                    catch (Exception ex)
                    {
                        // A failed send is only logged. The answer may already be stored, so a
                        // retry with the same id gets it without running the case again.
                        ErrorLog.Write(ex);
                    }

                    // This runs after the finally block has sent the reply. The service therefore
                    // gets the apply_server_config acknowledgement before FetchConfigToApply
                    // starts. Calling it before the Send would reverse that order.
                    if (waiting_settings_flag)
                    {
                        FetchConfigToApply();
                        waiting_settings_flag = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures here come from bad JSON, or from serializing, storing or the config
                // fetch in the finally block. None of them sends anything.
                ErrorLog.Write(ex);
            }
        }
    }
}
