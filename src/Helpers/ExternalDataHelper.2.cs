/*
 * Records which orders were split off from or created from which other orders. Each order's
 * ExternalData is kept as JSON on the order and in the shared TallaRel.OrderExternalData
 * dictionary. Writers change one field of an order's record and update both copies, and adding a
 * child also stamps the parent id onto the child. Lookups walk the dictionary to find parents,
 * pick a child order that matches an incoming payment body, and turn a failure into the list of
 * orders the failed one was divided into.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.TallaRel.Properties;
using System;
using System.Linq;
using Brarovo.Front.Api.TallaRel.Models;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Extensions;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// Keeps parent, child and split links between orders in each order's external data under
    /// TallaRel.externalKeyData, and mirrors them in TallaRel.OrderExternalData. Parent and child
    /// lookups below read only that in-memory mirror, so links stored on an order without updating
    /// it are not seen.
    /// </summary>
    public static class ExternalDataHelper
    {
        /// <summary>
        /// Stores the given record on the split order as it stands, without merging it with any
        /// record the order already has, and puts the same object in the dictionary so that lookups
        /// see the parent link.
        /// </summary>
        public static void SaveExternalDataToSplittedOrders(ExternalData splitExternalData, Guid orderId)
        {
            PluginContext.Log.Info($"Обновляем в externalData для сплитового заказа {orderId}, родительский заказ {splitExternalData.MainOrderId}");
            var order = PluginContext.Operations.GetOrderById(orderId);
            PluginContext.Operations.AddOrderExternalData(TallaRel.externalKeyData,
                new ExternalDataItem(JsonConvert.SerializeObject(splitExternalData), true),
                order,
                CredentialsHelper.GetCredentials());

            // The stored value is read back only so that the log line below shows the parent id
            // that actually landed on the order.
            var res = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(orderId), TallaRel.externalKeyData);
            TallaRel.OrderExternalData[order.Id] = splitExternalData;
            PluginContext.Log.Info($"ПОЛУЧИЛОСЬ в externalData для заказа {orderId}, добавлен родительский {string.Join(",", JsonConvert.DeserializeObject<ExternalData>(res).MainOrderId)}");
        }       

        /// <summary>
        /// Changes only the dictionary and writes nothing to the order. A null string starts from
        /// an empty record; otherwise the ids are appended to the parsed SplittedOrdersIds, so
        /// calling twice with the same orders lists them twice.
        /// </summary>
        public static void SaveExternalData(IOrder order, string externalDataAsString, IReadOnlyList<IOrder> orders)
        {

            var externalData = externalDataAsString == null ? new ExternalData() : JsonConvert.DeserializeObject<ExternalData>(externalDataAsString);
            externalData.SplittedOrdersIds.AddRange(orders.Select(a => a.Id).ToList());
            PluginContext.Log.Info($"ПОЛУЧИЛОСЬ в externalData для заказа {order.Id}, созданные на его основании  заказы {string.Join(",", externalData.SplittedOrdersIds)}");
            TallaRel.OrderExternalData[order.Id] = externalData;
        }

        public static void SaveExternalData(Guid order_id, IOrder order, IOrder dest_order)
        {
            // With multi_entity_enabled off the method does nothing, so neither the parent nor the
            // child gets a link.
            if (Settings.Default.multi_entity_enabled)
            {
                // The order is fetched again by id so that the read-modify-write starts from its
                // current stored record and keeps children added by earlier calls.
                var chkOrder = PluginContext.Operations.GetOrderById(order.Id);
                var externalDataAsString = PluginContext.Operations.TryGetOrderExternalDataByKey(chkOrder, TallaRel.externalKeyData);
                var externalData = externalDataAsString == null ? new ExternalData() : JsonConvert.DeserializeObject<ExternalData>(externalDataAsString);
                externalData.ChildOrders.Add(dest_order.Id);
                PluginContext.Operations.AddOrderExternalData(TallaRel.externalKeyData,
                    new ExternalDataItem(JsonConvert.SerializeObject(externalData), true),
                    chkOrder,
                    CredentialsHelper.GetCredentials());

                var res = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(order.Id), TallaRel.externalKeyData);
                PluginContext.Log.Info($"ПОЛУЧИЛОСЬ в externalData для заказа {order.Id}, созданные на его основании  заказы {string.Join(",", JsonConvert.DeserializeObject<ExternalData>(res).ChildOrders)}");
                PluginContext.Log.Info($"Обновляем в externalData для заказа {order.Id}, созданные на его основании  заказы {string.Join(",", externalData.ChildOrders)}");
                TallaRel.OrderExternalData[order.Id] = externalData;
                // Runs after the parent is saved and completes a two-way link: the parent lists
                // the child in ChildOrders, and the child's MainOrderId points back to the parent.
                AddMainOrderIdToChild(dest_order, order.Id);
            }
        }

        /// <summary>
        /// Keeps the child's stored fields, such as its split ids, but overwrites any earlier
        /// MainOrderId with parentId.
        /// </summary>
        public static void AddMainOrderIdToChild(IOrder order, Guid parentId)
        {
            var chkOrder = PluginContext.Operations.GetOrderById(order.Id);
            var externalDataAsString = PluginContext.Operations.TryGetOrderExternalDataByKey(chkOrder, TallaRel.externalKeyData);
            var externalData = externalDataAsString == null ? new ExternalData() : JsonConvert.DeserializeObject<ExternalData>(externalDataAsString);
            PluginContext.Log.Info($"Сохранем в externalData для дочернего заказа {order.Id}, идентификатор родительского заказа {parentId}");
            externalData.MainOrderId = parentId;

            PluginContext.Operations.AddOrderExternalData(TallaRel.externalKeyData,
                new ExternalDataItem(JsonConvert.SerializeObject(externalData), true),
                chkOrder,
                CredentialsHelper.GetCredentials());
            TallaRel.OrderExternalData[order.Id] = externalData;
            var res = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(order.Id), TallaRel.externalKeyData);
            PluginContext.Log.Info($"ПОЛУЧИЛОСЬ в externalData для дочернего заказа {order.Id}, созданного от  заказа {JsonConvert.DeserializeObject<ExternalData>(res).MainOrderId}");
            PluginContext.Log.Info($"Дальше работаем с созданным заказом {order.Id}");
        }

        /// <summary>
        /// Starts from the order's own MainOrderId when the dictionary holds one and climbs from
        /// there through GetParent. The direct parent is returned only when nothing higher is
        /// found. Without a usable own record, it searches the other records' lists for orderId.
        /// </summary>
        public static Guid? GetParentId(Guid orderId)
        {
            if (TallaRel.OrderExternalData.TryGetValue(orderId, out ExternalData result))
            {
                if (result != null)
                {
                    if (result.MainOrderId != default(Guid))
                    {
                        PluginContext.Log.Info($"Нашли для {orderId} родителя {result.MainOrderId}");

                        // Example: B has MainOrderId A. If no record lists A, GetParent returns
                        // null and the answer is A; if a record lists A and has a MainOrderId,
                        // that value wins.
                        var ancestorId = GetParent(result.MainOrderId);
                        if (ancestorId.HasValue)
                        {
                            return ancestorId;
                        }

                        return result.MainOrderId;
                    }
                }
            }

            return GetParent(orderId);
        }

        /// <summary>
        /// Takes the first record whose split or child list contains orderId and uses that record's
        /// MainOrderId, not its key, so a listing record without its own parent gives null. It
        /// climbs at most one more level and does not recurse.
        /// </summary>
        private static Guid? GetParent(Guid orderId)
        {
            var orderExternalData = TallaRel.OrderExternalData.FirstOrDefault(kvp =>
                kvp.Value.SplittedOrdersIds.Contains(orderId) ||
                kvp.Value.ChildOrders.Contains(orderId));

            // FirstOrDefault yields the default pair (empty key, null value) when nothing matches,
            // so comparing against that pair separates "not found" from a real entry.
            if (!orderExternalData.Equals(default(KeyValuePair<Guid, ExternalData>)))
            {
                var parentId = orderExternalData.Value.MainOrderId;
                if (parentId == default(Guid))
                {
                    return null;
                }
                PluginContext.Log.Info($"Нашли для {orderId} родителя {parentId}");
                // Example: X lists A in SplittedOrdersIds and has MainOrderId R, and Y lists R
                // with MainOrderId Q. GetParent(A) then returns Q; without Y, or if Y's
                // MainOrderId is empty, it returns R.
                var parentEntry = TallaRel.OrderExternalData.FirstOrDefault(kvp =>
                    kvp.Value.SplittedOrdersIds.Contains(parentId) || kvp.Value.ChildOrders.Contains(parentId));
                if (!parentEntry.Equals(default(KeyValuePair<Guid, ExternalData>)) && parentEntry.Value?.MainOrderId != Guid.Empty)
                {
                    PluginContext.Log.Info($"Нашли для РОДИТЕЛЯ {parentId} родиителя {orderExternalData.Value?.MainOrderId}");
                    return parentEntry.Value?.MainOrderId ?? parentId;
                }
                return parentId;
                
            }

            return null;
        }

        /// <summary>
        /// Tries the child ids of orderId in list order and returns the first order that CheckOrder
        /// accepts, or null.
        /// </summary>
        public static IOrder GetChildOrder(Guid orderId, Models.Body data)
        {
            if (TallaRel.OrderExternalData.TryGetValue(orderId, out var externalData))
            {
                foreach (var childOrderId in externalData.ChildOrders)
                {
                    PluginContext.Log.Info("Ищем дочерние заказы");
                    var childOrder = PluginContext.Operations.TryGetOrderById(childOrderId);
                    // A child that can't be loaded is replaced by the split orders of the record
                    // whose MainOrderId is that child. If none of them match, the search returns
                    // null, and later children in the list are not tried.
                    if (childOrder == null)
                    {
                        var kvp = TallaRel.OrderExternalData.FirstOrDefault(pair => pair.Value.MainOrderId == childOrderId);
                        if (!kvp.Equals(default(KeyValuePair<Guid, ExternalData>)))
                        {
                            foreach (var o in kvp.Value.SplittedOrdersIds)
                            {
                                childOrder = PluginContext.Operations.TryGetOrderById(o);
                                if (childOrder == null) continue;
                                var order = CheckOrder(data, childOrder);
                                if (order != null)
                                {
                                    return order;
                                }
                            }
                        }

                        return null;
                    }
                    else
                    {
                        var order = CheckOrder(data, childOrder);
                        if (order != null)
                        {
                            return order;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Zero-amount body items are ignored. Every other item id must be among the order's items,
        /// and the remaining sum must match exactly.
        /// </summary>
        private static IOrder CheckOrder(Models.Body data, IOrder childOrder)
        {
            var invalidItemsId = data.items
                .Where(x => x.amount != 0 )
                .Where(x => !childOrder.Items.Any(o => o.Id == x.id))
                .Select(x => x.id).ToList();

            if (invalidItemsId.Any())
            {
                PluginContext.Log.Error($"Не найдены id: {string.Join(", ", invalidItemsId)} в заказе {childOrder.Id}");
                PluginContext.Log.Error("Не найдена часть оплачиваемого заказа");
                return null;
            }
            else
            {
                PluginContext.Log.Info($"{childOrder.Id} {childOrder.ResultSum} {childOrder.Status} ");
                var prepaySum = childOrder.Payments.Where(x => x.IsPrepay).Sum(x => x.Sum);
                var discountSum = childOrder.Payments.Where(x => x.IsProcessedAsDiscount).Sum(x => x.Sum);
                // Example: ResultSum 1000, bonus_to_apply 100, prepay payments 200 and discount
                // payments 50 leave 650, so the order is chosen only when data.sum is 650.
                if (childOrder.ResultSum - data.bonus_to_apply - prepaySum - discountSum == data.sum)
                {
                    PluginContext.Log.Info($"Отобрали {childOrder.Id} {childOrder.ResultSum} {childOrder.Status} ");
                    return childOrder;
                }
            }
            return null;
        }

        /// <summary>
        /// When nothing can be resolved, the original exception is rethrown, so the caller still
        /// sees the failure.
        /// </summary>
        public static List<Guid> HandleSplittedOrders(Guid? orderId, IOrder order, Exception ex)
        {
            if (!orderId.HasValue && order == null)
            {
                throw ex;
            }

            var orderIds = new List<Guid>();
            try
            {
                // Collects every record that names orderId as its parent; the check below only
                // logs the split ids stored on orderId itself.
                var kvps = TallaRel.OrderExternalData.Where(kvp => kvp.Value?.MainOrderId == orderId).ToList();
                if (orderId.HasValue && TallaRel.OrderExternalData.TryGetValue(orderId.Value, out var extData))
                {
                    PluginContext.Log.Info($"Заказ {orderId} был разбит ранее на {string.Join(",", extData.SplittedOrdersIds)}");
                }
                foreach (var kvp in kvps)
                {
                    // Ids are gathered only when order is null; when an order is supplied, the
                    // list stays empty and ex is thrown.
                    if (!kvp.Equals(default(KeyValuePair<Guid, ExternalData>)) && order == null)
                    {
                        PluginContext.Log.Info($"Заказ {orderId} имеет дочерний заказ {kvp.Key}");
                        var splittedOrdersIds = kvp.Value.SplittedOrdersIds;
                        // Example: C1 (parent P, split into S1 and S2) and C2 (parent P, no
                        // splits) give S1, S2 and C2 for orderId P.
                        if (splittedOrdersIds.Count > 0)
                        {
                            orderIds.AddRange(splittedOrdersIds);
                            PluginContext.Log.Info($"Заказ {orderId} был разбит ранее на {string.Join(",", splittedOrdersIds)}");
                        }
                        else
                        {
                            orderIds.Add(kvp.Key);
                        }
                    }
                }
                if (orderIds.Any())
                {
                    return orderIds;
                }
                else
                {
                    throw ex;
                }
            }
            catch (Exception exeption)
            {
                // The catch also receives the ex thrown just above, so every failure leaving the
                // try is logged before it is rethrown unchanged.
                PluginContext.Log.Info(exeption.Message);
                throw;
            }
        }
    }
}
