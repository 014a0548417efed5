/*
 * Handles one JSON message from the service socket. The message is parsed into a Request and
 * routed by method to a handler, which fills a Response carrying the same method and id; the
 * finally block sends that reply. Handlers read or apply settings, upload logs, list tables and
 * orders, and prepare and complete payments, including moving items, splitting between cash
 * registers and using bonuses. They also take banquet prepayments and holds, and record the
 * service's answers to requests the plugin sent. Replies are cached in hash by id, and
 * needToReport and mustAddHash decide what is sent and cached.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.TallaRel.Clients;
using Brarovo.Front.Api.TallaRel.Exceptions;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.LogSender;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.TallaRel
{
    public partial class Websocket : IDisposable
    {

        /// <summary>
        /// Lets no exception out. Parse failures and anything thrown from the finally block land in
        /// the outer catch, and failures inside a handler become a Response with success false. The
        /// only await in the method body is the log upload; the socket send in finally blocks on
        /// Wait.
        /// </summary>
        private async Task Handle(string message)
        {
            try
            {
                PluginContext.Log.Info("Handle message: " + message);

                // A message that is not valid JSON for Request throws before the inner try, so no
                // reply is built or sent; only the outer catch logs it.
                Request request = JsonConvert.DeserializeObject<Request>(message);
                // The reply is sent from finally only while this stays true. Handlers clear it for
                // messages that are themselves answers from the service, such as acknowledgements
                // and refund results, and for paths that should send nothing.
                bool needToReport = true;
                // The reply is cached under request.id only while this stays true. Failure paths
                // clear it, so a retry with the same id is processed again instead of getting back
                // the stored failure.
                bool mustAddHash = true;
                // Set only by apply_server_config. Finally then calls FetchConfigToApply, after
                // the acknowledgement has gone out.
                bool applyServerConfig = false;
                // The reply copies method and id from the request so the service can pair them. It
                // starts as a success with no data; handlers set success false and fill
                // error_code, description and data as needed.
                Response response = new Response()
                {
                    method = request.method,
                    id = request.id,
                    success = true
                };

                try
                {
                    // A request id seen before is not run again. The return still passes through
                    // finally, where needToReport is true, so the stored reply is sent again; it
                    // is not re-added because the key is present. Example: a pay_order retried
                    // with the same id after a lost reply gets the first outcome back without a
                    // second payment, provided that outcome was cached.
                    if (hash.ContainsKey(request.id))
                    {
                        response = hash[request.id] as Response;
                        PluginContext.Log.Info("We have hashed answer:\r\n" + JsonConvert.SerializeObject(response));
                        return;
                    }

                    #region Методы


                    // Method names not listed here reach default, which only logs a warning. The
                    // reply still goes out as a success with no data and is cached.
                    switch (request.method)
                    {

                        // Carries a configuration from the service, and request.success tells
                        // whether the service could supply one. There are three outcomes. A config
                        // is saved and the settings read back are put in the reply, which is
                        // cached but not sent. A missing config is answered with a failure. A
                        // failure notice from the service is only logged.
                        case "fetch_config_to_apply":
                            try
                            {
                                if (request.success)
                                {
                                    // request.data is read as a JToken. If it is absent or of
                                    // another type, the cast yields null and ToObject throws; here
                                    // that lands in the local catch, and in the other cases in a
                                    // catch further out. The handlers below parse data the same
                                    // way.
                                    var config = (request.data as JToken).ToObject<Body>();
                                    if (config.config != null)
                                    {

                                        // The config is applied and saved before the settings are
                                        // read back. The log dump and the reply therefore hold the
                                        // values as stored afterwards, including settings the
                                        // config did not mention.
                                        ParseSettingsAndSave(config);
                                        var properties = Settings.Default.Properties;
                                        foreach (SettingsProperty property in properties)
                                        {
                                            PluginContext.Log.Info(String.Format("Property Name: {0}, Value: {1}", property.Name, Settings.Default[property.Name]));
                                        }

                                        // Преобразование настроек в JSON
                                        var json = JsonConvert.SerializeObject(properties.Cast<SettingsProperty>().ToDictionary(p => p.Name, p => Settings.Default[p.Name]),
                                            new JsonSerializerSettings
                                            {
                                                Formatting = Formatting.Indented // Форматирование JSON для читаемости
                                            });

                                        // The settings become a name-to-value dictionary, are
                                        // written as indented JSON and parsed back, so data.config
                                        // is a plain JSON object and not the settings instance.
                                        // needToReport is cleared just below, so this data only
                                        // reaches the reply cache.
                                        response.data = new { config = JsonConvert.DeserializeObject(json) };
                                        PluginContext.Log.Info("Set waiting setting to false");
                                        // Clears the shared flag that apply_server_config checks.
                                        // Only an applied config clears it; a missing config, a
                                        // failure notice or an exception leaves it as it was.
                                        waiting_settings = false;
                                        needToReport = false;
                                    }
                                    else
                                    {
                                        PluginContext.Log.Error("Не были получены настройки");
                                        needToReport = true;
                                        response.error_code = "";
                                        response.success = false;
                                        response.description = "Не были получены настройки";
                                    }
                                }
                                else
                                {
                                    // A failure notice saves nothing and sends nothing back, but
                                    // the reply, still marked success true, is cached under the
                                    // id.
                                    PluginContext.Log.Error("Ответный запрос на неуспешное получение настроек, пропускаем сохранение");
                                    needToReport = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception in this case can only come before needToReport is
                                // cleared. So a failure reply with empty error_code and
                                // description is sent, and waiting_settings keeps its value.
                                PluginContext.Log.Error("Error applying server config: " + ex.Message);
                                response.error_code = "";
                                response.success = false;
                                response.description = "";
                            }
                            break;
                        // Only raises applyServerConfig; the fetch runs from finally after this
                        // acknowledgement is sent. A fetch still awaited (waiting_settings true)
                        // is only warned about, and another one is started anyway. The
                        // acknowledgement is cached, so a repeated id gets it back and starts no
                        // new fetch, because the cached path leaves applyServerConfig false.
                        case "apply_server_config":

                            if (waiting_settings)
                            {
                                PluginContext.Log.Warn("apply_server_config: waiting_settings=true, fetch_config_to_apply будет ждать или сбросит таймаут.");
                            }
                            applyServerConfig = true;
                            response.description = "Configuration applied successfully";
                            response.data = new { applied = true };
                            break;


                        // Returns all current settings as data.config after logging each name and
                        // value. It uses the same dictionary round trip as fetch_config_to_apply,
                        // and the reply is sent and cached.
                        case "get_config":
                            try
                            {

                                var properties = Settings.Default.Properties;
                                foreach (SettingsProperty property in properties)
                                {
                                    PluginContext.Log.Info(String.Format("Property Name: {0}, Value: {1}", property.Name, Settings.Default[property.Name]));
                                }

                                // Преобразование настроек в JSON
                                var json = JsonConvert.SerializeObject(properties.Cast<SettingsProperty>().ToDictionary(p => p.Name, p => Settings.Default[p.Name]),
                                    new JsonSerializerSettings
                                    {
                                        Formatting = Formatting.Indented // Форматирование JSON для читаемости
                                    });

                                response.data = new { config = JsonConvert.DeserializeObject(json) };
                                needToReport = true;
                            }
                            catch (Exception ex)
                            {
                                // A failure is reported with success false, while error_code and
                                // description are set to empty strings.
                                PluginContext.Log.Error(ex.ToString());
                                response.error_code = "";
                                response.success = false;
                                response.description = "";
                            }

                            break;
                        // _stopwatch serves as the busy flag for log uploads: while it runs, any
                        // get_logs is refused with success false. TIMEOUT is set only within the
                        // first 10 minutes of the run; after that the refusal has no error_code.
                        // Example: a second request 3 minutes in gets TIMEOUT, and one 12 minutes
                        // in gets only the description and an empty data object.
                        case "get_logs":
                            if (_stopwatch.IsRunning)
                            {

                                if (_stopwatch.Elapsed < TimeSpan.FromMinutes(10))
                                {
                                    response.error_code = "TIMEOUT";
                                }

                                response.success = false;
                                response.description = "Логи уже отправляются. Повторите попытку позже.";
                                response.data = new object();
                                break;
                            }
                            // Restarted before the upload is awaited, so a get_logs handled during
                            // that await is refused. Each catch below stops it again so a new
                            // request can start. After a successful upload it is left running
                            // here.
                            _stopwatch.Restart();
                            try
                            {
                                // The request object itself goes to the log sender, with pos_id
                                // filled in from this terminal's settings.
                                request.pos_id = Settings.Default.pos_id;
                                await LogSenderProvider.SendLogFilesByRequest(request);
                                // No reply is sent from here after a successful upload; the
                                // success reply is only cached.
                                needToReport = false;
                                break;
                            }
                            catch (ApplicationException)
                            {
                                // An ApplicationException ends the upload without a reply, and
                                // success false is only cached. FileNotFoundException, caught
                                // next, is not an ApplicationException, so it reaches its own
                                // catch.
                                _stopwatch.Stop();
                                needToReport = false;
                                response.success = false;
                                break;
                            }
                            catch (FileNotFoundException ex)
                            {
                                // Missing log files are sent back as NO_LOGS with the exception
                                // message, and any other failure below becomes UPLOAD_FAILED. Both
                                // replies carry an empty data object and are cached under the id.
                                _stopwatch.Stop();
                                needToReport = true;
                                response.error_code = "NO_LOGS";
                                response.description = ex.Message;
                                response.success = false;
                                response.data = new object();
                                break;
                            }
                            catch (Exception ex)
                            {
                                _stopwatch.Stop();
                                needToReport = true;
                                response.description = ex.Message;
                                response.error_code = "UPLOAD_FAILED";
                                response.success = false;
                                response.data = new object();
                                break;
                            }
                        // Answers a health probe with pong, status healthy and timing data built
                        // from body.timestamp.
                        case "ping":
                            {
                                var body = (request.data as JToken).ToObject<Body>();
                                // Pings are not cached, so a repeated id still gets fresh times
                                // instead of a stored reply.
                                mustAddHash = false;
                                response.description = "pong";
                                // The reply carries the request timestamp and the current UTC time
                                // in round-trip "o" format. The latency is the whole time since
                                // the request timestamp; without a timestamp it is left out.
                                var now = DateTime.UtcNow;
                                TimeSpan? delta = now - body.timestamp;
                                // Example: a timestamp 250 ms before now gives 250. The cast drops
                                // the fraction, a timestamp ahead of now gives a negative value,
                                // and a null timestamp leaves the value null. DateTime subtraction
                                // ignores Kind, so a timestamp held as local time is off by the
                                // local offset.
                                var milliseconds = (int?)delta?.TotalMilliseconds;
                                response.data = new { request_ts = body.timestamp, server_time = now.ToString("o"), latency_estimated_ms = milliseconds, status = "healthy" };

                                break;
                            }
                        // Lists the open orders of one table, each with its loyalty data.
                        case "get_table":
                            {
                                var body = (request.data as JToken).ToObject<Body>();
                                // A missing table_id throws; the switch-level catch answers it
                                // with error_code Error and this message.
                                if (body.table_id == null)
                                {
                                    throw new Exception("Не указан стол");
                                }
                                // All tables of all restaurant sections, whatever the terminal
                                // group. TallaRel.tables, checked below, is a separate set.
                                var availableTables = PluginContext.Operations.GetRestaurantSections().SelectMany(a => a.Tables);
                                foreach (var x in availableTables.Where(x => x.Id == body.table_id.Value).ToList())
                                {
                                    PluginContext.Log.Info($"Помещение Id {x.Id.ToString()} Name {x.Name} IsActive {x.IsActive} TerminalsGroupName {x.RestaurantSection.TerminalsGroup.Name} TerminalsGroupId {x.RestaurantSection.TerminalsGroup.Id.ToString()} ");
                                }

                                var availableTableIds = availableTables.Select(a => a.Id).ToList();
                                PluginContext.Log.Info($"Settings.Default.show_current_group {Settings.Default.show_current_group} terminalGroup.Name {TallaRel.terminalGroup.Name}  terminalGroup.Id {TallaRel.terminalGroup.Id}  ");
                                // The two checks have different outcomes. A table outside
                                // TallaRel.tables is only logged, and its orders are still listed.
                                // A table inside TallaRel.tables that no section lists is refused
                                // with success false.
                                if (!TallaRel.tables.Contains(body.table_id.Value))
                                {

                                    PluginContext.Log.Info($"Среди выбранной терминальной группы не нашли бы стол {body.table_id}");

                                }
                                else if (!availableTableIds.Contains(body.table_id.Value))
                                {
                                    response.success = false;
                                    response.description = "Не найден стол";
                                    break;
                                }
                                // GetAllOrders already takes the table id; the result is still
                                // filtered below to orders whose tables include this one.
                                var orders = GetAllOrders(body.table_id.Value);
                                PluginContext.Log.Info($"Orders on table (without filter) {body.table_id} = {orders.Count}");
                                // Keeps orders in New or Bill status that list this table, drops
                                // banquet orders whose reserve is still New, and converts the
                                // rest. Each banquet order with a reserve costs one GetReserveById
                                // call during filtering.
                                var order_results = orders
                                    .Where(order => order.Tables.Any(table => table.Id == body.table_id) && (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill))

                                    .Where(order =>
                                    {
                                        // Проверяем, является ли заказ банкетным и существует ли резерв
                                        if (order.IsBanquetOrder && order.ReserveId.HasValue)
                                        {
                                            // Получаем информацию о резерве по его ID
                                            // A banquet order whose reserve is still in New status
                                            // is hidden, so an unconfirmed banquet is not offered
                                            // for payment.
                                            return PluginContext.Operations.GetReserveById(order.ReserveId.Value).Status != ReserveStatus.New;
                                        }
                                        // Условие проверяет, не является ли заказ банкетным
                                        return true;
                                    })
                                    .Select(order => ConvertToOrder(order, null, null, false)).ToList();

                                PluginContext.Log.Info("GetOrders Done");
                                // Loyalty data is added to the converted orders. A table with no
                                // open orders gives an empty list with success true.
                                var orders_result = GetOrderResultWithLoyalty(order_results);
                                PluginContext.Log.Info("orders_result " + orders_result.Count.ToString());
                                PluginContext.Log.Info("GetOrderResultWithLoyalty Done");
                                response.data = new { orders = orders_result };
                                break;
                            }
                        // The service reports that a refund it was asked to make is done. The
                        // waiting entry in return_data is matched by order id, not by request id.
                        // It is completed with no error under returnDataSync, the lock that
                        // start_refund_order also takes. A missing entry is only a warning, and
                        // the reply is sent and cached either way.
                        case "refund_order_complete":
                            try
                            {
                                var body = (request.data as JToken).ToObject<Body>();
                                PluginContext.Log.Info("Refund completed for order " + body.order_id.ToString());
                                var id = body.order_id;
                                lock (returnDataSync)
                                {
                                    var returnRequest = return_data.FirstOrDefault(x => x.OrderId == id);
                                    if (returnRequest != null)
                                        returnRequest.Processed(null);
                                    else
                                        PluginContext.Log.Warn($"Get refund_order_complete request for order {id}, which is not waiting");
                                }

                            }
                            catch (Exception ex)
                            {
                                PluginContext.Log.Error("Error processing refund_order_complete", ex);
                                // The rethrown exception reaches the switch-level catch, which
                                // sends error_code Error with the message.
                                throw;
                            }

                            break;
                        // Creates an order from body.items with a single guest and returns it
                        // converted. A null result from CreateOrder is answered with success
                        // false.
                        case "create_order":
                            {
                                var body = (request.data as JToken).ToObject<Body>();
                                PluginContext.Operations.CreateEditSession();
                                var new_order = CreateOrder(body.items, new List<string>() { "Гость" });
                                if (new_order is not null)
                                {
                                    response.data = new { order = ConvertToOrder(new_order) };
                                }
                                else
                                {
                                    response.success = false;
                                    response.description = "Нет оплаченных заказов";
                                }
                                break;
                            }

                        // Returns the most recent paid order on a table. Unlike get_table, a table
                        // outside TallaRel.tables is refused here.
                        case "get_last_order":
                            {
                                var body = (request.data as JToken).ToObject<Body>();
                                if (body.table_id == null)
                                {
                                    throw new Exception("Не указан стол");
                                }
                                if (!TallaRel.tables.Contains(body.table_id.Value))
                                {
                                    response.success = false;
                                    response.description = "Не найден стол";
                                    break;
                                }

                                var table_orders = GetAllOrders(body.table_id);
                                // Closed, non-delivery orders that list this table, highest Number
                                // first. Example: closed orders numbered 41 and 57 give 57; with
                                // none, the reply fails as NoPaidOrders.
                                var paid_orders = table_orders
                                    .Where(a => !(a is IDeliveryOrder))
                                    .Where(a => a.Status == OrderStatus.Closed)
                                    .Where(a => a.Tables.FirstOrDefault(b => b.Id == body.table_id) != null)
                                    .OrderByDescending(a => a.Number);
                                var last_order = paid_orders.FirstOrDefault();
                                if (last_order != null)
                                {
                                    response.data = new { order = ConvertToOrder(last_order) };
                                }
                                else
                                {
                                    response.success = false;
                                    response.description = "Нет оплаченных заказов";
                                    response.error_code = "NoPaidOrders";
                                }
                                break;
                            }
                        // Prepares an order for payment and prints the fiscal cheque before
                        // payment, without closing the order; closing is done by pay_order. It
                        // checks the items, may move paid items into a new order or split the
                        // order between cash registers, adds the plugin payment and applies
                        // bonuses. It replies with the resulting orders, and most failures are
                        // answered by this case's catches without caching.
                        case "intent_pay_order":
                            {
                                // Without a configured plugin payment type the request fails as
                                // CurrencyNotFound. This reply keeps mustAddHash, so a retry with
                                // the same id gets it back even after the type has been
                                // configured.
                                if (TallaRel.PaymentType == null)
                                {
                                    PluginContext.Log.Error("Тип оплаты ELSAVIA не настроен");
                                    response.success = false;
                                    response.description = "Тип оплаты ELSAVIA не настроен";
                                    response.error_code = "CurrencyNotFound";
                                    break;
                                }
                                // Parsed outside the try below, so a parse failure is answered by
                                // the switch-level catch and not by this case's catches.
                                var body = (request.data as JToken).ToObject<Body>();
                                try
                                {
                                    var operations = PluginContext.Operations;
                                    var orderId = body.order_id;
                                    var order = PluginContext.Operations.GetOrderById(orderId.Value);

                                    // Request items with a non-zero amount must all exist in the
                                    // order. Example: with items A (amount 1), B (amount 0) and C
                                    // (amount 2) against an order holding only A, C is reported
                                    // missing, and B is ignored because its amount is 0.
                                    var notFoundIds = body.items
                                        .Where(x => x.amount != 0)
                                        .Where(x => !order.Items.Any(o => o.Id == x.id))
                                        .Select(x => x.id).ToList();
                                    if (notFoundIds.Any())
                                    {
                                        PluginContext.Log.Error("Не найдены id: " + string.Join(", ", notFoundIds));
                                        PluginContext.Log.Error("Не найдена часть оплачиваемого заказа");
                                        response.success = false;
                                        response.description = "Не найдена часть оплачиваемого заказа";
                                        response.error_code = "OrderNotFound";
                                        break;
                                    }
#pragma warning disable CS0618 // Тип или член устарел
                                    // ValidateOrderState may replace the order through ref, and
                                    // everything after works on the order it leaves. pay_order
                                    // makes the same call with true in place of false.
                                    ValidateOrderState(body, request.id, response, operations, false, ref order);
#pragma warning restore CS0618 // Тип или член устарел

                                    // A banquet order goes through ValidateReserve, and its result
                                    // replaces the order.
                                    if (order.ReserveId != null)
                                    {
                                        order = ValidateReserve(order);
                                    }

                                    // A payment type that prints no cheque needs nothing more. The
                                    // current order is read again and returned as is, with no
                                    // payment added.
                                    if (!TallaRel.PaymentType.PrintCheque)
                                    {
                                        response.data = new
                                        {
                                            orders = new List<Order>() { ConvertToOrder(PluginContext.Operations.GetOrderById(order.Id)) },
                                            error_message = "",
                                        };
                                        PluginContext.Log.Info("Тип оплаты не фискальный");
                                        break;
                                    }


                                    // An order already fiscalized before payment is answered early
                                    // when it is past New status or when its ResultSum equals
                                    // body.sum. Example: status New, ResultSum 1500 and sum 1200
                                    // does not enter and falls through to the partial-payment
                                    // path. Status Bill enters whatever the sums, and a mismatch
                                    // there throws RefundNeeded after any payments have been set.
                                    if (order.IsFiscalizedBeforePayment)
                                    {
                                        if (order.Status != OrderStatus.New || order.ResultSum == body.sum)
                                        {
                                            // The plugin payment is added only if no non-prepay
                                            // payment of that type exists. Payments of other types
                                            // are cleared first, so the plugin payment stands for
                                            // the order.
                                            if (!order.Payments.Any(x => x.Type.Id == TallaRel.PaymentType?.Id && !x.IsPrepay))
                                            {
                                                ClearNotELSAVIAPayments(order);
                                                order = SetPayments(request, body, operations, order.Id, null);
                                            }
                                            if (body.sum != order.ResultSum)
                                            {
                                                PluginContext.Log.Warn($"Сумма в запросе {body.sum} не равна сумме заказа {order.ResultSum}");
                                                throw new RefundNeededException("Суммы не совпадают. Возможно двойное применение лояльности.");
                                            }
                                            if (body != null)
                                            {
                                                if (body.bonus_to_apply > 0)
                                                {
                                                    // Bonuses are applied only after the sum check, and
                                                    // the order is read again so the reply shows the
                                                    // bonus payment.
                                                    SetLoyality(response, body, operations, order.Id, order, body?.bonus_to_apply ?? 0);
                                                    order = PluginContext.Operations.GetOrderById(order.Id);
                                                }
                                            }
                                            response.data = new
                                            {
                                                orders = new List<Order>() { ConvertToOrder(PluginContext.Operations.GetOrderById(order.Id)) },
                                                error_message = "",
                                            };
                                            PluginContext.Log.Info("Заказ уже фискализован");
                                            break;
                                        }
                                    }


                                    operations.ChangeOrderComment("ElsaviaTipsPayment", PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                                    // Resets data to an empty object, dropping anything
                                    // ValidateOrderState put there. If no branch below sets data,
                                    // the reply carries this empty object.
                                    response.data = new object();
                                    IOrder newOrder = null;

                                    PluginContext.Log.Info($"data.sum {body.sum} order.ResultSum {order.ResultSum}");

                                    var prepay_sum = order.Payments.Where(x => x.IsPrepay).Sum(x => x.Sum);
                                    var discount_sum = order.Payments.Where(x => x.IsProcessedAsDiscount).Sum(x => x.Sum);

                                    // Example: ResultSum 2000, bonus_to_apply 300, a prepayment of
                                    // 500 and no discount-type payments leave 1200. A request with
                                    // sum 800 and items is a partial payment and moves those items
                                    // to a new order, while sum 1200 pays the order as a whole. A
                                    // null items list also keeps the whole order.
                                    var leftToPay = order.ResultSum - body.bonus_to_apply - prepay_sum - discount_sum;
                                    if (body.sum < leftToPay && body.items != null)
                                    {
                                        // Partial payment needs multi_entity_enabled; without it
                                        // the request fails as RefundNeeded.
                                        if (!(Settings.Default.multi_entity_enabled))
                                        {
                                            throw new RefundNeededException("Раздельная оплата заказа не разрешена");
                                        }

                                        // Called with newOrder null. The order it returns holds
                                        // the moved items and is logged with the source order id.
                                        newOrder = MoveProductItemToDestOrder(body, operations, order, newOrder);
                                        PluginContext.Log.Info($"Переносим продукты их заказа {order.Id} в новый заказ {newOrder.Id}");
                                    }
                                    if (newOrder is not null)
                                    {
                                        // The new order is linked to the order id from the
                                        // request. orderId and order then switch to it, so
                                        // splitting, payment and printing below act only on the
                                        // moved items.
                                        ExternalDataHelper.SaveExternalData(body.order_id.Value, order, newOrder);
                                        orderId = newOrder.Id;
                                        order = PluginContext.Operations.GetOrderById(newOrder.Id);
                                    }

                                    var chequeAdditionalInfo = SetChequeAdditionalInfo(body, order);
                                    // The split check runs on the order as read again by id. Only
                                    // the two results that require splitting between cash
                                    // registers take the split path; any other result goes on as a
                                    // single order.
                                    var checkSplitResult = PluginContext.Operations.NeedToSplitOrderBeforePayment(operations.GetOrderById(order.Id));
                                    if (checkSplitResult.CheckSplitRequiredResult == CheckSplitRequiredResult.OrdersAndMainCheckRequired || checkSplitResult.CheckSplitRequiredResult == CheckSplitRequiredResult.OrdersRequiredMainCheckNextToPrint)
                                    {
                                        PluginContext.Log.Info("CheckSplitRequired");
                                        if (body.bonus_to_apply > 0)
                                        {
                                            // Bonuses cannot be used when the order has to be
                                            // split, so the request fails as RefundNeeded before
                                            // anything is split.
                                            throw new RefundNeededException("Нельзя списывать бонусы в заказе на 2 юрлица");
                                        }
                                        // External data is read from the order before the split
                                        // and saved against the new orders, so the split parts
                                        // keep that data.
                                        var aggrData = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(order.Id), TallaRel.externalKeyData);
                                        var newSplittedOrders = operations.SplitOrderBetweenCashRegisters(PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials(manuallyCreateChequeForPrepay: false));
                                        ExternalDataHelper.SaveExternalData(order, aggrData, newSplittedOrders);
                                        var mainOrderId = order.Id;
                                        var externalData = new ExternalData() { MainOrderId = mainOrderId };
                                        var orders = new List<Order>();
                                        // Each part gets the main order id in its external data,
                                        // then its share of body.sum. body.sum shrinks as parts
                                        // take money, so the order of newSplittedOrders decides
                                        // which part stays unpaid when the sum runs short.
                                        for (var i = 0; i < newSplittedOrders.Count; i++)
                                        {
                                            var newSplittedOrder = newSplittedOrders[i];
                                            ExternalDataHelper.SaveExternalDataToSplittedOrders(externalData, newSplittedOrder.Id);
                                            if (body != null)
                                            {
                                                if (body.bonus_to_apply > 0)
                                                {
                                                    var orderWithLoyalty = GetOrderResultWithLoyalty(new List<Order>() { ConvertToOrder(newSplittedOrder) }).FirstOrDefault();
                                                    PluginContext.Log.Info($"Loyalty for new order {newSplittedOrder.Id}: {JsonConvert.SerializeObject(orderWithLoyalty.loyalty)}");
                                                    // Сначала вычисляем, сколько бонусов можно применить к текущему ордеру
                                                    var bonusesToApply = Math.Min(orderWithLoyalty.loyalty.balance.max_to_apply, body.bonus_to_apply);

                                                    // Вычитаем примененные бонусы только один раз
                                                    body.bonus_to_apply -= bonusesToApply;

                                                    // Применяем бонусы
                                                    SetLoyality(response, body, operations, order.Id, newSplittedOrder, bonusesToApply);
                                                    newSplittedOrder = PluginContext.Operations.GetOrderById(newSplittedOrder.Id);

                                                }
                                            }
                                            var check = PluginContext.Operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(newSplittedOrder.Id));
                                            // The amount put on this part is the smaller of what
                                            // is left of body.sum and what the part still owes.
                                            // Example: with sum 1000 and parts owing 600 and 700,
                                            // the first gets 600 and the second 400. The second
                                            // stays underpaid, so no cheque is printed for it.
                                            var alreadyPayed = Math.Min(body.sum, newSplittedOrder.ResultSum - newSplittedOrder.Payments.Sum(a => a.Sum));
                                            if (alreadyPayed == 0)
                                            {
                                                PluginContext.Log.Info("Sum is 0, continue");
                                            }
                                            else
                                            {
                                                AddPaymentItemByPaymentType(request, operations, check, newSplittedOrder, alreadyPayed);
                                            }
                                            body.sum -= alreadyPayed; // вычели уже оплаченную сумму, переходим к следующему заказу
                                            newSplittedOrder = PluginContext.Operations.GetOrderById(newSplittedOrder.Id);
                                            // A cheque is printed only for a part whose payments
                                            // cover its ResultSum. A missing cash register or
                                            // IsOfdSupported value counts as supported and prints.
                                            // An explicit false skips the print, but the part is
                                            // still listed.
                                            if (newSplittedOrder.Payments.Sum(a => a.Sum) >= newSplittedOrder.ResultSum)
                                            {
                                                PluginContext.Log.Info("PrintFiscalChequeBeforePaymentOrder");
                                                try
                                                {
                                                    var isOfdSupported = check.PointOfSale?.CashRegister?.IsOfdSupported;
                                                    if (isOfdSupported ?? true)
                                                    {
                                                        operations.PrintFiscalChequeBeforePaymentOrder(PluginContext.Operations.GetOrderById(newSplittedOrder.Id), true, CredentialsHelper.GetCredentials(manuallyCreateChequeForPrepay: true), chequeAdditionalInfo);
                                                    }
                                                    orders.Add(ConvertToOrder(PluginContext.Operations.GetOrderById(newSplittedOrder.Id), check.PointOfSale.Name, order.Id));
                                                    PluginContext.Log.Info($"orderId {newSplittedOrder.Id} LastChangedTerminalId  {PluginContext.Operations.GetOrderById(newSplittedOrder.Id).LastChangedTerminalId}");
                                                    continue;
                                                }

                                                catch (PaymentActionFailedException ex)
                                                {
                                                    // A failed print clears payments of other types from
                                                    // the part. A message containing failed aborts the
                                                    // whole request as FnNotAvailable through
                                                    // NotAvailableException. A message containing is not
                                                    // available keeps the part in the reply. Any other
                                                    // message leaves the part out, and the loop goes on.
                                                    ClearNotELSAVIAPayments(PluginContext.Operations.GetOrderById(newSplittedOrder.Id));
                                                    PluginContext.Log.Info("Во время фискализации произошла ошибка:" + ex.Message);
                                                    if (ex.Message.Contains("failed"))
                                                    {
                                                        throw new NotAvailableException("Проверьте доступность фискального регистратора");
                                                    }
                                                    else if (ex.Message.Contains("is not available"))
                                                    {
                                                        orders.Add(ConvertToOrder(PluginContext.Operations.GetOrderById(newSplittedOrder.Id), check.PointOfSale.Name, order.Id));
                                                    }
                                                    continue;
                                                }
                                                catch (EntityAlreadyInUseException)
                                                {
                                                    // A locked part marks the reply OrderBlocked and
                                                    // uncached, yet the loop goes on with the remaining
                                                    // parts. The reply still lists the parts that were
                                                    // printed, with success false.
                                                    mustAddHash = false;
                                                    PluginContext.Log.Error("Заказ заблокирован");
                                                    response.success = false;
                                                    response.description = "Заказ заблокирован";
                                                    response.error_code = "OrderBlocked";
                                                    operations.AddErrorMessage("ELSAVIA - заказ заблокирован. Необходимо выйти из заказа.", "ELSAVIA");
                                                    continue;
                                                }
                                                catch (ConstraintViolationException ex)
                                                {
                                                    PluginContext.Log.Error("Не удалось фискализировать заказ" + ex.Message);
                                                    // A closed cash session ends the request straight
                                                    // away. The return still goes through finally, so
                                                    // CashRegisterSessionIsClosed is sent, and with
                                                    // mustAddHash false the reply is not cached.
                                                    if (ex.Message.Contains("Cafe session is closed"))
                                                    {
                                                        mustAddHash = false;
                                                        response.success = false;
                                                        response.error_code = "CashRegisterSessionIsClosed";
                                                        needToReport = true;
                                                        return;
                                                    }

                                                    continue;
                                                }
                                                catch (BeforeProceedOrderPaymentOperationException ex)
                                                {
                                                    // Plugin payments are removed from the part before
                                                    // the request fails as RefundNeeded, using the inner
                                                    // message when there is one.
                                                    string innerMessage = ex.InnerException?.Message ?? ex.Message;
                                                    PluginContext.Log.Error(ex.ToString());

                                                    ClearELSAVIAPayments(PluginContext.Operations.GetOrderById(newSplittedOrder.Id));
                                                    throw new RefundNeededException(innerMessage);

                                                }
                                                catch (Exception ex)
                                                {
                                                    // If the plugin payment on the part is already
                                                    // fiscalized locally, the original exception goes up
                                                    // to this case's general catch, which first looks
                                                    // for split orders. Otherwise the request fails as
                                                    // RefundNeeded.
                                                    PluginContext.Log.Error(ex.ToString());
                                                    newSplittedOrder = PluginContext.Operations.GetOrderById(newSplittedOrder.Id);
                                                    if (newSplittedOrder.Payments.FirstOrDefault(x => x.Type.Id == TallaRel.PaymentType?.Id)?.IsFiscalizedLocally == true)
                                                    {
                                                        throw ex;
                                                    }
                                                    throw new RefundNeededException(ex.Message);
                                                }
                                            }
                                            else
                                            {
                                                PluginContext.Log.Info("Skip PayOrder. Payments.Sum(a => a.Sum): " + newSplittedOrder.Payments.Sum(a => a.Sum));
                                            }
                                        }
                                        // Lists the parts that were fully paid and got through the
                                        // print step, plus those whose print reported is not
                                        // available. Underpaid parts and parts whose print failed
                                        // in another way are left out.
                                        response.data = new
                                        {
                                            orders = orders,
                                            error_message = "",
                                        };
                                        break;
                                    }

                                    // Single-order path. The plugin payment is added only when no
                                    // non-prepay payment of that type exists, and here SetPayments
                                    // also receives the point-of-sale name from the split check.
                                    if (!order.Payments.Any(x => x.Type.Id == TallaRel.PaymentType?.Id && !x.IsPrepay))
                                    {
                                        ClearNotELSAVIAPayments(order);
                                        order = SetPayments(request, body, operations, order.Id, checkSplitResult.PointOfSale?.Name);
                                    }
                                    order = PluginContext.Operations.GetOrderById(order.Id);

                                    if (body != null)
                                    {
                                        if (body.bonus_to_apply > 0)
                                        {
                                            SetLoyality(response, body, operations, order.Id, order, body?.bonus_to_apply ?? 0);
                                            order = PluginContext.Operations.GetOrderById(order.Id);
                                        }
                                    }

                                    // The first payment of the plugin type, prepay or not. The
                                    // general catch below reads it to choose between passing the
                                    // error on and failing as RefundNeeded.
                                    IPaymentItem paymentItem = order.Payments.FirstOrDefault(x => x.Type.Id == TallaRel.PaymentType?.Id);
                                    // The cheque is printed only once payments cover ResultSum.
                                    // Example: payments of 1000 on ResultSum 1000 print; 900 logs
                                    // Skip PayOrder, and the reply keeps the empty data object set
                                    // earlier.
                                    if (order.Payments.Sum(a => a.Sum) >= order.ResultSum)
                                    {
                                        PluginContext.Log.Info($"PrintFiscalChequeBeforePaymentOrder {order.Id} {order.Number}");
                                        try
                                        {
                                            // An unknown IsOfdSupported value counts as supported.
                                            // No cheque is printed here for delivery orders, but
                                            // the reply is the same.
                                            var isOfdSupported = checkSplitResult.PointOfSale?.CashRegister?.IsOfdSupported;
                                            bool isFiscoalizationNeeded = isOfdSupported ?? true;
                                            PluginContext.Log.Info($"isOfdSupported {isFiscoalizationNeeded}");
                                            if (isFiscoalizationNeeded && !(order is IDeliveryOrder))
                                            {
                                                operations.PrintFiscalChequeBeforePaymentOrder(PluginContext.Operations.GetOrderById(order.Id), true, CredentialsHelper.GetCredentials(manuallyCreateChequeForPrepay: true), chequeAdditionalInfo);
                                            }
                                            PluginContext.Log.Info($"orderId {order.Id} LastChangedTerminalId  {PluginContext.Operations.GetOrderById(order.Id).LastChangedTerminalId}");
                                            response.data = new
                                            {
                                                orders = new List<Order>() { ConvertToOrder(PluginContext.Operations.GetOrderById(order.Id)) },
                                                error_message = "",
                                            };
                                            break;
                                        }

                                        catch (PaymentActionFailedException ex)
                                        {
                                            // These catches belong to one try, so an exception
                                            // thrown inside one of them is not caught by a later
                                            // one. The NotAvailableException raised for a failed
                                            // message goes to this case's NotAvailable catch
                                            // further out, which answers FnNotAvailable. Other
                                            // messages end the case with success true and the
                                            // empty data object.
                                            PluginContext.Log.Info("Во время фискализации произошла ошибка:" + ex.Details);
                                            if (ex.Message.Contains("failed"))
                                            {
                                                ClearELSAVIAPayments(PluginContext.Operations.GetOrderById(order.Id));
                                                throw new NotAvailableException(ex.Details);
                                            }
                                            else if (ex.Message.Contains("is not available"))
                                            {
                                                PluginContext.Log.Info("Тип оплаты не нужно фискализировать");
                                            }
                                            break;
                                        }

                                        catch (NotAvailableException ex)
                                        {
                                            // A NotAvailableException from the print itself
                                            // removes the plugin payment and goes on to this
                                            // case's NotAvailable catch.
                                            PluginContext.Log.Info("Во время фискализации произошла ошибка:" + ex.Message);
                                            ClearELSAVIAPayments(PluginContext.Operations.GetOrderById(order.Id));
                                            throw;
                                        }
                                        catch (EntityAlreadyInUseException)
                                        {
                                            // A locked order is answered as OrderBlocked, is not
                                            // cached, and shows an error on the terminal.
                                            mustAddHash = false;
                                            PluginContext.Log.Error("Заказ заблокирован");
                                            response.success = false;
                                            response.description = "Заказ заблокирован";
                                            response.error_code = "OrderBlocked";
                                            operations.AddErrorMessage("ELSAVIA - заказ заблокирован. Необходимо выйти из заказа.", "ELSAVIA");
                                            break;
                                        }

                                        catch (ConstraintViolationException ex)
                                        {
                                            PluginContext.Log.Error("Не удалось фискализировать заказ" + ex.Message);
                                            // A closed cash session returns at once with
                                            // CashRegisterSessionIsClosed, uncached, as in the
                                            // split loop. Other violations end the case with
                                            // success true and the empty data object.
                                            if (ex.Message.Contains("Cafe session is closed"))
                                            {
                                                mustAddHash = false;
                                                response.success = false;
                                                response.error_code = "CashRegisterSessionIsClosed";
                                                needToReport = true;
                                                return;
                                            }
                                            break;
                                        }
                                        catch (BeforeProceedOrderPaymentOperationException ex)
                                        {
                                            string innerMessage = ex.InnerException?.Message ?? ex.Message;
                                            PluginContext.Log.Error(ex.ToString());

                                            ClearELSAVIAPayments(PluginContext.Operations.GetOrderById(order.Id));
                                            throw new RefundNeededException(innerMessage);

                                        }
                                        catch (Exception ex)
                                        {
                                            PluginContext.Log.Error(ex.ToString());
                                            // A plugin payment already processed externally passes
                                            // the original exception up; otherwise the request
                                            // fails as RefundNeeded.
                                            if (paymentItem.IsProcessedExternally)
                                            {
                                                throw ex;
                                            }
                                            throw new RefundNeededException(ex.Message);
                                        }
                                    }
                                    else
                                    {
                                        PluginContext.Log.Info("Skip PayOrder. Payments.Sum(a => a.Sum): " + order.Payments.Sum(a => a.Sum));
                                    }
                                    break;
                                }
                                catch (ConstraintViolationException ex)
                                {
                                    // The catches below turn failures into codes and clear
                                    // mustAddHash, so a retry runs again. ConstraintViolation
                                    // gives CurrencyNotFound, RefundNeeded gives RefundNeeded,
                                    // NotAvailable gives FnNotAvailable and a lock gives
                                    // OrderBlocked, each with an error shown on the terminal.
                                    mustAddHash = false;
                                    PluginContext.Log.Error(ex.ToString());
                                    response.success = false;
                                    response.description = ex.Message;
                                    response.error_code = "CurrencyNotFound";
                                    PluginContext.Operations.AddErrorMessage("ELSAVIA - ошибка фискализации. " + ex.Message, "ELSAVIA");
                                    break;
                                }
                                catch (RefundNeededException ex)
                                {
                                    mustAddHash = false;
                                    PluginContext.Log.Error(ex.ToString());
                                    response.success = false;
                                    response.description = ex.Message;
                                    response.error_code = "RefundNeeded";
                                    PluginContext.Operations.AddErrorMessage("ELSAVIA - ошибка фискализации. " + ex.Message, "ELSAVIA");
                                    break;
                                }
                                catch (NotAvailableException ex)
                                {
                                    mustAddHash = false;
                                    PluginContext.Log.Error(ex.ToString());
                                    response.success = false;
                                    response.description = ex.Message;
                                    response.error_code = "FnNotAvailable";
                                    PluginContext.Operations.AddErrorMessage("ELSAVIA - ошибка фискализации. " + ex.Message, "ELSAVIA");
                                    break;
                                }
                                catch (EntityAlreadyInUseException)
                                {
                                    mustAddHash = false;
                                    PluginContext.Log.Error("Заказ заблокирован");
                                    response.success = false;
                                    response.description = "Заказ заблокирован";
                                    response.error_code = "OrderBlocked";
                                    PluginContext.Operations.AddErrorMessage("ELSAVIA - заказ заблокирован. Для фискализации необходимо выйти из заказа.", "ELSAVIA");
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // HandleSplittedOrders gets the request's order id, the order
                                    // if it still exists (looked up with Guid.Empty when the id is
                                    // missing) and the exception. If it returns ids, the reply
                                    // lists those orders, success is left as it was, and the reply
                                    // is cached.
                                    PluginContext.Log.Error(ex.ToString());
                                    var failedOrder = PluginContext.Operations.TryGetOrderById(body?.order_id ?? Guid.Empty);
                                    var splittedOrderIds = ExternalDataHelper.HandleSplittedOrders(body?.order_id, failedOrder, ex);
                                    if (splittedOrderIds.Any())
                                    {
                                        response.data = new { orders = splittedOrderIds.Select(o => ConvertToOrder(PluginContext.Operations.GetOrderById(o))).ToList() };
                                        break;
                                    }
                                    // Otherwise, a plugin payment processed externally sends the
                                    // exception on to the switch-level catch, which answers with
                                    // error_code Error. Any other case fails as RefundNeeded and
                                    // is not cached.
                                    var elsaviaPayment = failedOrder?.Payments.FirstOrDefault(x => x.Type.Id == TallaRel.PaymentType?.Id);
                                    if (elsaviaPayment != null && elsaviaPayment.IsProcessedExternally)
                                    {
                                        throw ex;
                                    }
                                    mustAddHash = false;
                                    response.success = false;
                                    response.description = ex.Message;
                                    response.error_code = "RefundNeeded";
                                    PluginContext.Operations.AddErrorMessage("ELSAVIA - фискализации. " + ex.Message, "ELSAVIA");
                                    break;
                                }
                            }
                        // Completes payment of an order. Zero-sum and already fiscalized orders
                        // are paid straight away; otherwise paid items may be moved to a new order
                        // and the order may be split between cash registers, as in
                        // intent_pay_order. With close_order_on_payment, each fully paid order is
                        // closed through PayOrder; without it, staff are asked to close it by
                        // hand. Orders in the reply are converted with isBeingPaid true.
                        case "pay_order":
                            {
                                // Same check as in intent_pay_order, and this failure reply is
                                // also cached.
                                if (TallaRel.PaymentType == null)
                                {
                                    PluginContext.Log.Error("Тип оплаты ELSAVIA не настроен");
                                    response.success = false;
                                    response.description = "Тип оплаты ELSAVIA не настроен";
                                    response.error_code = "CurrencyNotFound";
                                    break;
                                }
                                var body = (request.data as JToken).ToObject<Body>();
                                var operations = PluginContext.Operations;
                                try
                                {
                                    var orderId = body.order_id;
                                    var order = PluginContext.Operations.GetOrderById(orderId.Value);

#pragma warning disable CS0618 // Тип или член устарел
                                    // ValidateOrderState may replace the order. When it puts
                                    // anything into response.data, the case stops right after the
                                    // reserve check and sends that data.
                                    ValidateOrderState(body, request.id, response, operations, true, ref order);
#pragma warning restore CS0618 // Тип или член устарел
                                    if (order.ReserveId != null)
                                    {
                                        order = ValidateReserve(order);
                                    }
                                    if (response.data != null)
                                    {
                                        break;
                                    }
                                    // Payments of other types count here only if they are not of
                                    // the plugin type, not prepayments, not discount-like and not
                                    // failed. Example: a card payment with no plugin payment
                                    // present gives a warning, the other payments are cleared and
                                    // the plugin payment is set. A card payment next to a plugin
                                    // payment is left alone.
                                    var paymentsExceptCert = order.Payments.Where(x => x.Type.Id != TallaRel.PaymentType?.Id && !x.IsPrepay && x.IsProcessedAsDiscount == false && x.Status != PaymentItemStatus.Failed).ToList();
                                    var hasElsaviaPayments = order.Payments.Any(x => x.Type.Id == TallaRel.PaymentType?.Id && !x.IsPrepay);
                                    if (paymentsExceptCert.Any() && !hasElsaviaPayments)
                                    {
                                        var paymentTypes = string.Join(", ", paymentsExceptCert.Select(x => x.Type.Name));
                                        PluginContext.Log.Warn($"Заказ {order.Id} уже оплачен другим способом ({paymentTypes}), ELSAVIA оплата отсутствует. Требуется возврат.");
#pragma warning disable CS0618 // Тип или член устарел
                                        ClearNotELSAVIAPayments(order);
#pragma warning restore CS0618 // Тип или член устарел
                                        var checkSplitResult = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
                                        order = SetPayments(request, body, operations, order.Id, checkSplitResult.PointOfSale?.Name);
                                    }


                                    // The cheque goes to body.email when one is given; otherwise
                                    // the order's own cheque info is used when the order is
                                    // closed.
                                    var chequeAdditionalInfo = order.ChequeAdditionalInfo;
                                    if (!string.IsNullOrEmpty(body.email))
                                    {
                                        chequeAdditionalInfo = new ChequeAdditionalInfo(true, null, body.email, null, null, false);
                                    }

                                    // An order with ResultSum 0 is closed at once, without the
                                    // fiscalization, split or payment steps below, and the reply
                                    // returns it.
                                    if (order.ResultSum == 0)
                                    {
                                        PluginContext.Log.Info($"Нулевая стоимость заказа {order.Id}");
                                        PayOrder(operations, order, chequeAdditionalInfo);
                                        response.data = new
                                        {
                                            orders = new List<Order>() { ConvertToOrder(PluginContext.Operations.GetOrderById(order.Id), isBeingPaid: true) },
                                        };
                                        break;
                                    }


                                    PluginContext.Log.Info($"Check order {order.Id}, numbe={order.Number}, fiscal state={order.IsFiscalizedBeforePayment}");

                                    // CheckFiscalization receives the requested sum. It runs when
                                    // three things hold: the payment type prints cheques, the
                                    // section of the order's first table wants a cheque before
                                    // payment, and the order has none yet.
                                    if (TallaRel.PaymentType.PrintCheque && order.Tables[0].RestaurantSection.FiscalChequeBeforePaymentEnabled && !order.IsFiscalizedBeforePayment)
                                    {
                                        CheckFiscalization(order, body.sum);
                                    }

                                    operations.ChangeOrderComment("ElsaviaTipsPayment", PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials(manuallyCreateChequeForPrepay: true));
                                    response.data = new object();
                                    // An order fiscalized before payment must already hold a
                                    // non-prepay plugin payment. Without one, the request fails as
                                    // RefundNeeded; otherwise the order is closed at once with
                                    // PayOrder.
                                    if (TallaRel.PaymentType.PrintCheque &&
                                        order.Tables[0].RestaurantSection.FiscalChequeBeforePaymentEnabled &&
                                        order.IsFiscalizedBeforePayment)
                                    {
                                        PluginContext.Log.Info($"Заказ фискализован {order.Id}");
                                        if (order.Payments.FirstOrDefault(x => x.Type.Id == TallaRel.PaymentType.Id && !x.IsPrepay) == null)
                                        {
                                            PluginContext.Log.Info("Payments: " + JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

                                            throw new RefundNeededException("ELSAVIA-оплата отсутствует в заказе при pay_order");
                                        }

                                        PayOrder(operations, order, chequeAdditionalInfo);
                                        PluginContext.Log.Info($"Заказ оплачен {order.Id}");
                                        response.data = new
                                        {
                                            orders = new List<Order>() { ConvertToOrder(PluginContext.Operations.GetOrderById(order.Id), isBeingPaid: true) },
                                            error_message = "",
                                        };
                                        break;
                                    }


                                    IOrder newOrder = null;
                                    PluginContext.Log.Info($"data.sum {body.sum} order.ResultSum {order.ResultSum}");
                                    var prepay_sum = order.Payments.Where(x => x.IsPrepay).Sum(x => x.Sum);
                                    var discount_sum = order.Payments.Where(x => x.IsProcessedAsDiscount).Sum(x => x.Sum);

                                    // Same leftover rule as in intent_pay_order: ResultSum less
                                    // bonuses, prepayments and discount-type payments. A smaller
                                    // sum with items means a partial payment.
                                    var leftToPay = order.ResultSum - body.bonus_to_apply - prepay_sum - discount_sum;
                                    if (body.sum < leftToPay && body.items != null)
                                    {
                                        if (!(Settings.Default.multi_entity_enabled))
                                        {
                                            throw new RefundNeededException("Раздельная оплата заказа не разрешена");
                                        }
                                        newOrder = MoveProductItemToDestOrder(body, operations, order, newOrder);
                                        PluginContext.Log.Info($"Переносим продукты их заказа {order.Id} в новый заказ {newOrder.Id}");
                                    }
                                    // Taken before order switches to the moved-items order. So the
                                    // parts in the split reply name the order from the request as
                                    // parent, while the ExternalData below records the moved-items
                                    // order as MainOrderId.
                                    var parentOrderId = order.Id;
                                    if (newOrder is not null)
                                    {
                                        ExternalDataHelper.SaveExternalData(body.order_id.Value, order, newOrder);
                                        orderId = newOrder.Id;
                                        order = PluginContext.Operations.GetOrderById(newOrder.Id);
                                    }

                                    // Money and bonuses together decide whether anything is paid.
                                    // Example: sum 0 and bonus_to_apply 0 give 0, so nothing is
                                    // paid, and the reply carries the empty data object with
                                    // success true.
                                    var paidSum = body?.sum + body?.bonus_to_apply;
                                    if (paidSum > 0)
                                    {
                                        // Same split rule and bonus refusal as in
                                        // intent_pay_order. Here the split check uses the order
                                        // object in hand instead of a fresh read.
                                        var check = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
                                        if (check.CheckSplitRequiredResult == CheckSplitRequiredResult.OrdersAndMainCheckRequired || check.CheckSplitRequiredResult == CheckSplitRequiredResult.OrdersRequiredMainCheckNextToPrint)
                                        {
                                            PluginContext.Log.Info("CheckSplitRequired");
                                            if (body.bonus_to_apply > 0)
                                            {
                                                throw new RefundNeededException("Нельзя списывать бонусы в заказе на 2 юрлица");
                                            }
                                            var aggrData = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(order.Id), TallaRel.externalKeyData);
                                            var newSplittedOrders = operations.SplitOrderBetweenCashRegisters(PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials(manuallyCreateChequeForPrepay: false));
                                            ExternalDataHelper.SaveExternalData(order, aggrData, newSplittedOrders);
                                            var mainOrderId = order.Id;
                                            var externalData = new ExternalData() { MainOrderId = mainOrderId };
                                            var orders = new List<Order>();
                                            for (var i = 0; i < newSplittedOrders.Count; i++)
                                            {
                                                var newSplittedOrder = newSplittedOrders[i];
                                                ExternalDataHelper.SaveExternalDataToSplittedOrders(externalData, newSplittedOrder.Id);
                                                if (body != null)
                                                {
                                                    if (body.bonus_to_apply > 0)
                                                    {
                                                        var orderWithLoyalty = GetOrderResultWithLoyalty(new List<Order>() { ConvertToOrder(newSplittedOrder, isBeingPaid: true) }).FirstOrDefault();
                                                        PluginContext.Log.Info($"Loyalty for new order {newSplittedOrder.Id}: {JsonConvert.SerializeObject(orderWithLoyalty.loyalty)}");
                                                        // Сначала вычисляем, сколько бонусов можно применить к текущему ордеру
                                                        var bonusesToApply = Math.Min(orderWithLoyalty.loyalty.balance.max_to_apply, body.bonus_to_apply);

                                                        // Вычитаем примененные бонусы только один раз
                                                        body.bonus_to_apply -= bonusesToApply;

                                                        // Применяем бонусы
                                                        SetLoyality(response, body, operations, order.Id, newSplittedOrder, bonusesToApply);
                                                        newSplittedOrder = PluginContext.Operations.GetOrderById(newSplittedOrder.Id);

                                                    }
                                                }
                                                var splittedOrderCheck = PluginContext.Operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(newSplittedOrder.Id));
                                                // Same sharing of body.sum as in intent_pay_order:
                                                // each part takes the smaller of the remaining sum
                                                // and what it owes, so later parts may stay
                                                // underpaid.
                                                var alreadyPayed = Math.Min(body.sum, newSplittedOrder.ResultSum - newSplittedOrder.Payments.Sum(a => a.Sum));
                                                if (alreadyPayed == 0)
                                                {
                                                    PluginContext.Log.Info("Sum is 0, continue");
                                                }
                                                else
                                                {
                                                    AddPaymentItemByPaymentType(request, operations, splittedOrderCheck, newSplittedOrder, alreadyPayed);
                                                }


                                                body.sum -= alreadyPayed; // вычели уже оплаченную сумму, переходим к следующему заказу
                                                newSplittedOrder = PluginContext.Operations.GetOrderById(newSplittedOrder.Id);
                                                if (newSplittedOrder.Payments.Sum(a => a.Sum) >= newSplittedOrder.ResultSum)
                                                {
                                                    // A fully paid part is closed only when
                                                    // close_order_on_payment is set; otherwise a
                                                    // notification asks staff to close it by hand.
                                                    // Underpaid parts are only logged.
                                                    if (Settings.Default.close_order_on_payment)
                                                    {
                                                        PluginContext.Log.Info("PayOrder");

                                                        try
                                                        {
                                                            PayOrder(operations, PluginContext.Operations.GetOrderById(newSplittedOrder.Id), chequeAdditionalInfo);
                                                        }
                                                        catch (EntityAlreadyInUseException)
                                                        {
                                                            // A locked part is marked OrderBlocked and uncached,
                                                            // and the loop carries on; the reply still lists
                                                            // every part.
                                                            mustAddHash = false;
                                                            PluginContext.Log.Error("Заказ заблокирован");
                                                            response.success = false;
                                                            response.description = "Заказ заблокирован";
                                                            response.error_code = "OrderBlocked";
                                                            operations.AddErrorMessage("ELSAVIA - заказ заблокирован. Необходимо выйти из заказа.", "ELSAVIA");
                                                        }
                                                        catch (ConstraintViolationException ex)
                                                        {
                                                            PluginContext.Log.Error("Не удалось провести оплату" + ex.Message);
                                                            if (ex.Message.Contains("Cafe session is closed"))
                                                            {
                                                                mustAddHash = false;
                                                                response.success = false;
                                                                response.error_code = "CashRegisterSessionIsClosed";
                                                                needToReport = true;
                                                                return;
                                                            }
                                                            // Any other violation left the part open; it is
                                                            // answered by the pay_order catch below.
                                                            throw;
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // A part whose plugin payment was processed
                                                            // externally passes the original exception to this
                                                            // case's general catch, which checks for split
                                                            // orders. Otherwise the request fails as
                                                            // RefundNeeded.
                                                            PluginContext.Log.Error(ex.ToString());
                                                            newSplittedOrder = PluginContext.Operations.GetOrderById(newSplittedOrder.Id);
                                                            if (newSplittedOrder.Payments.FirstOrDefault(x => x.Type.Id == TallaRel.PaymentType?.Id)?.IsProcessedExternally == true)
                                                            {
                                                                throw ex;
                                                            }
                                                            throw new RefundNeededException(ex.Message);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        PluginContext.Log.Info("PayOrder manually");
                                                        operations.AddNotificationMessage("ELSAVIA: Заказ " + newSplittedOrder.Number + " - Оплачен. Закройте заказ вручную", "ELSAVIAPlugin");
                                                    }
                                                }
                                                else
                                                {
                                                    PluginContext.Log.Info("Skip PayOrder. Payments.Sum(a => a.Sum): " + newSplittedOrder.Payments.Sum(a => a.Sum));
                                                }

                                                // Every part is listed, paid or not, with the
                                                // point-of-sale name from its own split check and
                                                // the parent order id.
                                                orders.Add(ConvertToOrder(PluginContext.Operations.GetOrderById(newSplittedOrder.Id), splittedOrderCheck.PointOfSale.Name, parentOrderId, isBeingPaid: true));


                                            }
                                            response.data = new
                                            {
                                                orders = orders,
                                                error_message = "",
                                            };
                                            break;
                                        }

                                        // Single-order path. Payments of other types are cleared
                                        // and SetPayments runs whether or not a plugin payment is
                                        // present; then bonuses are applied and the order is read
                                        // again.
                                        ClearNotELSAVIAPayments(order);
                                        order = SetPayments(request, body, operations, order.Id, check.PointOfSale?.Name);

                                        if (body != null)
                                        {
                                            if (body.bonus_to_apply > 0)
                                            {
                                                SetLoyality(response, body, operations, order.Id, order, body?.bonus_to_apply ?? 0);
                                                order = PluginContext.Operations.GetOrderById(order.Id);
                                            }
                                        }

                                        // The first plugin payment, prepay or not; the general
                                        // catch around PayOrder reads it.
                                        var paymentItem = order.Payments.FirstOrDefault(x => x.Type.Id == TallaRel.PaymentType?.Id);


                                        if (order.Payments.Sum(a => a.Sum) >= order.ResultSum)
                                        {
                                            if (Settings.Default.close_order_on_payment)
                                            {
                                                PluginContext.Log.Info("PayOrder");

                                                try
                                                {
                                                    // Local fiscalization is only logged; PayOrder runs
                                                    // either way.
                                                    var isLocallyFiscalized = order.Payments.FirstOrDefault(x => x.Type.Id == TallaRel.PaymentType.Id)?.IsFiscalizedLocally ?? false;
                                                    PluginContext.Log.Info("Фискализован локально " + isLocallyFiscalized);
                                                    PayOrder(operations, order, chequeAdditionalInfo);
                                                }
                                                catch (EntityAlreadyInUseException)
                                                {
                                                    // A locked order sets OrderBlocked and stays out of
                                                    // the cache. The case still goes on to reply with
                                                    // the converted order.
                                                    mustAddHash = false;
                                                    PluginContext.Log.Error("Заказ заблокирован");
                                                    response.success = false;
                                                    response.description = "Заказ заблокирован";
                                                    response.error_code = "OrderBlocked";
                                                    operations.AddErrorMessage("ELSAVIA - заказ заблокирован. Необходимо выйти из заказа.", "ELSAVIA");
                                                }
                                                catch (ConstraintViolationException ex)
                                                {
                                                    PluginContext.Log.Error("Не удалось провести оплату" + ex.Message);
                                                    if (ex.Message.Contains("Cafe session is closed"))
                                                    {
                                                        mustAddHash = false;
                                                        response.success = false;
                                                        response.error_code = "CashRegisterSessionIsClosed";
                                                        needToReport = true;
                                                        return;
                                                    }
                                                    // Any other violation left the order open; it is
                                                    // answered by the pay_order catch below.
                                                    throw;
                                                }
                                                catch (Exception ex)
                                                {
                                                    // An externally processed plugin payment passes the
                                                    // original exception up; otherwise the request fails
                                                    // as RefundNeeded.
                                                    if (paymentItem.IsProcessedExternally)
                                                    {
                                                        throw ex;
                                                    }
                                                    PluginContext.Log.Error(ex.ToString());
                                                    throw new RefundNeededException(ex.Message);
                                                }
                                            }
                                            else
                                            {
                                                PluginContext.Log.Info("PayOrder manually");
                                                operations.AddNotificationMessage("ELSAVIA: Заказ " + order.Number + " - Оплачен. Закройте заказ вручную", "ELSAVIAPlugin");
                                            }
                                        }
                                        else
                                        {
                                            PluginContext.Log.Info("Skip PayOrder " + order.Number);
                                        }
                                        // The order may already be paid here, so a split check
                                        // without a point of sale only leaves the name out.
                                        response.data = new
                                        {
                                            orders = new List<Order>() { ConvertToOrder(PluginContext.Operations.GetOrderById(order.Id), check.PointOfSale?.Name, null, isBeingPaid: true) }
                                        };
                                    }
                                    break;
                                }
                                catch (ConstraintViolationException ex)
                                {
                                    // Failures map to codes as in intent_pay_order, and none of
                                    // these replies is cached.
                                    mustAddHash = false;
                                    PluginContext.Log.Error(ex.ToString());
                                    response.success = false;
                                    response.description = ex.Message;
                                    response.error_code = "CurrencyNotFound";
                                    PluginContext.Operations.AddErrorMessage("ELSAVIA - ошибка оплаты" + ex.Message, "ELSAVIA");
                                    break;
                                }
                                catch (RefundNeededException ex)
                                {
                                    mustAddHash = false;
                                    PluginContext.Log.Error(ex.ToString());
                                    response.success = false;
                                    response.description = ex.Message;
                                    response.error_code = "RefundNeeded";
                                    PluginContext.Operations.AddErrorMessage("ELSAVIA - ошибка оплаты. " + ex.Message, "ELSAVIA");
                                    break;
                                }
                                catch (EntityAlreadyInUseException)
                                {
                                    mustAddHash = false;
                                    PluginContext.Log.Error("Заказ заблокирован");
                                    response.success = false;
                                    response.description = "Заказ заблокирован";
                                    response.error_code = "OrderBlocked";
                                    PluginContext.Operations.AddErrorMessage("ELSAVIA - заказ заблокирован. Необходимо выйти из заказа.", "ELSAVIA");
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // success is set false first and raised again only when
                                    // HandleSplittedOrders returns ids. That reply lists those
                                    // orders and is cached; an externally processed plugin payment
                                    // rethrows, and anything else fails as RefundNeeded.
                                    PluginContext.Log.Error(ex.ToString());
                                    response.success = false;
                                    var failedOrder = PluginContext.Operations.TryGetOrderById(body?.order_id ?? Guid.Empty);
                                    var splittedOrderIds = ExternalDataHelper.HandleSplittedOrders(body?.order_id, failedOrder, ex);
                                    if (splittedOrderIds.Any())
                                    {
                                        response.success = true;
                                        response.data = new { orders = splittedOrderIds.Select(o => ConvertToOrder(PluginContext.Operations.GetOrderById(o), isBeingPaid: true)).ToList() };
                                        break;
                                    }
                                    var elsaviaPayment = failedOrder?.Payments.FirstOrDefault(x => x.Type.Id == TallaRel.PaymentType.Id);
                                    if (elsaviaPayment != null && elsaviaPayment.IsProcessedExternally)
                                    {
                                        throw ex;
                                    }
                                    mustAddHash = false;
                                    response.description = ex.Message;
                                    response.error_code = "RefundNeeded";
                                    PluginContext.Operations.AddErrorMessage("ELSAVIA - ошибка оплаты. " + ex.Message, "ELSAVIA");
                                    break;
                                }
                            }

                        // Takes a prepayment for a banquet reserve. It creates the order if the
                        // reserve has none, records the email for the cheque and for the client,
                        // then adds a prepayment of the plugin type and processes it.
                        case "confirm_prepayment":
                            {
                                // Only a prepayment that went through is cached, so every other
                                // outcome is processed again on a retry with the same id.
                                mustAddHash = false;
                                try
                                {
                                    // This failure is not cached, because mustAddHash is already
                                    // false at this point.
                                    if (TallaRel.PaymentType == null)
                                    {
                                        PluginContext.Log.Error("Тип оплаты ELSAVIA не настроен");
                                        response.success = false;
                                        response.description = "Тип оплаты ELSAVIA не настроен";
                                        response.error_code = "CurrencyNotFound";
                                        break;
                                    }
                                    // booking_id is the reserve id, prepayment_amount is the sum
                                    // to take, and inn is passed on to the payment item.
                                    var body = (request.data as JToken).ToObject<BanquetBody>();
                                    var reserveId = body.booking_id;
                                    var prepayValue = body.prepayment_amount;
                                    var inn = body.inn;

                                    // An unknown reserve fails as BanquetNotFound.
                                    var reserve = PluginContext.Operations.TryGetReserveById(reserveId);
                                    if (reserve == null)
                                    {
                                        response.success = false;
                                        response.error_code = "BanquetNotFound";
                                        response.description = "Банкет не найден";
                                        break;
                                    }
                                    var order = reserve.Order;
                                    // A reserve without an order gets one on the reserve's tables,
                                    // with one guest per reserved guest. The order is bound to the
                                    // reserve and given its client. Example: GuestsCount 3 gives
                                    // three guests numbered 1 to 3, and GuestsCount 0 gives none.
                                    if (order == null)
                                    {
                                        var guests = new List<string>();
                                        for (var i = 0; i < reserve.GuestsCount; i++)
                                        {
                                            guests.Add("Гость " + (i + 1));
                                        }
                                        order = CreateOrder(new List<CreateItem>(), guests, reserve.Tables.ToList());
                                        PluginContext.Operations.BindReserveToOrder(reserve, order, CredentialsHelper.GetCredentials());
                                        PluginContext.Operations.AddClientToOrder(order, reserve.Client, CredentialsHelper.GetCredentials());
                                    }

                                    // A valid email is written into the order's cheque info with
                                    // the request's internet_payment flag. A missing or invalid
                                    // email only puts a message into error_code; success is not
                                    // changed, and the prepayment still goes ahead.
                                    if (body.email != null && IsValid(body.email))
                                    {

                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                        if (body.email != null && IsValid(body.email))
                                        {
                                            PluginContext.Operations.SetChequeAdditionalInfo(new ChequeAdditionalInfo(true, null, body.email, null, null, body.internet_payment ?? false), order, CredentialsHelper.GetCredentials());
                                        }
                                    }
                                    else
                                    {
                                        response.error_code = $"{body.email} не прошел валидацию, проверьте корректность введенных данных";
                                    }
                                    if (!string.IsNullOrWhiteSpace(body.email))
                                    {
                                        var clientId = reserve.Client?.Id;
                                        PluginContext.Log.Info(string.Format("reserve.Client?.Id {0}", reserve.Client?.Id));
                                        var customerId = order.CustomerIds.FirstOrDefault();
                                        // The first customer on the order takes priority over the
                                        // reserve's client. With neither, the email is bound to no
                                        // client and the prepayment still goes ahead.
                                        if (customerId != default(Guid))
                                        {
                                            PluginContext.Log.Info("customerIds: " + string.Join(",", order.CustomerIds));
                                            clientId = order.CustomerIds.FirstOrDefault();
                                            PluginContext.Log.Info($"clientId {clientId}");
                                        }

                                        PluginContext.Log.Info("iiko_card_loyalty " + Settings.Default.iiko_card_loyalty + " почта " + body.email);
                                        // When a client is found, its email list is replaced by
                                        // the new email alone, as main, unless that email is
                                        // already in the list. Example: a client with two emails
                                        // who sends a third ends up with only the third; sending
                                        // one of the two changes nothing.
                                        if (clientId != null)
                                        {
                                            var client = PluginContext.Operations.GetClientById(clientId.Value);

                                            var emails = client.Emails.Select(x => new EmailDto() { EmailValue = x.Value, IsMain = x.IsMain }).ToList();
                                            PluginContext.Log.Info($"Уже заполнены {string.Join(" ,", emails.Select(x => x.EmailValue).ToList())} ");
                                            if (!emails.Any(x => x.EmailValue == body.email))
                                            {
                                                emails = new List<EmailDto>() { new EmailDto() { EmailValue = body.email, IsMain = true } };
                                                PluginContext.Log.Info("Добавили почту");
                                                PluginContext.Operations.ChangeClientEmails(emails, client, CredentialsHelper.GetCredentials());
                                            }
                                            else
                                            {
                                                PluginContext.Log.Info("Такая почта уже есть");
                                            }
                                        }
                                    }
                                    // The payment is added as a prepayment of prepayValue.
                                    // ProcessPrepay then runs on a fresh read of the order with
                                    // the order's cheque info.
                                    var paymentItem = AddExternalPaymentItem(request, PluginContext.Operations, inn: inn, order: order, sum: prepayValue, prepay: true);
                                    order = PluginContext.Operations.GetOrderById(order.Id);
                                    PluginContext.Log.Info("Добавили оплату");
                                    try
                                    {
                                        PluginContext.Operations.ProcessPrepay(PluginContext.Operations.GetOrderById(order.Id), paymentItem, CredentialsHelper.GetCredentials(), order.ChequeAdditionalInfo, null);
                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                        PluginContext.Log.Info(order.Payments.FirstOrDefault(x => x.Id == paymentItem.Id)?.IsProcessedExternally.ToString());
                                    }
                                    catch (ConstraintViolationException ex)
                                    {
                                        PluginContext.Log.Error("Не удалось провести оплату" + ex.Message);
                                        if (ex.Message.Contains("Cafe session is closed"))
                                        {
                                            response.success = false;
                                            response.error_code = "CashRegisterSessionIsClosed";
                                            needToReport = true;
                                            // The return still goes through finally, so the
                                            // closed-session code is sent. mustAddHash is false
                                            // here, so the reply is not cached.
                                            return;
                                        }
                                        // Any other violation is answered by the UnknownError
                                        // catch below, as the prepayment was not made.
                                        throw;
                                    }

                                    catch (Exception ex)
                                    {
                                        PluginContext.Log.Error("Не удалось провести оплату" + ex.Message);
                                        throw;
                                    }
                                    // On success a notification with the amount is shown on the
                                    // terminal.
                                    PluginContext.Log.Info("Провели оплату");
                                    PluginContext.Operations.AddNotificationMessage("ELSAVIA: Заказ " + order.Number + string.Format(" - Внесена частичная оплата {0} рублей", prepayValue), "ELSAVIAPlugin");
                                    response.success = true;
                                    // Only a prepayment that went through is cached. Both catches
                                    // below leave mustAddHash false.
                                    mustAddHash = true;
                                }
                                catch (EntityAlreadyInUseException)
                                {
                                    // A lock fails as PrepaymentBlocked, and any other error as
                                    // UnknownError; neither reply is cached.
                                    PluginContext.Log.Error("Элемент заблокирован");
                                    response.success = false;
                                    response.description = "Элемент заблокирован";
                                    response.error_code = "PrepaymentBlocked";
                                }
                                catch (Exception ex)
                                {
                                    response.success = false;
                                    response.error_code = "UnknownError";
                                    PluginContext.Log.Error(ex.ToString());
                                }
                                needToReport = true;
                                break;
                            }
                        // The service's answer to a request whose id is a key of closed_orders.
                        // The entry keeps its external id and gets the success flag. An id that
                        // does not parse or is not a key throws, which is only logged. No reply is
                        // sent or cached.
                        case "order_closed":
                            try
                            {
                                var id = Guid.Parse(request.id);
                                var externalId = closed_orders[id].Item1;
                                PluginContext.Log.Info($"Closed order for order: {closed_orders[id].Item1} {(request.success ? "Успешно" : "С ошибкой")}");
                                closed_orders[id] = (externalId, request.success);
                            }
                            catch (Exception ex)
                            {
                                PluginContext.Log.Error(ex.ToString());
                            }
                            needToReport = false;
                            mustAddHash = false;
                            break;
                        // Same pattern for cash session notices, using cashdeskSessions.
                        case "cashdesk_session":
                            try
                            {
                                var id = Guid.Parse(request.id);
                                var externalId = cashdeskSessions[id].Item1;
                                PluginContext.Log.Info($"Оповестили об изменении кассовой смены {cashdeskSessions[id].Item1} {(request.success ? "Успешно" : "С ошибкой")}");
                                cashdeskSessions[id] = (externalId, request.success);
                            }
                            catch (Exception ex)
                            {
                                PluginContext.Log.Error(ex.ToString());
                            }
                            needToReport = false;
                            mustAddHash = false;
                            break;
                        // Same pattern using update_booking_status. The poller started by
                        // hold_booking waits for exactly this entry to get its flag.
                        case "update_booking_status":
                            try
                            {
                                var id = Guid.Parse(request.id);
                                var externalId = update_booking_status[id].Item1;
                                PluginContext.Log.Info($"Update booking status for reserve: {update_booking_status[id].Item1} {(request.success ? "Успешно" : "С ошибкой")}");
                                update_booking_status[id] = (externalId, request.success);
                            }
                            catch (Exception ex)
                            {
                                PluginContext.Log.Error(ex.ToString());
                            }
                            needToReport = false;
                            mustAddHash = false;
                            break;
                        // Sections with their tables as id and number. With show_current_group,
                        // only sections whose terminal group has the same name as
                        // TallaRel.terminalGroup are listed.
                        case "get_hall_plan":
                            PluginContext.Log.Info("terminalGroup" + TallaRel.terminalGroup.Name);
                            response.data = new
                            {
                                sections = PluginContext.Operations.GetRestaurantSections().Where(x => !Settings.Default.show_current_group || x.TerminalsGroup.Name == TallaRel.terminalGroup.Name)
                                        .Select(a => new
                                        {
                                            name = a.Name,
                                            tables = a.Tables.Select(b => new
                                            {
                                                uuid = b.Id.ToString(),
                                                number = b.Number,
                                            })
                                        })
                            };
                            break;
                        // Identifies a loyalty client for an order. When card loyalty is set, it
                        // is the only source used. Otherwise a loyalty module with a positive id
                        // is called, and with neither the reply is a success with an empty data
                        // object.
                        case "checkin":
                        case "loyalty_checkin":
                            {
                                var body = (request.data as JToken).ToObject<Body>();
                                var orderId = body.order_id;
                                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                                response.data = new object();
                                // A closed order is refused before any loyalty lookup.
                                if (order.Status == OrderStatus.Closed)
                                {
                                    response.success = false;
                                    response.description = "Заказ уже закрыт";
                                    break;
                                }
                                if (Settings.Default.iiko_card_loyalty)
                                {

                                    try
                                    {
                                        // The type is lowercased, and card is replaced by
                                        // cardTrack before the lookup. Example: CARD becomes
                                        // cardTrack, while phone stays phone.
                                        var data = IikoCardApi.FindClient(body.type.ToLower().Replace("card", "cardTrack"), body.identifier);
                                        if (data != null)
                                        {
                                            PluginContext.Log.Info("Client info: " + JsonConvert.SerializeObject(data));
                                            response.success = true;

                                            // The client is looked up by the phone the lookup
                                            // returned and created if missing, named after the
                                            // card holder or given a default name. It is then
                                            // added to the order, and the order is read again
                                            // before Calculate.
                                            var client = PluginContext.Operations.TryGetClientByPhone(data.phone, CredentialsHelper.GetCredentials());
                                            if (client == null)
                                            {
                                                var nonEmptyName = data.name;
                                                if (string.IsNullOrWhiteSpace(nonEmptyName))
                                                {
                                                    nonEmptyName = "Гость";
                                                }
                                                client = PluginContext.Operations.CreateClient(id: Guid.NewGuid(),
                                                    name: nonEmptyName,
                                                    phones: new List<PhoneDto>() { new PhoneDto() { IsMain = true, PhoneValue = data.phone } },
                                                    comment: null,
                                                    birthday: DateTime.Now,
                                                    currentEmployee: PluginContext.Operations.AuthenticateByPin("YOUR_PIN"));
                                            }
                                            PluginContext.Operations.AddClientToOrder(order, client, CredentialsHelper.GetCredentials());
                                            order = PluginContext.Operations.GetOrderById(orderId.Value);
                                            // maxBonusToBePaid is the maxSum of the first
                                            // available payment from the calculation, or 0;
                                            // balance is the first wallet's balance, or null.
                                            var calculateResult = IikoCardApi.Calculate(data, order.Id);
                                            response.data = new
                                            {
                                                user_info = new
                                                {
                                                    lastnamee = data.surname,
                                                    first_name = data.name,
                                                    birthday = data.birthday,
                                                    phone = data.phone,
                                                },
                                                bonus_info = new
                                                {
                                                    balance = data.walletBalances.FirstOrDefault()?.balance,
                                                    maxBonusToBePaid = calculateResult?.availablePayments.FirstOrDefault()?.maxSum ?? 0,
                                                    accruedBonus = false,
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
                                        // An exception sets LoyaltyError but leaves success
                                        // unchanged, so the reply is sent with success true and
                                        // the error code.
                                        response.error_code = "LoyaltyError";
                                        PluginContext.Log.Error(ex.Message);
                                    }

                                    break;
                                }
                                // The loyalty module is called by its id with the type, order id
                                // and identifier as JSON. A reply with error true fails with its
                                // error_message, any other reply becomes data as parsed JSON, and
                                // a null reply fails without a description.
                                if (Settings.Default.loyalty_module_id > 0)
                                {
                                    try
                                    {
                                        var data = PluginContext.Operations.CallExternalOperation<string, string>(Settings.Default.loyalty_module_id, "LoyaltyExchange", "Checkin", JsonConvert.SerializeObject(new { type = body.type, order_id = body.order_id, identifier = body.identifier }), null);
                                        if (data != null)
                                        {
                                            var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(data);
                                            if (errorResponse?.error == true)
                                            {
                                                response.success = false;
                                                response.description = errorResponse.error_message;
                                            }
                                            else
                                            {
                                                response.data = JsonConvert.DeserializeObject(data);
                                                response.success = true;
                                            }
                                        }
                                        else
                                        {
                                            response.success = false;
                                        }
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        response.error_code = "LoyaltyError";
                                        PluginContext.Log.Error(ex.Message);
                                    }
                                    break;
                                }
                                break;
                            }
                        // Reports which loyalty source is in use, in the same order of preference
                        // as checkin: card loyalty first, then the module, which supplies its own
                        // settings JSON, then none.
                        case "loyalty_settings":
                            try
                            {
                                if (Settings.Default.iiko_card_loyalty)
                                {
                                    PluginContext.Log.Info("Using IikoCard");
                                    response.data = new
                                    {
                                        is_loyalty = true,
                                        is_iiko_card = true,
                                        wwp_type = "IikoCard"
                                    };
                                    response.success = true;
                                }
                                else if (Settings.Default.loyalty_module_id > 0)
                                {
                                    PluginContext.Log.Info("Using " + Settings.Default.loyalty_module_id);
                                    var data = PluginContext.Operations.CallExternalOperation<string, string>(Settings.Default.loyalty_module_id, "LoyaltyExchange", "LoyaltySettings", JsonConvert.SerializeObject(new { }), null);
                                    if (data != null)
                                    {
                                        response.data = JsonConvert.DeserializeObject(data);
                                        response.success = true;
                                    }
                                    else
                                    {
                                        response.success = false;
                                    }
                                }
                                else
                                {
                                    response.data = new
                                    {
                                        is_loyalty = false,
                                        is_iiko_card = false,
                                    };
                                    response.success = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                PluginContext.Log.Error(ex.Message);
                                response.error_code = "LoyaltyError";
                                response.success = false;
                            }

                            break;
                        // The text becomes a terminal notification only when
                        // show_waiter_notification is set; the reply is a success either way.
                        case "call_waiter":
                            {
                                var body = (request.data as JToken).ToObject<Body>();
                                if (Settings.Default.show_waiter_notification)
                                {
                                    PluginContext.Operations.AddNotificationMessage(body.text, "ELSAVIA");
                                }
                                response.success = true;
                                break;
                            }


                        // Merges all open non-delivery orders of a table into one and returns the
                        // open orders with loyalty data.
                        case "combine_orders":
                            {
                                var body = (request.data as JToken).ToObject<Body>();
                                var table_id = body.table_id;
                                if (table_id == null)
                                {
                                    throw new Exception("Не указан стол");
                                }
                                if (!TallaRel.tables.Contains(table_id.Value))
                                {
                                    response.success = false;
                                    response.description = "Не найден стол";
                                    break;
                                }
                                var orders = GetAllOrders(table_id).Where(a => !(a is IDeliveryOrder)).Where(a => a.Status == OrderStatus.New || a.Status == OrderStatus.Bill).ToList();
                                // Items of every other order move to the first guest of the first
                                // order in the list, with both orders read again by id for each
                                // move. Example: with three open orders, all items end up in the
                                // first, and the list is read again for the reply.
                                if (orders.Count > 1)
                                {
                                    var main_order = orders[0];

                                    for (var i = 1; i < orders.Count; i++)
                                    {
                                        var other_order = orders[i];
                                        foreach (var item in other_order.Items)
                                        {
                                            PluginContext.Operations.MoveOrderItemToAnotherOrder(item, PluginContext.Operations.GetOrderById(other_order.Id), main_order.Guests.FirstOrDefault(), PluginContext.Operations.GetOrderById(main_order.Id), CredentialsHelper.GetCredentials());
                                        }
                                    }
                                    orders = GetAllOrders(table_id).Where(a => !(a is IDeliveryOrder)).Where(a => a.Status == OrderStatus.New || a.Status == OrderStatus.Bill).ToList();
                                    var orders_result = GetOrderResultWithLoyalty(orders.Select(a => ConvertToOrder(a)).ToList());
                                    response.data = new { orders = orders_result };
                                }
                                else
                                {
                                    var orders_result = GetOrderResultWithLoyalty(orders.Select(a => ConvertToOrder(a)).ToList());
                                    response.data = new { orders = orders_result };
                                }

                                response.success = true;
                                break;
                            }
                        // The service's answer to a start_refund_order request. The waiting entry
                        // in return_data is found by request id. It is completed with no error on
                        // success, and with the description or a default text on failure. Nothing
                        // is sent back or cached.
                        case "start_refund_order":
                            try
                            {
                                lock (returnDataSync)
                                {
                                    var returnRequest = return_data.FirstOrDefault(x => x.RequestId == request.id);
                                    if (returnRequest == null)
                                    {
                                        PluginContext.Log.Warn($"Get response for start_refund_order request {request.id}, which is not waiting");
                                    }
                                    else if (request.success)
                                    {
                                        returnRequest.Processed(null);
                                    }
                                    else
                                    {
                                        PluginContext.Log.Info("returnRequest " + JsonConvert.SerializeObject(returnRequest));
                                        PluginContext.Log.Info("Return error for order: " + returnRequest.OrderId + ", " + (request.description ?? "Ошибка при возврате"));
                                        returnRequest.Processed(request.description ?? "Ошибка при возврате");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                PluginContext.Log.Error(ex.ToString());
                            }
                            needToReport = false;
                            mustAddHash = false;
                            break;
                        // Same as start_refund_order, using return_booking_data under
                        // returnBookingDataSync.
                        case "start_refund_booking":
                            try
                            {
                                lock (returnBookingDataSync)
                                {
                                    var returnRequest = return_booking_data.FirstOrDefault(x => x.RequestId == request.id);
                                    if (returnRequest == null)
                                    {
                                        PluginContext.Log.Warn($"Get response for start_refund_booking request {request.id}, which is not waiting");
                                    }
                                    else if (!request.success)
                                    {
                                        PluginContext.Log.Info("returnRequest " + JsonConvert.SerializeObject(returnRequest));
                                        PluginContext.Log.Info("Return error for order: " + returnRequest.OrderId + ", " + (request.description ?? "Ошибка при возврате"));
                                        returnRequest.Processed(request.description ?? "Ошибка при возврате");
                                    }
                                    else
                                    {
                                        returnRequest.Processed(null);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                PluginContext.Log.Error(ex.ToString());
                            }
                            needToReport = false;
                            mustAddHash = false;
                            break;
                        // Holds a banquet: checks the inn, finds or creates the client, checks
                        // that the tables are free, creates the reserve and replies at once with
                        // pending status. A background follow-up runs once the reserve has an
                        // order.
                        case "hold_booking":
                            try
                            {
                                var body = (request.data as JToken).ToObject<BanquetBody>();
                                // An inn that InnExists rejects fails as InvalidInn before
                                // anything is created.
                                if (!InnHelper.InnExists(body.inn))
                                {
                                    PluginContext.Log.Error("Ошибка создания бронирования");
                                    response.success = false;
                                    response.description = "Ошибка создания бронирования, инн не совпадает";
                                    response.error_code = "InvalidInn";
                                    break;
                                }
                                var client = PluginContext.Operations.TryGetClientByPhone(body.phone, CredentialsHelper.GetCredentials());

                                if (client == null)
                                {
                                    // The name is the first and last name joined by a space. With
                                    // both empty it is a single space, which counts as blank and
                                    // becomes the default name.
                                    var nonEmptyName = body.first_name + " " + body.last_name;
                                    if (string.IsNullOrWhiteSpace(nonEmptyName))
                                    {
                                        nonEmptyName = "Гость";
                                    }
                                    client = PluginContext.Operations.CreateClient(id: Guid.NewGuid(),
                                        name: nonEmptyName,
                                        phones: new List<PhoneDto>() { new PhoneDto() { IsMain = true, PhoneValue = body.phone } },
                                        comment: body.bonus_card,
                                        birthday: DateTime.Now,
                                        currentEmployee: PluginContext.Operations.AuthenticateByPin("YOUR_PIN"));
                                }

                                // The start is the day of date plus time, and the end is the start
                                // plus duration minutes. Example: time 19:00 and duration 180 give
                                // 19:00 to 22:00 that day; a duration that runs past midnight ends
                                // on the next day.
                                var startTime = body.date.Date;
                                var dtStart = startTime.Add(body.time);
                                var dtEnd = dtStart.Add(TimeSpan.FromMinutes(body.duration));
                                PluginContext.Log.Info("Date is " + dtStart);
                                // CanCreateReserve takes the end before the start; false fails as
                                // TableUnavailable.
                                var canCreate = CanCreateReserve(body.table_id_list, dtEnd, dtStart);
                                if (!canCreate)
                                {
                                    response.success = false;
                                    response.description = "Невозможно создать банкет на указанное время";
                                    response.error_code = "TableUnavailable";
                                    break;
                                }

                                // The banquet is built in one edit session. It is created on the
                                // listed tables with the event type in its name, then gets its
                                // comment (only when given), guest count and duration, and all of
                                // it is submitted together. submitUnit.Get gives the created
                                // reserve.
                                var editSession = PluginContext.Operations.CreateEditSession();
                                var banquetStub = editSession.CreateBanquet(dtStart, $"ELSAVIA: {body.event_type}", client, body.table_id_list.Select(x => PluginContext.Operations.GetTableById(x)).ToList());

                                if (!string.IsNullOrEmpty(body.comment))
                                {
                                    editSession.ChangeReserveComment(body.comment, banquetStub);
                                }

                                editSession.ChangeReserveGuestsCount(body.guest_count, banquetStub);
                                editSession.ChangeReserveDuration(TimeSpan.FromMinutes(body.duration), banquetStub);
                                var submitUnit = PluginContext.Operations.SubmitChanges(editSession, CredentialsHelper.GetCredentials());
                                var reserve = submitUnit.Get(banquetStub);


                                var json = JsonConvert.SerializeObject(reserve, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
                                PluginContext.Log.Info(json);
                                // banquetDateTime is now plus booking_timeout, not the banquet's
                                // start. The classificator list holds one entry with the request's
                                // inn.
                                response.data = new
                                {
                                    reserveId = reserve.Id,
                                    banquetDateTime = DateTime.Now.Add(Settings.Default.booking_timeout).ToString("yyyy-MM-dd HH:mm:ss"),
                                    status = "pending",
                                    classifficators = new List<Classificator>() { new Classificator() { name = "-", inn = body.inn } }
                                };
                                response.success = true;
                                // The reserve and its tables are registered with CashHelper before
                                // the background follow-up starts.
                                CashHelper.AddReserve(reserve.Id, body.table_id_list);
                                // Not awaited, so the reply goes out from finally while this task
                                // is still waiting.
                                Task.Run(async () =>
                                {
                                    IReserve reserveWithOrder = null;
                                    // Polls every 200 ms, clearing the operations cache each time,
                                    // until the reserve has an order; there is no time limit.
                                    while (reserveWithOrder == null)
                                    {
                                        await Task.Delay(200);
                                        PluginContext.Operations.ClearCache();
                                        var currentReserve = PluginContext.Operations.GetReserveById(reserve.Id);
                                        if (currentReserve.Order != null)
                                        {
                                            reserveWithOrder = currentReserve;
                                        }
                                    }

                                    var reserveOrder = reserveWithOrder.Order;

                                    (Guid externalId, bool? is_success) bookingStatus;
                                    Guid id;

                                    while (true)
                                    {
                                        await Task.Delay(100);

                                        // A fresh Guid not yet used in update_booking_status
                                        // becomes the request id and is registered with the order
                                        // id and no result. bookingStatus keeps its default from
                                        // the failed lookup, so is_success starts null.
                                        id = Guid.NewGuid();

                                        if (!update_booking_status.TryGetValue(id, out bookingStatus))
                                        {


                                            update_booking_status.Add(id, (reserveOrder.Id, null));
                                            break;
                                        }
                                    }
                                    // The order and tables are sent under the registered id, so the
                                    // service's update_booking_status reply finds the pending entry.
                                    PluginContext.Log.Info("Наконец-то получили order " + reserveOrder);
                                    // The message carries the converted order and every table as
                                    // uuid and number, under method update_booking_status.
                                    var updatedOrder = PluginContext.Operations.GetOrderById(reserveOrder.Id);
                                    var statusRequest = new Request() { pos_id = Settings.Default.pos_id, data = JsonConvert.SerializeObject(new { order = ConvertToOrder(updatedOrder), Tables = PluginContext.Operations.GetRestaurantSections().SelectMany(a => a.Tables).Select(a => new { uuid = a.Id, number = a.Number }) }), id = id.ToString(), method = "update_booking_status", timestamp = DateTime.Now, pos_type = "iiko" };
                                    PluginContext.Log.Info("отправили" + JsonConvert.SerializeObject(statusRequest));
                                    var context = SynchronizationContext.Current;
                                    await ws_thread;
                                    // Sent over ws_old with the shared cancellation token.
                                    await ws_old.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(statusRequest))), WebSocketMessageType.Text, true, source.Token);
                                    await context;
                                    // The loop then polls the entry every 100 ms until the reply
                                    // arrives; either outcome is only logged.
                                    while (true)
                                    {
                                        // wait for answer
                                        if (bookingStatus.is_success == false)
                                        {
                                            PluginContext.Log.Error(string.Format("update_booking_status request failed for request {0}", bookingStatus.externalId));
                                            break;
                                        }
                                        else if (bookingStatus.is_success == true)
                                        {
                                            PluginContext.Log.Info(string.Format("update_booking_status request succeeded for request {0}", bookingStatus.externalId));
                                            break;
                                        }
                                        else
                                        {
                                            PluginContext.Log.Info(string.Format("update_booking_status Waiting for answer from request {0}", bookingStatus.externalId));
                                            await Task.Delay(100);
                                            update_booking_status.TryGetValue(id, out bookingStatus);
                                        }
                                    }


                                    return;
                                });

                                break;
                            }
                            catch (ConstraintViolationException ex)
                            {
                                mustAddHash = false;
                                PluginContext.Log.Error(ex.ToString());
                                response.success = false;
                                response.description = ex.Message;
                                response.error_code = "CurrencyNotFound";

                                PluginContext.Operations.AddErrorMessage($"ELSAVIA - ошибка создания бронирования. {ex.Message}", "ELSAVIA");
                                break;
                            }
                            catch (EntityAlreadyInUseException)
                            {
                                PluginContext.Log.Error("Заказ заблокирован");
                                response.success = false;
                                response.description = "Заказ заблокирован";
                                response.error_code = "OrderBlocked";
                                break;
                            }
                            catch (Exception ex)
                            {
                                response.success = false;
                                response.error_code = "UnknownError";
                                PluginContext.Log.Error(ex.ToString());
                            }
                            needToReport = true;

                            break;

                        default:
                            PluginContext.Log.Warn(request.method + " not implemented");
                            break;

                            #endregion

                    }
                }
                catch (RefundNeededException ex)
                {
                    // Switch-level catches. A RefundNeededException not handled inside its case is
                    // answered here as RefundNeeded, uncached, with an error shown on the
                    // terminal.
                    mustAddHash = false;
                    PluginContext.Log.Error(ex.Message);
                    response.success = false;
                    response.description = ex.Message;
                    response.error_code = "RefundNeeded";
                    PluginContext.Operations.AddErrorMessage($"ELSAVIA - ошибка оплаты. {ex.Message}", "ELSAVIA");
                }
                catch (OperationCanceledException)
                {
                    // A cancellation returns through finally, which still sends, without caching,
                    // whatever the handler had set so far, possibly still success true.
                    mustAddHash = false;
                    PluginContext.Log.Info("Task canceled");
                    return;
                }
                catch (PaymentActionFailedException ex)
                {
                    // The message and details go into the description. data is parsed again to
                    // read bonus_to_apply; when bonuses were asked for, the code becomes
                    // LoyaltyError.
                    mustAddHash = false;
                    PluginContext.Log.Error(ex.Message);
                    response.success = false;
                    response.description = ex.Message + " " + ex.Details;
                    response.error_code = "PaymentError";
                    var body = (request.data as JToken).ToObject<Body>();
                    if (body?.bonus_to_apply > 0)
                    {
                        response.error_code = "LoyaltyError";
                    }
                    PluginContext.Operations.AddErrorMessage(ex.Message + " " + ex.Details, "ELSAVIA");
                }

                catch (EntityAlreadyInUseException)
                {
                    mustAddHash = false;
                    PluginContext.Log.Error("Заказ заблокирован");
                    response.success = false;
                    response.description = "Заказ заблокирован";
                    response.error_code = "OrderBlocked";
                    PluginContext.Operations.AddErrorMessage("ELSAVIA - заказ заблокирован. Необходимо выйти из заказа.", "ELSAVIA");
                }
                catch (Exception ex)
                {
                    // Anything else becomes error_code Error with the message; only pay_order also
                    // shows it on the terminal.
                    mustAddHash = false;
                    response.error_code = "Error";
                    if (request.method == "pay_order")
                    {
                        PluginContext.Operations.AddErrorMessage("ELSAVIA: " + ex.Message, "ELSAVIA");
                    }
                    PluginContext.Log.Error(ex.ToString());
                    response.success = false;
                    response.description = ex.Message;
                }
                finally
                {
                    // Null fields are left out of the JSON, so the reply carries only the fields
                    // that were set.
                    var responseContent = JsonConvert.SerializeObject(response, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                    PluginContext.Log.Info("Reponse: " + responseContent);
                    // Caching happens before sending, so a failed send still leaves the reply
                    // cached, and a retry with the same id gets it. Once the cache holds more than
                    // 100 entries, one key, the first that Keys yields, is removed, bringing it
                    // back to 100.
                    if (mustAddHash && !hash.ContainsKey(request.id))
                    {
                        hash.Add(request.id, response);
                        if (hash.Count > 100)
                        {
                            hash.Remove(hash.Keys.FirstOrDefault());
                        }
                    }
                    try
                    {
                        // The state comes from ws_old when it exists, otherwise from ws_native,
                        // but native_sockets chooses which socket sends. Nothing goes out unless
                        // the state is Open and needToReport holds.
                        var state = ws_old != null ? ws_old.State : ws_native?.State;
                        if (state == WebSocketState.Open && needToReport)
                        {
                            lock (send_lock)
                            {
                                // send_lock keeps replies from different calls from overlapping on
                                // the socket, and Wait blocks this thread until the send finishes
                                // or the token cancels.
                                if (Settings.Default.native_sockets)
                                {
                                    ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(responseContent)), WebSocketMessageType.Text, true, source.Token).Wait();
                                }
                                else
                                {
                                    ws_old.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(responseContent)), WebSocketMessageType.Text, true, source.Token).Wait();
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }

                    // The fetch starts after the acknowledgement has been sent or its send has
                    // failed. applyServerConfig is local, so clearing it has no effect beyond this
                    // call.
                    if (applyServerConfig)
                    {
                        FetchConfigToApply();
                        applyServerConfig = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse failures and anything thrown from finally end here; they are logged, and
                // no reply is sent.
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
