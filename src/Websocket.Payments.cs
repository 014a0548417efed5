using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TallaRel.Exceptions;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;

namespace Brarovo.Front.Api.TallaRel
{
    public partial class Websocket
    {
        /// <summary>
        /// A deleted order, or an open one that no longer holds the requested items, is replaced by
        /// the order of its split tree that matches the request (sum and items). A closed order is
        /// answered here when this same payment closed it, and refused otherwise. response.data
        /// stays null while the payment may go on.
        /// </summary>
        private void ValidateOrderState(Body body, string requestId, Response response, IOperationService operations, bool isPayment, ref IOrder order)
        {
            // An open order that still holds every requested item pays for itself, as in
            // FindProcessedSplitGroup. Items it lacks were moved to a part of it by an earlier
            // request (a partial payment, a split between cash registers), so that part is
            // looked for; when there is none, the order stays and the item check answers.
            var requestedItems = SplitPaymentHelper.GetRequestedItems(body.items);
            var itemsMovedAway = requestedItems.Any()
                                 && SplitPaymentHelper.FindMissingItemIds(
                                     order.Items.Where(x => !x.Deleted).Select(x => Helper.GetExternalItemId(x)),
                                     requestedItems).Any();
            if (order.Status == OrderStatus.Deleted || itemsMovedAway)
            {
                var childOrder = ExternalDataHelper.GetChildOrder(order.Id, body);
                if (childOrder == null && order.Status == OrderStatus.Deleted)
                {
                    PluginContext.Log.Warn($"Заказ {LogFormatHelper.Order(order)} удалён, подходящий заказ не найден");
                    throw new RefundNeededException("Заказ удалён, оплачиваемый заказ не найден");
                }

                if (childOrder != null && childOrder.Id != order.Id)
                {
                    PluginContext.Log.Info($"Заказ {order.Id} разделён или удалён, оплачиваем заказ {LogFormatHelper.Order(childOrder)}");
                    order = childOrder;
                }
            }

            if (order.Status != OrderStatus.Closed)
                return;

            // A repeated pay_order finds the order closed with the plug-in's payment of this very
            // request (the request id is in the payment's service data). The payment went
            // through, so the order is answered as paid and nothing runs again.
            var closedOrder = order;
            if (isPayment && closedOrder.Payments.Any(x => x.Type.Id == TallaRel.PaymentType?.Id
                                                          && ELSAVIAPaymentProcessor.GetPaymentData(x)?.id == requestId))
            {
                PluginContext.Log.Info($"Заказ {LogFormatHelper.Order(closedOrder)} уже оплачен этим запросом {requestId}");
                response.data = new
                {
                    orders = new List<Models.Order>
                    {
                        ConvertToOrder(closedOrder, null, null, false, true, null)
                    }
                };
                return;
            }

            PluginContext.Log.Warn($"Заказ {LogFormatHelper.Order(closedOrder)} уже закрыт. Оплаты: {LogFormatHelper.Payments(closedOrder.Payments)}");
            throw new RefundNeededException("Заказ уже закрыт");
        }

        /// <summary>
        /// What the order still owes is ResultSum less prepayments and payments processed as
        /// discount, the need_pay of the cases before the bonus. A request up to that stays on the
        /// order: a smaller one is the partial payment. A larger one belongs to another open order
        /// of the same split tree, which then replaces the order; with none, the money has to go
        /// back. On an order fiscalized before payment the request's bonus is already such a
        /// payment, entered by intent_pay_order, so the sum alone is compared, as
        /// intent_pay_order's own check does.
        /// </summary>
        private void ValidateOrderSum(decimal sum, decimal bonusToApply, ref IOrder order)
        {
            // A closed order gets here only as a repeat ValidateOrderState has answered; its bonus
            // is then a payment processed as discount, so the sums would no longer compare.
            if (order.Status == OrderStatus.Closed)
                return;

            var requestSum = order.IsFiscalizedBeforePayment ? sum : sum + bonusToApply;
            var owedSum = order.ResultSum
                          - order.Payments.Where(x => x.IsPrepay).Sum(x => x.Sum)
                          - order.Payments.Where(x => x.IsProcessedAsDiscount).Sum(x => x.Sum);
            if (requestSum <= owedSum)
                return;

            var rootOrderId = ExternalDataHelper.GetRootOrder(order.Id) ?? order.Id;
            var matchingOrder = ExternalDataHelper.GetChildOrder(rootOrderId, new Body
            {
                sum = sum,
                bonus_to_apply = bonusToApply
            });
            if (matchingOrder != null
                && (matchingOrder.Status == OrderStatus.New || matchingOrder.Status == OrderStatus.Bill))
            {
                PluginContext.Log.Info($"Сумма {requestSum} больше долга заказа {order.Id} ({owedSum}), оплачиваем заказ {LogFormatHelper.Order(matchingOrder)}");
                order = matchingOrder;
                return;
            }

            PluginContext.Log.Warn($"Сумма {requestSum} больше долга заказа {LogFormatHelper.Order(order)} ({owedSum}), подходящего заказа нет");
            throw new RefundNeededException("Сумма оплаты больше суммы заказа");
        }

        /// <summary>
        /// Every requested item (non-zero quantity) must be a line of the order or of the origin
        /// orders, in no more than the line's amount. Otherwise the answer is written here and
        /// false is returned.
        /// </summary>
        private bool ValidateRequestedItems(Body body, Response response, IOrder order, IEnumerable<IOrder> originOrders)
        {
            // The order comes first, so a line on both the order and an origin order is measured
            // on the order.
            var orderItems = new[] { order }
                .Concat(originOrders ?? Enumerable.Empty<IOrder>())
                .Where(x => x != null)
                .SelectMany(x => x.Items.Where(item => !item.Deleted))
                .Select(item => new SplitOrderItem
                {
                    Id = Helper.GetExternalItemId(item),
                    Amount = item.Amount
                })
                .ToList();
            var missingItemIds = SplitPaymentHelper.FindMissingItemIds(orderItems.Select(x => x.Id), body.items);
            var exceededItemIds = SplitPaymentHelper.FindExceededItemIds(orderItems, body.items);
            if (!missingItemIds.Any() && !exceededItemIds.Any())
                return true;

            if (missingItemIds.Any())
                PluginContext.Log.Error("Не найдены id: " + string.Join(", ", missingItemIds));
            if (exceededItemIds.Any())
                PluginContext.Log.Error("Количество больше, чем в заказе, у id: " + string.Join(", ", exceededItemIds));
            PluginContext.Log.Error("Не найдена часть оплачиваемого заказа");
            response.success = false;
            response.description = "Не найдена часть оплачиваемого заказа";
            response.error_code = "OrderNotFound";
            return false;
        }

        /// <summary>
        /// A banquet order is paid through its reserve: the reserve must exist and not be closed,
        /// and its order, read again, is the one paid.
        /// </summary>
        private IOrder ValidateReserve(IOrder order)
        {
            var reserve = PluginContext.Operations.TryGetReserveById(order.ReserveId.Value);
            if (reserve == null)
            {
                PluginContext.Log.Warn($"Банкет {order.ReserveId} заказа {order.Id} не найден");
                throw new RefundNeededException("Банкет не найден");
            }

            if (reserve.Status == ReserveStatus.Closed)
            {
                PluginContext.Log.Warn($"Банкет {LogFormatHelper.Reserve(reserve)} уже закрыт");
                throw new RefundNeededException("Банкет уже закрыт");
            }

            return PluginContext.Operations.GetOrderById(reserve.Order?.Id ?? order.Id);
        }

        /// <summary>
        /// Deletes the payments of other types that are only entered on the order: still New, not
        /// a prepayment and not processed as discount. Processed payments of other types stay.
        /// </summary>
        private void ClearNotELSAVIAPayments(IOrder order)
        {
            var payments = PluginContext.Operations.GetOrderById(order.Id).Payments
                .Where(x => x.Type.Id != TallaRel.PaymentType?.Id
                            && !x.IsPrepay && !x.IsProcessedAsDiscount
                            && x.Status == PaymentItemStatus.New)
                .ToList();
            foreach (var payment in payments)
            {
                PluginContext.Log.Info($"Удаляем оплату {LogFormatHelper.Payment(payment)} из заказа {order.Id}");
                PluginContext.Operations.DeletePaymentItem(payment, PluginContext.Operations.GetOrderById(order.Id),
                    CredentialsHelper.GetCredentials());
            }
        }

        /// <summary>
        /// Sets the plug-in's payment for body.sum. Its service data (request id, INN and name of
        /// the point of sale) is what a refund reads back later. A plug-in payment left only entered
        /// by an earlier attempt that failed (New, not fiscalized) is replaced, so a retry doesn't
        /// pay twice. The plug-in payment that intent_pay_order fiscalized before payment is kept as
        /// the payment, and none is added. Returns the order read again.
        /// </summary>
        private IOrder SetPayments(Request request, Body body, IOperationService operations, Guid orderId, string pointOfSaleName)
        {
            var order = operations.GetOrderById(orderId);
            var elsaviaPayments = order.Payments.Where(x => x.Type.Id == TallaRel.PaymentType.Id && !x.IsPrepay).ToList();
            if (elsaviaPayments.Any(x => x.IsFiscalizedLocally))
            {
                PluginContext.Log.Info($"Оплата ELSAVIA заказа {orderId} уже фискализована до оплаты, новую не добавляем");
                return order;
            }

            foreach (var stale in elsaviaPayments.Where(x => x.Status == PaymentItemStatus.New))
            {
                PluginContext.Log.Info($"Заменяем оплату ELSAVIA {LogFormatHelper.Payment(stale)} прошлой попытки в заказе {orderId}");
                operations.DeletePaymentItem(stale, operations.GetOrderById(orderId), CredentialsHelper.GetCredentials());
            }

            var elsaviaData = new ElsaviaData
            {
                id = request.id,
                inn = InnHelper.GetInn(pointOfSaleName),
                name = pointOfSaleName
            };
            var payment = operations.AddPaymentItem(body.sum,
                ELSAVIAPaymentProcessor.CreateAdditionalData(elsaviaData, TallaRel.PaymentType.CanBeExternalProcessed),
                TallaRel.PaymentType, operations.GetOrderById(orderId), CredentialsHelper.GetCredentials());
            PluginContext.Log.Info($"Добавили оплату ELSAVIA {LogFormatHelper.Payment(payment)} в заказ {orderId}, точка продаж {pointOfSaleName}");
            return operations.GetOrderById(orderId);
        }

        /// <summary>
        /// Writes the bonus off as a payment of the till's loyalty payment type on order; orderId
        /// is the order the request pays. Without such a type the answer is LoyaltyError and a
        /// PaymentActionFailedException stops the request before anything is closed: the outer
        /// catch keeps LoyaltyError for a request with bonuses, where RefundNeeded would
        /// overwrite it. A bonus that intent_pay_order wrote off on an order fiscalized before
        /// payment is not written off again.
        /// </summary>
        private void SetLoyality(Response response, Body body, IOperationService operations, Guid orderId, IOrder order, decimal bonusToApply)
        {
            var loyaltyPaymentType = operations.GetPaymentTypes().FirstOrDefault(x => x.Kind == PaymentTypeKind.LoyaltyCard);
            if (loyaltyPaymentType == null)
            {
                PluginContext.Log.Error($"Тип оплаты бонусами не настроен, бонусы {bonusToApply} по заказу {orderId} не списаны");
                response.success = false;
                response.description = "Тип оплаты бонусами не настроен";
                response.error_code = "LoyaltyError";
                throw new PaymentActionFailedException("Тип оплаты бонусами не настроен");
            }

            if (order.IsFiscalizedBeforePayment && order.Payments.Any(x => x.Type.Id == loyaltyPaymentType.Id))
            {
                PluginContext.Log.Info($"Бонусы в заказе {order.Id} уже списаны до оплаты, повторно не списываем");
                return;
            }

            var payment = operations.AddPaymentItem(bonusToApply, null, loyaltyPaymentType,
                operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
            PluginContext.Log.Info($"Списали бонусы {LogFormatHelper.Payment(payment)} в заказе {order.Id} (запрос по заказу {orderId})");
        }

        /// <summary>
        /// The cheque goes to body.email when one is given, otherwise it carries the order's own
        /// cheque info.
        /// </summary>
        private ChequeAdditionalInfo SetChequeAdditionalInfo(Body body, IOrder order)
        {
            if (!string.IsNullOrEmpty(body.email))
                return new ChequeAdditionalInfo(true, null, body.email, null, null, false);
            return order.ChequeAdditionalInfo;
        }

        /// <summary>
        /// The section of the order's table prints a fiscal cheque before payment. An order without
        /// a table, such as a delivery, never does.
        /// </summary>
        private bool IsFiscalChequeBeforePaymentEnabled(IOrder order)
        {
            return order.Tables.FirstOrDefault()?.RestaurantSection.FiscalChequeBeforePaymentEnabled ?? false;
        }

        /// <summary>
        /// Closes the order with the payments it holds, read again so the till sees its latest
        /// state.
        /// </summary>
        private void PayOrder(IOperationService operations, IOrder order, ChequeAdditionalInfo chequeAdditionalInfo)
        {
            PluginContext.Log.Info($"Закрываем заказ {LogFormatHelper.Order(order)}");
            operations.PayOrder(operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials(), chequeAdditionalInfo);
        }

        /// <summary>
        /// As intent_pay_order does inline: without point-of-sale data OFD support is assumed, and
        /// no cheque is printed on a register without OFD or for a delivery order.
        /// </summary>
        private void PrintFiscalChequeBeforePayment(IOperationService operations, IOrder order, CheckSplitOrderResult needToSplitBeforePayment, ChequeAdditionalInfo chequeAdditionalInfo)
        {
            bool isOfdSupported = needToSplitBeforePayment.PointOfSale?.CashRegister?.IsOfdSupported ?? true;
            PluginContext.Log.Info($"PrintFiscalChequeBeforePaymentOrder {order.Id} {order.Number}, isOfdSupported {isOfdSupported}");
            if (isOfdSupported && !(order is IDeliveryOrder))
                operations.PrintFiscalChequeBeforePaymentOrder(
                    PluginContext.Operations.GetOrderById(order.Id), true,
                    CredentialsHelper.GetCredentials(null, true), chequeAdditionalInfo);
        }

        /// <summary>
        /// Deletes the order's payments that are not in the snapshot taken before the request added
        /// any. It runs inside catch blocks, so its own failure is only logged and the original
        /// error goes on.
        /// </summary>
        private void ClearPaymentsAddedInRequest(Guid orderId, HashSet<Guid> prepaidGuids)
        {
            try
            {
                var payments = PluginContext.Operations.GetOrderById(orderId).Payments
                    .Where(x => !prepaidGuids.Contains(x.Id))
                    .ToList();
                foreach (var payment in payments)
                {
                    PluginContext.Log.Info($"Удаляем оплату {LogFormatHelper.Payment(payment)}, добавленную запросом, из заказа {orderId}");
                    PluginContext.Operations.DeletePaymentItem(payment, PluginContext.Operations.GetOrderById(orderId),
                        CredentialsHelper.GetCredentials());
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write($"Не удалось удалить оплаты, добавленные запросом, из заказа {orderId}", ex);
            }
        }
    }
}
