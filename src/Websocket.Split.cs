using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TallaRel.Exceptions;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;

namespace Brarovo.Front.Api.TallaRel
{
    public partial class Websocket
    {
        /// <summary>
        /// Partial payment: the requested items, in the requested quantities, move to destOrder,
        /// or to a new order on the same tables with one guest when none is given. A line asked
        /// for in part is split on the till first and the split-off part moves. Returns the order
        /// the items are in, or null when every line is requested in full and nothing has to move.
        /// </summary>
        private IOrder MoveProductItemToDestOrder(Body body, IOperationService operations, IOrder order, IOrder destOrder)
        {
            var sourceOrder = operations.GetOrderById(order.Id);
            var orderItems = sourceOrder.Items
                .Where(x => !x.Deleted)
                .Select(x => new SplitOrderItem
                {
                    Id = Helper.GetExternalItemId(x),
                    Amount = x.Amount
                })
                .ToList();

            // The money for these items is already taken, so an item the order can't give back
            // means a refund.
            var missingItemIds = SplitPaymentHelper.FindMissingItemIds(orderItems.Select(x => x.Id), body.items);
            if (missingItemIds.Any())
            {
                PluginContext.Log.Error($"Не найдены id: {string.Join(", ", missingItemIds)} в заказе {order.Id}");
                throw new RefundNeededException("Не найдена часть оплачиваемого заказа");
            }

            var exceededItemIds = SplitPaymentHelper.FindExceededItemIds(orderItems, body.items);
            if (exceededItemIds.Any())
            {
                PluginContext.Log.Error($"Количество больше, чем в заказе {order.Id}, у id: {string.Join(", ", exceededItemIds)}");
                throw new RefundNeededException("Количество оплачиваемых позиций больше, чем в заказе");
            }

            if (!SplitPaymentHelper.IsTransferRequired(orderItems, body.items))
            {
                PluginContext.Log.Info($"Все позиции заказа {order.Id} оплачиваются целиком, переносить нечего");
                return null;
            }

            if (destOrder == null)
                destOrder = CreateOrder(new List<CreateItem>(), new List<string> { "Гость" }, sourceOrder.Tables.ToList());
            var destGuest = destOrder.Guests.FirstOrDefault();

            foreach (var step in SplitPaymentHelper.BuildTransferPlan(orderItems, body.items))
            {
                // Both orders are read again for each step, so every step sees the state the
                // previous one left.
                sourceOrder = operations.GetOrderById(order.Id);
                IOrderRootItem item = sourceOrder.Items.First(x => !x.Deleted && Helper.GetExternalItemId(x) == step.Id);
                if (step.Action == SplitTransferAction.Split)
                {
                    // The line keeps ItemAmount less Quantity; the new line of Quantity is the
                    // one that moves.
                    item = operations.SplitOrderItem((IOrderProductItem)item, step.Quantity, sourceOrder,
                        CredentialsHelper.GetCredentials());
                    sourceOrder = operations.GetOrderById(order.Id);
                }

                operations.MoveOrderItemToAnotherOrder(item, sourceOrder, destGuest,
                    operations.GetOrderById(destOrder.Id), CredentialsHelper.GetCredentials());
                PluginContext.Log.Info($"Перенесли позицию {step.Id} ({step.Quantity} из {step.ItemAmount}, {step.Action}) из заказа {order.Id} в заказ {destOrder.Id}");
            }

            return operations.GetOrderById(destOrder.Id);
        }

        /// <summary>
        /// pay_order over the children of a split between cash registers: links them to the
        /// parent, pays each with its share of body.sum on its own point of sale and closes it.
        /// A child that fails to close is answered with its error code; a locked one does not stop
        /// the others. Returns false when the answer written is an error.
        /// </summary>
        private bool ProcessSplitChildOrdersOnPayment(Request request, Response response, Body body, IOperationService operations, List<Guid> childOrderIds, ExternalData childOrderExternalData, ChequeAdditionalInfo chequeAdditionalInfo, ref bool cacheResult)
        {
            // The children point to the parent, so a failure handler or a repeated request finds
            // them from the parent.
            ExternalDataHelper.SaveExternalDataToSplittedOrders(childOrderExternalData, childOrderIds);
            var parentOrderId = childOrderExternalData.MainOrderId;
            var orders = new List<Models.Order>();
            var sumLeft = body.sum;
            foreach (var childOrderId in childOrderIds)
            {
                var childOrder = operations.GetOrderById(childOrderId);
                var needToSplitBeforePayment = operations.NeedToSplitOrderBeforePayment(childOrder);
                var pointOfSaleName = needToSplitBeforePayment.PointOfSale?.Name;
                // Each child gets the smaller of the money left and what it still owes, so later
                // children only see what is left. Example: 1500 over children owing 1000 and 700
                // gives 1000 and 500. A child that owes nothing gets no payment.
                var childSum = Math.Min(sumLeft, childOrder.ResultSum - childOrder.Payments.Sum(a => a.Sum));
                if (childSum == 0)
                    PluginContext.Log.Info($"Дочерний заказ {childOrderId}: сумма 0, оплату не добавляем");
                else
                    SetPayments(request, new Body { order_id = childOrderId, sum = childSum }, operations, childOrderId, pointOfSaleName);
                sumLeft -= childSum;

                childOrder = operations.GetOrderById(childOrderId);
                // A child closed by an earlier try of the same group is only listed.
                if (childOrder.Status != OrderStatus.Closed && childOrder.Payments.Sum(a => a.Sum) >= childOrder.ResultSum)
                {
                    if (Settings.Default.close_order_on_payment)
                    {
                        try
                        {
                            PayOrder(operations, childOrder, chequeAdditionalInfo);
                        }
                        catch (EntityAlreadyInUseException)
                        {
                            cacheResult = false;
                            PluginContext.Log.Error($"Дочерний заказ {childOrderId} заблокирован");
                            response.success = false;
                            response.description = "Заказ заблокирован";
                            response.error_code = "OrderBlocked";
                            PluginContext.Operations.AddErrorMessage(
                                "ELSAVIA - заказ заблокирован. Необходимо выйти из заказа.", "ELSAVIA");
                        }
                        catch (ConstraintViolationException ex)
                        {
                            ErrorLog.Write($"Не удалось провести оплату дочернего заказа {childOrderId}", ex);
                            // A closed cash session stops the whole group and is answered as is.
                            if (Helper.IsCafeSessionClosed(ex))
                            {
                                response.success = false;
                                response.error_code = "CashRegisterSessionIsClosed";
                                return false;
                            }
                            throw;
                        }
                        catch (Exception ex)
                        {
                            ErrorLog.Write(ex);
                            if (IsElsaviaPaymentProcessedExternally(operations, childOrderId))
                                throw;
                            throw ChildPaymentError(ex);
                        }
                    }
                    else
                    {
                        PluginContext.Log.Info("PayOrder manually");
                        PluginContext.Operations.AddNotificationMessage("ELSAVIA: Заказ " + childOrder.Number + " - Оплачен. Закройте заказ вручную", "ELSAVIAPlugin");
                    }
                }
                else
                {
                    PluginContext.Log.Info($"Skip PayOrder {childOrder.Number}: {childOrder.Status}, оплаты {childOrder.Payments.Sum(a => a.Sum)} из {childOrder.ResultSum}");
                }

                orders.Add(ConvertToOrder(operations.GetOrderById(childOrderId), pointOfSaleName, parentOrderId, false, true, null));
            }

            response.data = new
            {
                orders = orders,
                info = ""
            };
            return response.success;
        }

        /// <summary>
        /// intent_pay_order over the children of a split between cash registers: links them to
        /// the parent, pays each with its share of body.sum on its own point of sale and prints its
        /// fiscal cheque before payment. Nothing is closed. Returns false when the answer written
        /// is an error.
        /// </summary>
        private bool ProcessSplitChildOrders(Request request, Response response, Body body, IOperationService operations, Guid parentOrderId, List<Guid> childOrderIds, ExternalData childOrderExternalData, ChequeAdditionalInfo chequeAdditionalInfo, ref bool cacheResult)
        {
            ExternalDataHelper.SaveExternalDataToSplittedOrders(childOrderExternalData, childOrderIds);
            var orders = new List<Models.Order>();
            var sumLeft = body.sum;
            foreach (var childOrderId in childOrderIds)
            {
                var childOrder = operations.GetOrderById(childOrderId);
                var needToSplitBeforePayment = operations.NeedToSplitOrderBeforePayment(childOrder);
                var pointOfSaleName = needToSplitBeforePayment.PointOfSale?.Name;
                // Taken per child before its payment is added, so a failed cheque removes only
                // what this request added to that child.
                var prepaidGuids = new HashSet<Guid>(childOrder.Payments.Select(x => x.Id));
                // The same spread as on payment: the smaller of the money left and what the child
                // still owes.
                var childSum = Math.Min(sumLeft, childOrder.ResultSum - childOrder.Payments.Sum(a => a.Sum));
                if (childSum == 0)
                    PluginContext.Log.Info($"Дочерний заказ {childOrderId}: сумма 0, оплату не добавляем");
                else
                    SetPayments(request, new Body { order_id = childOrderId, sum = childSum }, operations, childOrderId, pointOfSaleName);
                sumLeft -= childSum;

                childOrder = operations.GetOrderById(childOrderId);
                // A child fiscalized by an earlier try of the same group gets no second cheque,
                // as an order already fiscalized gets none on the single-order path.
                if (!childOrder.IsFiscalizedBeforePayment && childOrder.Payments.Sum(a => a.Sum) >= childOrder.ResultSum)
                {
                    try
                    {
                        PrintFiscalChequeBeforePayment(operations, childOrder, needToSplitBeforePayment, chequeAdditionalInfo);
                    }
                    catch (PaymentActionFailedException ex)
                    {
                        ClearPaymentsAddedInRequest(childOrderId, prepaidGuids);
                        string message = Helper.GetPaymentActionFailedMessage(ex);
                        PluginContext.Log.Error($"Во время фискализации дочернего заказа {childOrderId} произошла ошибка: " + message);
                        if (Helper.IsCashRegisterBusy(ex))
                            throw new PaymentRetryLaterException(message ??
                                "Проверьте доступность фискального регистратора");
                        throw new NotAvailableException(message ??
                            "Проверьте доступность фискального регистратора");
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        // A locked child is answered as OrderBlocked, and the other children still
                        // get their cheques.
                        cacheResult = false;
                        PluginContext.Log.Error($"Дочерний заказ {childOrderId} заблокирован");
                        response.success = false;
                        response.description = "Заказ заблокирован";
                        response.error_code = "OrderBlocked";
                        PluginContext.Operations.AddErrorMessage(
                            "ELSAVIA - заказ заблокирован. Для фискализации необходимо выйти из заказа.", "ELSAVIA");
                    }
                    catch (ConstraintViolationException ex)
                    {
                        ErrorLog.Write($"Не удалось фискализировать дочерний заказ {childOrderId}", ex);
                        ClearPaymentsAddedInRequest(childOrderId, prepaidGuids);
                        if (Helper.IsCafeSessionClosed(ex))
                        {
                            response.success = false;
                            response.error_code = "CashRegisterSessionIsClosed";
                            return false;
                        }
                        throw;
                    }
                    catch (BeforeProceedOrderPaymentOperationException ex)
                    {
                        ErrorLog.Write(ex);
                        ClearPaymentsAddedInRequest(childOrderId, prepaidGuids);
                        throw new PaymentRetryLaterException(Helper.PaymentRejectedByCashRegisterMessage);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Write(ex);
                        if (IsElsaviaPaymentProcessedExternally(operations, childOrderId))
                            throw;
                        throw ChildPaymentError(ex);
                    }
                }
                else
                {
                    PluginContext.Log.Info($"Skip PrintFiscalChequeBeforePaymentOrder {childOrder.Number}: фискализован {childOrder.IsFiscalizedBeforePayment}, оплаты {childOrder.Payments.Sum(a => a.Sum)} из {childOrder.ResultSum}");
                }

                orders.Add(ConvertToOrder(operations.GetOrderById(childOrderId), pointOfSaleName, parentOrderId, false, false, null));
            }

            response.data = new
            {
                orders = orders,
                info = ""
            };
            return response.success;
        }

        private static bool IsElsaviaPaymentProcessedExternally(IOperationService operations, Guid orderId)
        {
            return operations.GetOrderById(orderId).Payments
                .FirstOrDefault(x => x.Type.Id == TallaRel.PaymentType.Id)?.IsProcessedExternally ?? false;
        }

        /// <summary>
        /// A child's failed close or cheque, as in the single-order paths: an externally processed
        /// payment keeps its own error (checked by the caller), a busy or refusing register is
        /// retried later, anything else needs a refund.
        /// </summary>
        private static Exception ChildPaymentError(Exception ex)
        {
            if (Helper.IsCashRegisterBusy(ex))
                return new PaymentRetryLaterException(Helper.GetPaymentErrorMessage(ex));
            if (Helper.IsOrderPaymentRejected(ex))
                return new PaymentRetryLaterException(Helper.PaymentRejectedByCashRegisterMessage);
            return new RefundNeededException(Helper.GetPaymentErrorMessage(ex));
        }
    }
}
