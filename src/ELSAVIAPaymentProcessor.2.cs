/*
 * Implements a payment processor whose only real work is guarding manual payment and forwarding
 * refunds to an external service. Most hooks are empty or throw NotSupportedException. Pay may
 * block or ask for confirmation before closing an order that already has fiscal cheques. Both
 * return paths load the order and call SendReturn, which picks the order's payments of the
 * plugin's payment type, rebuilds their stored JSON data, and sends each refund through the shared
 * TallaRel.socket. Behaviour also depends on the static TallaRel screen and payment type and on
 * flags in Settings.Default.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.TallaRel.Models;
using System;
using System.Linq;
using Brarovo.Front.Api.TallaRel.Properties;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.TallaRel {
    public class ELSAVIAPaymentProcessor : IPaymentProcessor {

        public string PaymentSystemKey => "ElsaviaPayment";

        public string PaymentSystemName => "Elsavia Payment";

        /// <summary>
        /// Silent payment is refused only while the current screen is an order pay screen; sum,
        /// order and payment type are not consulted.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {

            if (TallaRel.CurrentScreen is IOrderPayScreen) return false;
            return true;
        }

        /// <summary>
        /// No data is collected before payment, so Pay and PaySilently receive nothing prepared
        /// here.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { 
           
        }

        /// <summary>
        /// Emergency cancellation is unsupported in both interactive and silent form; any call
        /// throws.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Adding or deleting a payment triggers no side effects.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
        }

        /// <summary>
        /// Editing a preliminary payment is unsupported and always throws.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Charges nothing externally and acts only as a gate. It applies only when a UI is
        /// available, the order is not closed and at least one fiscal cheque number exists. For
        /// example, a reopened order with one printed cheque reaches the check, while a fresh order
        /// with no cheques passes straight through.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var fiscalCheckNumbers = order.FiscalChequeNumbers;
            if (viewManager != null && order.Status != OrderStatus.Closed && fiscalCheckNumbers.Any())
            {
                // With this setting on, the cashier gets no prompt and the payment is rejected
                // outright.
                if(Settings.Default.disable_manual_proceed_payment)
                {
                    throw new PaymentActionCancelledException("Ручное закрытие запрещено для данного типа оплаты.\r\nСвяжитесь с поддержкой Бета.Чаевые+", false);
                }

                var proceed = viewManager.ShowOkCancelPopup("Внимание!", "Ручное закрытие запрещено для данного типа оплаты. Согласуйте с поддержкой Бета.Чаевые+", "Все равно закрыть", "Отменить");
                // Choosing the cancel button aborts the payment by throwing; the confirm button
                // lets Pay return normally.
                if (!proceed) throw new PaymentActionCancelledException("Ручное закрытие запрещено для данного типа оплаты.\r\nСвяжитесь с поддержкой Бета.Чаевые + ", false);
            }
        }

        /// <summary>
        /// Silent payment does nothing, so it never meets the manual-closing check in Pay.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) { 
           
        }
        /// <summary>
        /// orderId must have a value, because .Value is read to look the order up.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
            PluginContext.Log.Info($"ReturnPayment {sum} {orderId}");
            // The view manager is forwarded so the socket return can interact with the cashier.
            SendReturn(PluginContext.Operations.GetOrderById(orderId.Value), cashier, viewManager);
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"ReturnPaymentSilently {sum} {orderId}");
            // The silent path passes a null view manager, so the socket call gets no UI.
            SendReturn(PluginContext.Operations.GetOrderById(orderId.Value), cashier, null);
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager) {
            // Returns that have no order are unsupported.
            throw new NotSupportedException();
        }



        /// <summary>
        /// Refunds every payment of the plugin's payment type in the order, one socket call per
        /// payment.
        /// </summary>
        public static void SendReturn(IOrder order, IUser cashier, IViewManager viewManager)
        {
            PluginContext.Log.Info($"WebSocket disable {Settings.Default.disable_websocet}");
            PluginContext.Log.Info($"Enable plugin payment {Settings.Default.enable_plugin_payment}");
            // When WebSocket use is disabled, nothing is refunded and the method returns without
            // an error.
            if (Settings.Default.disable_websocet) return;

            PluginContext.Log.Info(JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            // If TallaRel.PaymentType is null, the comparison of a Guid with null is false for
            // every payment, so the list is empty and nothing is sent.
            var payments = order.Payments.Where(x => x.Type.Id == TallaRel.PaymentType?.Id).ToList();
            PluginContext.Log.Info($"Payments from filter by id {TallaRel.PaymentType?.Id}: {JsonConvert.SerializeObject(payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
            if (payments.Count > 0)
            {
                foreach (var p in payments)
                {
                    PluginContext.Log.Info("Return payment " + p.Id.ToString());

                    ElsaviaData data = null;
                    try
                    {
                        // Externally processable types keep the JSON in the card data's
                        // CardNumber, and other types keep it in the external data's CustomData. A
                        // cast that does not match throws and leaves data null.
                        var cardData = (p.Type.CanBeExternalProcessed ? ((CardPaymentItemAdditionalData)p.AdditionalData)?.CardNumber : ((ExternalPaymentItemAdditionalData)p.AdditionalData)?.CustomData);
                        if (cardData != null)
                        {
                            data = JsonConvert.DeserializeObject<ElsaviaData>(cardData);
                        }
                        else
                        {
                            PluginContext.Log.Info("data is null");
                            // As a fallback, AdditionalData is round-tripped through JSON into
                            // card data, so CardNumber can be read whatever its concrete type.
                            if (p.AdditionalData != null)
                            {
                                data = JsonConvert.DeserializeObject<ElsaviaData>(JsonConvert.DeserializeObject<CardPaymentItemAdditionalData>(JsonConvert.SerializeObject(p.AdditionalData))?.CardNumber);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        // Parse failures are only logged, and the refund still goes ahead with
                        // data set to null.
                        PluginContext.Log.Error(e.ToString());
                    }

                    PluginContext.Log.Info("Try to return payment");
                    PluginContext.Log.Info(JsonConvert.SerializeObject(p, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                    PluginContext.Log.Info(JsonConvert.SerializeObject(order, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                    PluginContext.Log.Info(JsonConvert.SerializeObject(cashier, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                    if (cashier == null)
                    {
                        // The parameter is reassigned, so the cashier taken from the order's
                        // cashier or waiter is reused for later payments.
                        cashier = order.Cashier ?? order.Waiter;
                    }

                    try
                    {
                        // Banquet orders are refunded as bookings using the whole order object,
                        // and other orders are refunded by order id. The point-of-sale name is
                        // preferred over data.name, and Guid.Empty stands in for a missing
                        // cashier.
                        if (order.IsBanquetOrder)
                        {
                            TallaRel.socket.RefundBooking(order, p.Sum, p.PointOfSale?.Name ?? data?.name, data, cashier?.Id ?? Guid.Empty, cashier?.Name);
                        }
                        else
                        {
                            TallaRel.socket.ReturnPayment(order.Id, p.Sum, p.PointOfSale?.Name ?? data?.name, data, cashier?.Id ?? Guid.Empty, cashier?.Name, viewManager);
                        }
                    } catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                        // A socket failure stops the loop, and earlier payments that were already
                        // sent stay refunded. The exception is rethrown as
                        // OperationCanceledException carrying the original message.
                        throw new OperationCanceledException(e.Message ?? "Ошибка при возврате");
                    }                   
                }
            }
        }
    }
}
