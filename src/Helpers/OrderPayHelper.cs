/*
 * Runs two background consumers over blocking collections held on TallaRel; each call starts a
 * separate Task.Run loop. One consumer stamps orders with the terminal that last changed them. The
 * other deletes "pay_order" external data from new orders. An order that is in use is requeued
 * after a one-second pause. Any other exception is logged, and that item is dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    public static class OrderPayHelper
    {
        /// <summary>
        /// The key is written only when it is absent, so an existing terminal stamp is never
        /// overwritten.
        /// </summary>
        private const string FiscalizationTerminalKey = "fiskalizationTerminal";

        /// <summary>
        /// Обработка очереди заказов на фискализацию терминал
        /// </summary>
        internal static void HandleFiscalOrders()
        {
            Task.Run(() =>
            {
                // GetConsumingEnumerable blocks while the collection is empty. The loop ends only
                // when the collection is marked complete.
                foreach (var externalDataItem in TallaRel.FiscalExternalData.GetConsumingEnumerable())
                {
                    try
                    {
                        // While the current screen shows this order, the item is not processed. It
                        // is requeued to the back after one second.
                        if (!(TallaRel.CurrentScreen is IScreenWithOrder screen
                            && screen.Order?.Id == externalDataItem.OrderId))
                        {
                            var order = PluginContext.Operations.GetOrderById(externalDataItem.OrderId);
                            // Closed and deleted orders are skipped without writing anything.
                            if (order.CloseTime != null)
                            {
                                PluginContext.Log.Info($"Заказ закрыт");
                                continue;
                            }

                            if (order.Status == OrderStatus.Deleted)
                            {
                                PluginContext.Log.Info("Заказ удален");
                                continue;
                            }

                            if (order.TryGetOrderExternalDataByKey(FiscalizationTerminalKey) == null)
                            {
                                // Stores LastChangedTerminalId as text. The order is re-read from
                                // Operations for the write and again for the log line.
                                PluginContext.Operations.AddOrderExternalData(
                                    FiscalizationTerminalKey,
                                    new Data.Common.ExternalDataItem(order.LastChangedTerminalId.ToString(), true),
                                    PluginContext.Operations.GetOrderById(order.Id),
                                    CredentialsHelper.GetCredentials());

                                PluginContext.Log.Info($"Обновили orderId {order.Id}" +
                                    $" LastChangedTerminalId  {PluginContext.Operations.GetOrderById(order.Id).LastChangedTerminalId}");
                            }
                        }
                        else
                        {
                            Thread.Sleep(1000);
                            TallaRel.FiscalExternalData.Add(externalDataItem);
                        }
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        PluginContext.Log.Info("Открыт заказ в режиме редактирования, пробуем сохранится информацию позже");
                        Thread.Sleep(1000);
                        TallaRel.FiscalExternalData.Add(externalDataItem);
                    }
                    catch (Exception ex)
                    {
                        // Other failures are logged, and the item is not retried.
                        ErrorLog.Write(ex);
                    }
                }
            });
        }

        /// <summary>
        /// Удаление служебки из заказов
        /// </summary>
        internal static void HandleNewOrders()
        {
            Task.Run(() =>
            {
                // Each id pulled from the queue has its "pay_order" external data deleted, after
                // the order is re-fetched by id.
                foreach (var id in TallaRel.NewOrderExternalData.GetConsumingEnumerable())
                {
                    try
                    {
                        PluginContext.Operations.DeleteOrderExternalData(
                                    "pay_order",
                                    PluginContext.Operations.GetOrderById(id),
                                    CredentialsHelper.GetCredentials());

                        PluginContext.Log.Info($"Удалили ExternalData для заказа {id}");
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        Thread.Sleep(1000);
                        TallaRel.NewOrderExternalData.Add(id);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Write(ex);
                    }
                }
            });
        }
    }
}
