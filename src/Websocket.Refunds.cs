using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;

namespace Brarovo.Front.Api.TallaRel
{
    /// <summary>
    /// Refunds through the service. The till's return waits for the service: when the refund fails
    /// the methods throw OperationCanceledException, and the callers cancel the till's return.
    /// </summary>
    public partial class Websocket
    {
        /// <summary>
        /// How long a refund waits for the service's start_refund_order or start_refund_booking reply.
        /// </summary>
        private static readonly TimeSpan RefundReplyTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Asks the service to refund sum of an order's payment and blocks until it answers
        /// (start_refund_order, or refund_order_complete for the order). With a view manager the
        /// cashier sees the failure before the return is cancelled.
        /// </summary>
        public void ReturnPayment(Guid orderId, decimal sum, string pointOfSaleName, ElsaviaData data, Guid cashierId, string cashierName, IViewManager viewManager)
        {
            var returnRequest = new OrderReturnRequest(Guid.NewGuid().ToString(), orderId);
            PluginContext.Log.Info($"start_refund_order: возврат {sum} по заказу {orderId}, запрос {returnRequest.RequestId}");
            var error = RequestRefund("start_refund_order", returnDataSync, return_data, returnRequest, new
            {
                order_id = orderId,
                sum = sum,
                point_of_sale = pointOfSaleName,
                elsavia_data = data,
                cashier = new
                {
                    id = cashierId,
                    name = cashierName
                }
            });
            if (error == null)
                return;

            viewManager?.ShowOkPopup("ELSAVIA", "Возврат не выполнен: " + error);
            throw new OperationCanceledException(error);
        }

        /// <summary>
        /// Asks the service to refund sum paid for the booking behind a banquet order, and blocks
        /// until it answers (start_refund_booking).
        /// </summary>
        public void RefundBooking(IOrder order, decimal sum, string pointOfSaleName, ElsaviaData data, Guid cashierId, string cashierName)
        {
            var returnRequest = new OrderReturnRequest(Guid.NewGuid().ToString(), order.Id);
            PluginContext.Log.Info($"start_refund_booking: возврат {sum} по брони {order.ReserveId}, заказ {order.Id}, запрос {returnRequest.RequestId}");
            var error = RequestRefund("start_refund_booking", returnBookingDataSync, return_booking_data, returnRequest, new
            {
                booking_id = order.ReserveId,
                order_id = order.Id,
                sum = sum,
                point_of_sale = pointOfSaleName,
                elsavia_data = data,
                cashier = new
                {
                    id = cashierId,
                    name = cashierName
                }
            });
            if (error != null)
                throw new OperationCanceledException(error);
        }

        /// <summary>
        /// When the service's refund failed: asks the cashier whether to give the sum back by hand
        /// and let the till's return go on. Without a view manager nobody can confirm, so false.
        /// </summary>
        public static bool ConfirmManualReturn(Guid orderId, decimal sum, IViewManager viewManager, string message)
        {
            if (viewManager == null)
            {
                PluginContext.Log.Info($"Возврат {sum} по заказу {orderId} не выполнен сервисом, подтвердить возврат вручную некому: {message}");
                return false;
            }

            var confirmed = viewManager.ShowOkCancelPopup(
                "ELSAVIA",
                $"Возврат не выполнен: {message}\r\nВернуть гостю {sum} руб. вручную?",
                "Вернуть вручную",
                "Отменить");
            PluginContext.Log.Info($"Возврат {sum} по заказу {orderId} не выполнен сервисом ({message}): {(confirmed ? "кассир вернёт вручную" : "возврат отменён")}");
            return confirmed;
        }

        /// <summary>
        /// Registers the return request, sends it and waits until handle marks it processed or the
        /// timeout passes. The entry is removed in every case. Null on success, otherwise the reason:
        /// the service's description, a timeout or a failed send.
        /// </summary>
        private string RequestRefund(string method, object sync, List<OrderReturnRequest> pending, OrderReturnRequest returnRequest, object data)
        {
            lock (sync)
                pending.Add(returnRequest);
            try
            {
                var request = new StandartRequest
                {
                    method = method,
                    id = returnRequest.RequestId,
                    data = data,
                    success = true
                };
                var requestString = JsonConvert.SerializeObject(request, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                PluginContext.Log.Info("Request: " + RemoteTerminalHelper.MaskSecrets(requestString));
                Send(requestString);
            }
            catch (Exception ex)
            {
                lock (sync)
                    pending.Remove(returnRequest);
                ErrorLog.Write($"{method}: не удалось отправить запрос {returnRequest.RequestId}", ex);
                return "Не удалось отправить запрос на возврат: " + ex.GetBaseException().Message;
            }

            // handle marks the request under the same lock. Nothing pulses it except Dispose, so
            // each wait lasts at most 100 ms before IsProcessed is read again.
            var deadline = DateTime.UtcNow + RefundReplyTimeout;
            lock (sync)
            {
                while (!returnRequest.IsProcessed && !disposed && DateTime.UtcNow < deadline)
                    Monitor.Wait(sync, 100);
                pending.Remove(returnRequest);
            }

            if (!returnRequest.IsProcessed)
            {
                PluginContext.Log.Warn($"{method}: нет ответа сервиса на запрос {returnRequest.RequestId} по заказу {returnRequest.OrderId}");
                return "Сервис не ответил на запрос возврата";
            }
            if (returnRequest.ResponseData != null)
            {
                PluginContext.Log.Warn($"{method}: сервис отказал в возврате по заказу {returnRequest.OrderId}: {returnRequest.ResponseData}");
                return returnRequest.ResponseData;
            }
            PluginContext.Log.Info($"{method}: возврат по заказу {returnRequest.OrderId} выполнен");
            return null;
        }
    }
}
