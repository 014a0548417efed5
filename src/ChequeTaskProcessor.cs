/*
 * Hooks into cash register operations and, before a refund cheque is handled, returns card
 * payments made with the plugin's payment type. When the plugin is not disabled and plugin payment
 * is switched off, a refund cheque holding that payment type first cancels the booking for the
 * order's first confirmed prepayment over a socket. Then, for a closed order, it returns each
 * non-prepay payment of that type one by one. Transaction data for each payment comes from
 * ELSAVIAPaymentProcessor.GetPaymentData, and missing data only leads to a manual return message.
 * All other hooks are empty, and every path that does not throw returns null.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;

using PaymentStatus = Brarovo.Front.Api.Data.Orders.PaymentStatus;

using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Helpers;

namespace Brarovo.Front.Api.TallaRel
{
    class ChequeTaskProcessor : IChequeTaskProcessor
    {
        public bool IsPrimary => true;

        /// <summary>
        /// Empty, so refund work runs only in BeforeDoChequeAction, before the cheque action rather
        /// than after it.
        /// </summary>
        public void AfterDoChequeAction(ChequeTask chequeTask, Brarovo.Front.Api.Data.Device.Results.PostResult result, Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {

        }

        /// <summary>
        /// Both correction overloads are empty, so corrections never trigger a return.
        /// </summary>
        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, Brarovo.Front.Api.Data.Device.Results.PostResult result, Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, Brarovo.Front.Api.Data.Device.Results.PostResult result, Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {
        }

		/// <summary>
		/// Session, pay-in, pay-out and report hooks take no action.
		/// </summary>
		public void AfterOpenSession(Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, Brarovo.Front.Api.Data.Device.Results.PostResult result, IViewManager viewManager) { }
		public void AfterPayIn(Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, decimal sum, Brarovo.Front.Api.Data.Device.Results.PostResult result, IViewManager viewManager) { }
		public void AfterPayOut(Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, decimal sum, Brarovo.Front.Api.Data.Device.Results.PostResult result, IViewManager viewManager) { }
		public void AfterXReport(Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, Brarovo.Front.Api.Data.Device.Results.PostResult result, IViewManager viewManager) { }
		public void AfterZReport(Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, Brarovo.Front.Api.Data.Device.Results.PostResult result, IUser authUser, IViewManager viewManager) { }

		/// <summary>
		/// chequeTask is read as BillTask for IsRefund and OrderId. A task of another type makes
		/// the cast throw, and the general catch below logs that and returns null.
		/// </summary>
		public Brarovo.Front.Api.Data.Device.BeforeDoChequeActionResult BeforeDoChequeAction(
            ChequeTask chequeTask,
            Brarovo.Front.Api.Data.Device.ICashRegisterInfo device,
            Brarovo.Front.Api.Data.Device.CashRegisterChequeExtensions chequeExtensions,
            IViewManager viewManager)
        {
            // OperationCanceledException is logged and rethrown so the caller sees the cancel. Any
            // other exception is logged and swallowed, giving null as in the normal path.
            try
            {
                // Выключили весь плагин
                if (Properties.Settings.Default.disable_websocet) { return null; }

                // Проверяем что это чек возврата
                if (!Properties.Settings.Default.enable_plugin_payment && ((BillTask)chequeTask).IsRefund)
                {
                    // Проверяем что операция отняла деньги с карты ВТБ
                    if (chequeTask.CardPayments.Any(x => x.Name == TallaRel.PaymentType?.Name))
                    {
                        // The order is loaded by id only after the cheque is known to hold a
                        // payment of the plugin's type, so other refunds make no lookup here.
                        var order = PluginContext.Operations.GetOrderById(((BillTask)chequeTask).OrderId);

                        // Проверяем что предопплаты ВТБ существуют
                        var prepays = order.Payments
                            .Where(x =>
                                x.Type.Id == TallaRel.PaymentType.Id
                                && x.IsPrepay
                                && x.Status == PaymentStatus.Confirmed);

                        // The query is lazy, so Any and First each enumerate order.Payments again.
                        if (prepays.Any())
                        {
                            // Работаем с первым попавшимся платежом
                            PluginContext.Log.Info("Возвращаем предоплату ВТБ");
                            // Only the first match is refunded. With two confirmed prepayments,
                            // say 500 then 300 in list order, only the 500 one goes through
                            // RefundBooking.
                            var prepay = prepays.First();

                            // Получаем сведения о транзакции прочитанные из платежа. Пропускаем возврат предоплаты если их нет
                            var prepayPaymentData = ELSAVIAPaymentProcessor.GetPaymentData(prepay);
                            // Without transaction data the cashier is asked to return the money by
                            // hand, and no booking refund is tried. When the order has no
                            // ReserveId, the branch below is skipped too and the prepayment gets
                            // no refund here.
                            if (prepayPaymentData == null)
                            {
                                PluginContext.Log.Info($"payment.AdditionalData is null for prepayment {prepay.Id} of order {order.Id}");
                                ELSAVIAPaymentProcessor.ShowManualPaymentReturnMessage(viewManager);
                            }
                            else if (order.ReserveId != null)
                            {
                                // Открываем сокет и отменяем запись карты
                                var socket = ELSAVIAPaymentProcessor.GetSocketForReturn(viewManager);

                                // A cancelled booking refund is not fatal at once, because the
                                // cashier can confirm a manual return instead.
                                try
                                {
                                    // If socket is null, the null-conditional call skips the
                                    // refund with no message. The name passed is the point of
                                    // sale's name, falling back to the name stored in the payment
                                    // data.
                                    socket?.RefundBooking(order,
                                          prepay.Sum,
                                          prepay.PointOfSale?.Name ?? prepayPaymentData?.name,
                                          prepayPaymentData, //Никогда не Null так как выше проверили
                                          chequeTask.CashierId,
                                          chequeTask.CashierName);
                                }
                                catch (OperationCanceledException ex)
                                {
                                    // The cancel message is passed on together with the order id
                                    // and the prepayment sum.
                                    var ok = Websocket.ConfirmManualReturn(order.Id, prepay.Sum, viewManager, ex.Message);

                                    // If the manual return is not confirmed, the cancel is
                                    // rethrown to the outer handler, which logs it and rethrows it
                                    // again.
                                    if (!ok)
                                    {
                                        throw;
                                    }
                                }
                            }
                        }

                        // При закрытом заказе читаем безналичные платежи
                        if (order.Status == OrderStatus.Closed)
                        {
                            // Every payment of the closed order is logged before any return, so
                            // the full list is kept even if a later return fails.
                            PluginContext.Log.Info("Payments: " + LogFormatHelper.Payments(order.Payments));

                            // Собираем платежи для возврата отдельно
                            var payments = order.Payments
                                .Where(x => x.Type.Id == TallaRel.PaymentType?.Id)
                                .ToList();

                            if (payments.Count > 0)
                            {
                                // Each payment is handled on its own, and missing data skips only
                                // that payment.
                                foreach (var payment in payments)
                                {
                                    // Получаем сведения о транзакции прочитанные из платежа. Выводимся если их нет
                                    var paymentData = ELSAVIAPaymentProcessor.GetPaymentData(payment);
                                    if (paymentData == null)
                                    {
                                        PluginContext.Log.Info($"payment.AdditionalData is null for payment {payment.Id} of order {order.Id}");
                                        ELSAVIAPaymentProcessor.ShowManualPaymentReturnMessage(viewManager);
                                        continue;
                                    }

                                    // Prepayments are skipped here because the prepayment branch
                                    // above handles them through RefundBooking.
                                    if (!payment.IsPrepay)
                                    {
                                        // Обработка возврата платежа
                                        var socket = ELSAVIAPaymentProcessor.GetSocketForReturn(viewManager);
                                        // A new socket is requested for each payment, and null
                                        // skips just this one.
                                        if (socket == null) { continue; }

                                        // An OperationCanceledException here leaves the loop, so
                                        // later payments are not returned, and the outer catch
                                        // rethrows it. Other exceptions are swallowed there and
                                        // also stop the loop.
                                        socket.ReturnPayment(
                                            order.Id,
                                            payment.Sum,
                                            payment.PointOfSale?.Name ?? paymentData?.name,
                                            paymentData,  //Никогда не Null так как выше проверили,
                                            chequeTask.CashierId,
                                            chequeTask.CashierName,
                                            viewManager
                                            );
                                    }
                                }
                            }
                        }
                    }
                }
                // Null is returned both when nothing applies and after returns that succeed.
                return null;
            }
            catch (OperationCanceledException oe)
            {
                // The cancel is logged before the rethrow, so its reason is kept whatever the
                // caller does with it.
                ErrorLog.Write("Чек возврата отменён: возврат через ВТБ не выполнен", oe);
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, such as a failed cast or lookup, is only logged, and the
                // method returns null as if no return were needed.
                ErrorLog.Write(e);
                return null;
            }
        }

        /// <summary>
        /// Correction tasks get no handling before the action.
        /// </summary>
        public Brarovo.Front.Api.Data.Device.BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, IViewManager viewManager)
        {
            return null;
        }

        /// <summary>
        /// The remaining before-hooks do nothing, and BeforePayOut leaves sumToPayOut unchanged.
        /// </summary>
        public void BeforeOpenSession(Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, IUser authUser, IViewManager viewManager) { }
        public void BeforePayIn(Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager) { }
        public void BeforePayOut(Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager) { }
        public void BeforeXReport(Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, IUser authUser, IViewManager viewManager) { }
        public void BeforeZReport(Brarovo.Front.Api.Data.Device.ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager) { }
    }
}
