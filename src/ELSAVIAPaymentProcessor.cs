/*
 * Handles one plugin payment type whose state lives in an external service reached through a
 * shared WebSocket. Pay only guards manual closing of an already fiscalised order: a setting can
 * block it outright, or the cashier is warned and asked to confirm. ReturnPayment and
 * ReturnPaymentSilently load the order and pass it to SendReturn, which keeps only this plugin's
 * payments and reads each one's stored ElsaviaData through GetPaymentData. SendReturn then sends a
 * refund over the socket that GetSocketForReturn provides. CreateAdditionalData and GetPaymentData
 * are a pair: the JSON goes into CardNumber or CustomData depending on the payment type's
 * CanBeExternalProcessed flag, and it must be read back from the same slot.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Servers;
using Brarovo.Front.Api.Data.Settings;
using Brarovo.Front.Api.Data.Terminal;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;

namespace Brarovo.Front.Api.TallaRel
{
    /// <summary>
    /// Holds no instance state; the screen, socket and payment type come from static members of
    /// TallaRel, and the switches come from Settings.Default.
    /// </summary>
    public class ELSAVIAPaymentProcessor : IPaymentProcessor
    {
        /// <summary>Текст ошибки при возврате на терминале без WebSocket</summary>
        public const string ReturnOnlyOnMainTerminalMessage = "Возврат через ВТБ.Чаевые выполняется только на главной кассе: на этой кассе нет подключения к сервису ВТБ.";
        /// <summary>Текст сообщения при возврате платежа без ElsaviaData в AdditionalData</summary>
        public const string ManualPaymentReturnMessage = "Платеж был внесен вручную. Для возврата свяжитесь с техподдержкой сервиса ВТБ.Чаевые";

        public string PaymentSystemKey => "ElsaviaPayment";

        public string PaymentSystemName => "Elsavia Payment";

        /// <summary>
        /// Silent payment is refused only while TallaRel's current screen is an order pay screen; a
        /// null screen fails the type test and allows it.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            if(TallaRel.CurrentScreen is IOrderPayScreen)
            {
                return false;
            }
            return true;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Мы не должны удалять ВТБ тип оплаты.
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // The guard runs only with a view manager, an order that is not closed, and at least
            // one fiscal cheque number; in every other case Pay returns without doing anything and
            // the payment goes ahead.
            if (viewManager != null && order.Status != OrderStatus.Closed && order.FiscalChequeNumbers.Any())
            {
                var info = $"Пользователь: {Helpers.Helper.DescribeUser(cashier)}, кассир заказа: {Helpers.Helper.DescribeUser(order.Cashier ?? order.Waiter)}";

                // With this setting on, no popup is shown and the payment is cancelled by the
                // exception.
                if (Settings.Default.disable_manual_proceed_payment)
                {
                    PluginContext.Log.Warn($"Ручное закрытие заказа {order.Id} (№{order.Number}) запрещено настройкой disable_manual_proceed_payment. {info}. Предупреждение не показывалось, закрытие заблокировано");
                    throw new PaymentActionCancelledException("Ручное закрытие запрещено для данного типа оплаты.\r\nСвяжитесь с поддержкой ВТБ.Чаевые+", false);
                }

                PluginContext.Log.Info($"Показываем предупреждение о запрете ручного закрытия заказа {order.Id} (№{order.Number}). {info}");
                // The log line below treats true as the first button, "close anyway"; in that case
                // Pay returns normally and the manual closing proceeds.
                var proceed = viewManager.ShowOkCancelPopup(
                    "Внимание!", 
                    "Ручное закрытие запрещено для данного типа оплаты. Согласуйте с поддержкой ВТБ.Чаевые+", 
                    "Все равно закрыть", 
                    "Отменить");

                PluginContext.Log.Info($"Ответ на предупреждение о ручном закрытии заказа {order.Id} (№{order.Number}): {(proceed ? "\"Все равно закрыть\" - заказ закрывается вручную вопреки предупреждению" : "\"Отменить\" - закрытие отменено")}. {info}");
                if (!proceed)
                {
                    throw new PaymentActionCancelledException("Ручное закрытие запрещено для данного типа оплаты.\r\nСвяжитесь с поддержкой ВТБ.Чаевые + ", false);
                }
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Ничего делать не нужно
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // orderId must have a value, because .Value below is read without a check.
            PluginContext.Log.Info($"ReturnPayment {sum} {orderId}");

            var order = PluginContext.Operations.GetOrderById(orderId.Value);
            ELSAVIAPaymentProcessor.SendReturn(order, cashier, viewManager);
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"ReturnPaymentSilently {sum} {orderId}");

            var order = PluginContext.Operations.GetOrderById(orderId.Value);
            // Passing no view manager makes the whole return non-interactive. The manual-payment
            // message is only logged, and a missing socket leads to cancellation instead of a
            // choice.
            ELSAVIAPaymentProcessor.SendReturn(order, cashier, null);
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        public static void SendReturn(IOrder order, IUser cashier, IViewManager viewManager)
        {
            // Only disable_websocet changes the flow; enable_plugin_payment is written to the log
            // and nothing more.
            PluginContext.Log.Info($"WebSocket disable {Settings.Default.disable_websocet}");
            PluginContext.Log.Info($"Enable plugin payment {Settings.Default.enable_plugin_payment}");
            if (Settings.Default.disable_websocet)
            {
                return;
            }
            PluginContext.Log.Info("Payments: " + LogFormatHelper.Payments(order.Payments));
            List<IPaymentItem> payments = order.Payments.Where( x => x.Type.Id == TallaRel.PaymentType?.Id).ToList();
            PluginContext.Log.Info($"Payments from filter by id {TallaRel.PaymentType?.Id}: {payments.Count}");
            if (payments.Count > 0)
            {
                foreach(IPaymentItem payment in payments)
                {
                    PluginContext.Log.Info("Return payment " + payment.Id);

                    // A payment whose data cannot be read is treated as entered by hand: the
                    // cashier is told, and the loop moves on to the next payment.
                    ElsaviaData elsaviaData = GetPaymentData(payment);
                    if (elsaviaData == null)
                    {
                        PluginContext.Log.Info($"ElsaviaData is null cannot return payment");
                        ShowManualPaymentReturnMessage(viewManager);
                        continue;
                    }

                    PluginContext.Log.Info("Try to return payment");
                    PluginContext.Log.Info("Возврат оплаты " + LogFormatHelper.Payment(payment) + ", заказ " + LogFormatHelper.Order(order) + ", кассир " + LogFormatHelper.User(cashier));

                    // Замена кассира  
                    if (cashier == null)
                    {
                        cashier = order.Cashier ?? order.Waiter;
                    }

                    try
                    {
                        // A new socket lookup happens for every payment. With two payments and no
                        // socket, the cashier may be asked twice.
                        var socket = GetSocketForReturn(viewManager);
                        // Null means the cashier chose a manual return, so nothing is sent for
                        // this payment.
                        if (socket == null)
                            continue;

                        // Banquet orders are refunded as a booking, using the whole order object.
                        // Other orders are refunded by order id and also get the view manager. In
                        // both cases the point of sale name is used first, with the stored name as
                        // a fallback.
                        if (order.IsBanquetOrder)
                        {
                            socket.RefundBooking(order, payment.Sum, payment.PointOfSale?.Name ?? elsaviaData?.name, elsaviaData, cashier?.Id ?? Guid.Empty, cashier?.Name);
                        }
                        else
                        {
                            socket.ReturnPayment(order.Id, payment.Sum, payment.PointOfSale?.Name ?? elsaviaData?.name, elsaviaData, cashier?.Id ?? Guid.Empty, cashier?.Name, viewManager);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Write(ex);
                        throw new OperationCanceledException(ex.Message ?? "Ошибка при возврате");
                    }
                }
            }

        }

        /// <summary>
        /// Has three outcomes: it returns the shared socket, returns null if the cashier picks
        /// manual return, or throws OperationCanceledException if the cashier cancels.
        /// </summary>
        public static Websocket GetSocketForReturn(IViewManager viewManager)
        {
            var socket = TallaRel.socket;
            if (socket != null)
                return socket;
            PluginContext.Log.Warn($"Возврат ВТБ на кассе без WebSocket: {ReturnOnlyOnMainTerminalMessage}");
            // Comparing with true makes a missing view manager, which yields null, take the cancel
            // path.
            if (viewManager?.ShowOkCancelPopup("ВТБ.Чаевые", ReturnOnlyOnMainTerminalMessage + " Выполнить возврат вручную?", "Выполнить вручную", "Отменить") == true)
            {
                PluginContext.Log.Info("Возврат ВТБ на кассе без WebSocket: выбран возврат вручную, возврат через ВТБ не отправляется");
                return null;
            }
            PluginContext.Log.Info("Возврат ВТБ на кассе без WebSocket: операция отменена");
            throw new OperationCanceledException(ReturnOnlyOnMainTerminalMessage);
        }

        /// <summary>
        /// The warning is always logged; the popup appears only when a view manager is given.
        /// </summary>
        public static void ShowManualPaymentReturnMessage(IViewManager viewManager)
        {
            PluginContext.Log.Warn(ManualPaymentReturnMessage);
            viewManager?.ShowOkPopup("ВТБ.Чаевые", ManualPaymentReturnMessage);
        }

        /// <summary>
        /// For externally processable types, the JSON is passed as the first constructor argument
        /// of CardPaymentItemAdditionalData, and GetPaymentData reads it back from CardNumber.
        /// Other types keep it in CustomData.
        /// </summary>
        public static IPaymentItemAdditionalData CreateAdditionalData(ElsaviaData elsaviaData, bool canBeExternalProcessed)
        {
            var data = JsonConvert.SerializeObject(elsaviaData);
            IPaymentItemAdditionalData additionalData;
            if (!canBeExternalProcessed)
            {
                additionalData = new ExternalPaymentItemAdditionalData()
                {
                    CustomData = data
                };
            }
            else
            {
                additionalData = new CardPaymentItemAdditionalData(data, null, null);
            }

            return additionalData;
        }

        /// <summary>
        /// Returns null when there is no additional data, when the JSON is absent, or when anything
        /// throws. The casts are direct, so stored data of the other class raises
        /// InvalidCastException, which is logged here. SendReturn treats every null as a manually
        /// entered payment.
        /// </summary>
        public static ElsaviaData GetPaymentData(IPaymentItem payment)
        {
            ElsaviaData elsaviaData = null;
            try
            {
                string data = payment.Type.CanBeExternalProcessed ?
                ((CardPaymentItemAdditionalData)payment.AdditionalData)?.CardNumber :
                ((ExternalPaymentItemAdditionalData)payment.AdditionalData)?.CustomData;
                if (data != null)
                {
                    elsaviaData = JsonConvert.DeserializeObject<ElsaviaData>(data);
                }
                else
                {
                    PluginContext.Log.Info("data is null");
                    if (payment.AdditionalData != null)
                    {
                        // Fallback for when the chosen slot is null but data exists: the object is
                        // serialised, re-read as CardPaymentItemAdditionalData, and its CardNumber
                        // is parsed as ElsaviaData. Any exception from this lands in the catch
                        // below.
                        elsaviaData = JsonConvert.DeserializeObject<ElsaviaData>(JsonConvert.DeserializeObject<CardPaymentItemAdditionalData>(JsonConvert.SerializeObject(payment.AdditionalData))?.CardNumber);
                    }
                }

            }
            catch (Exception e)
            {
                ErrorLog.Write(e);
            }
            return elsaviaData;
        }
    }
}
