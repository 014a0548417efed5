/*
 * Runs two background consumers over queues held by TallaRel, each handling one order id at a time
 * for as long as the queue yields items. HandleFiscalOrders stores the terminal that last changed
 * an order under the fiskalizationTerminal external data key. HandleNewOrders deletes an order's
 * pay_order external data. A busy order goes back on its queue after a one-second pause; it is
 * busy when it is on the current screen or the API reports it in use. Other errors are logged and
 * the item is dropped.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Exceptions;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.TallaRel
{
    public static class OrderPayHelper
    {
        private const string FiscalizationTerminalKey = "fiskalizationTerminal";

        internal static void HandleFiscalOrders()
        {
              
            Task.Run(() =>
            {
                foreach (var externalDataDto in TallaRel.FiscalExternalData.GetConsumingEnumerable())
                {
                    try
                    {
                        var screenCurrent = TallaRel.CurrentScreen as IScreenWithOrder;
                        // The order is changed only when it is not the one on the current screen;
                        // otherwise control falls through to the re-queue below, so the update
                        // waits until the screen shows a different order.
                        if (screenCurrent?.Order?.Id != externalDataDto.OrderId)
                        {
                            var order = PluginContext.Operations.GetOrderById(externalDataDto.OrderId);
                            // Closed and deleted orders are dropped without writing anything.
                            if (order.CloseTime != null)
                            {
                                PluginContext.Log.Info("Заказ закрыт");
                                continue;
                            }
                            if (order.Status == OrderStatus.Deleted)
                            {
                                PluginContext.Log.Info("Заказ удален");
                                continue;

                            }
                            var checkTerminal = order.TryGetOrderExternalDataByKey(FiscalizationTerminalKey);
                            // The key is written only once; an order that already has it is left
                            // as is, and the item is consumed. The order is fetched again for the
                            // write and again for the log line.
                            if (checkTerminal == null) {
                                PluginContext.Operations.AddOrderExternalData(FiscalizationTerminalKey, new ExternalDataItem(order.LastChangedTerminalId.ToString(), true), PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                                PluginContext.Log.Info(string.Format("Обновили orderId {0} LastChangedTerminalId  {1}", order.Id, PluginContext.Operations.GetOrderById(order.Id).LastChangedTerminalId));
                                }
                            continue;

                        }
                        // Re-adding puts the item behind any others in the queue being consumed.
                        // The one-second sleep keeps the loop from spinning on an order that stays
                        // on screen.
                        Thread.Sleep(1000);
                        TallaRel.FiscalExternalData.Add(externalDataDto);
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        PluginContext.Log.Info($"Открыт заказ в режиме редактирования, пробуем сохранится информацию позже");
                        Thread.Sleep(1000);
                        TallaRel.FiscalExternalData.Add(externalDataDto);
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }
                }
            });
                

        }
        internal static void HandleNewOrders()
        {
            Task.Run(() => {
                foreach (var orderId in TallaRel.NewOrderExternalData.GetConsumingEnumerable())
                {
                    try
                    {
                        var order = PluginContext.Operations.GetOrderById(orderId);
                        // The deletion runs for each id taken from the queue, without checking
                        // whether the order has that key.
                        PluginContext.Operations.DeleteOrderExternalData("pay_order", order, CredentialsHelper.GetCredentials());
                        PluginContext.Log.Info(string.Format("Удалили ExternalData для заказа {0}", orderId));
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        // The same retry as for fiscal orders: the id goes back on the queue after
                        // a second, with no limit on attempts.
                        Thread.Sleep(1000);
                        TallaRel.NewOrderExternalData.Add(orderId);
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }
                }
            });
        }
    }
}
