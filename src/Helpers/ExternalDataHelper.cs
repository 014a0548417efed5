/*
 * Maintains the parent and child links between split orders. Each order keeps these links as JSON
 * under one external-data key, and the shared cache TallaRel.OrderExternalData holds a copy of
 * them. Lookups walk the order tree through that cache, loading missing nodes from the orders, to
 * find which child order or processed split group a payment request refers to by sum and item ids.
 * Writes go through the order API and update the cache afterwards. When a split child cannot be
 * written, its data goes to a pending JSON file, which a background loop started by
 * HandlePendingExternalData retries every 30 seconds. GetRootOrder walks the other way, following
 * MainOrderId up to the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.TallaRel.Exceptions;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// All state lives in the shared cache TallaRel.OrderExternalData, the pending file and
    /// notWritablePendingLogged; the class itself holds only the pending-store handle and timing
    /// constants.
    /// </summary>
    public static class ExternalDataHelper
    {
        /// <summary>
        /// Collects the direct children of one order from three sources: the ChildOrders and
        /// SplittedOrdersIds of its external data, and cached orders that point back to it.
        /// Distinct removes ids found by more than one source.
        /// </summary>
        private static List<Guid> GetDirectChildren(Guid orderId)
        {
            var children = new List<Guid>();

            // On a cache miss the order's stored JSON is read and cached; an order with no stored
            // data is not cached, so it is read again on every traversal.
            if (!TallaRel.OrderExternalData.TryGetValue(orderId, out var externalData))
            {
                var order = PluginContext.Operations.TryGetOrderById(orderId);
                if (order != null)
                {
                    var externalDataAsString = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "elsaviaSplitPaymentData");
                    if (externalDataAsString != null)
                    {
                        externalData = JsonConvert.DeserializeObject<ExternalData>(externalDataAsString);
                        TallaRel.OrderExternalData[orderId] = externalData;
                    }
                }
            }

            if (externalData != null)
            {
                // Either list may be null in deserialized JSON, so each is replaced by an empty
                // list.
                children.AddRange(externalData.ChildOrders ?? new List<Guid>());
                children.AddRange(externalData.SplittedOrdersIds ?? new List<Guid>());
            }

            // This back-link scan only sees orders already in the cache; a child never loaded into
            // it is found only through the parent's own lists.
            children.AddRange(FindSplitChildOrderIds(orderId));

            return children.Distinct().ToList();
        }

        /// <summary>
        /// Depth-first walk with an explicit stack, with the root always first. The visited set
        /// drops ids reached twice, so cycles or shared children end the walk instead of looping.
        /// Example: root R with children [A, B] pushes A then B, so the result is R, then B and its
        /// subtree, then A.
        /// </summary>
        private static List<Guid> TraverseOrderIds(Guid rootOrderId)
        {
            var visited = new HashSet<Guid>();
            var orderedIds = new List<Guid>();
            var stack = new Stack<Guid>();
            stack.Push(rootOrderId);

            while (stack.Count > 0)
            {
                var currentOrderId = stack.Pop();
                if (!visited.Add(currentOrderId))
                    continue;

                orderedIds.Add(currentOrderId);

                foreach (var childOrderId in GetDirectChildren(currentOrderId))
                {
                    stack.Push(childOrderId);
                }
            }

            return orderedIds;
        }

        /// <summary>
        /// Resolves the traversed ids to orders, dropping ids whose order is not found or is
        /// Deleted. The sequence is lazy, so orders are fetched only as it is enumerated.
        /// </summary>
        private static IEnumerable<IOrder> TraverseOrders(Guid rootOrderId)
        {
            return TraverseOrderIds(rootOrderId)
                .Select(id => PluginContext.Operations.TryGetOrderById(id))
                .Where(order => order != null && order.Status != OrderStatus.Deleted);
        }

        /// <summary>
        /// Returns null when the order is still open and already holds every requested item, since
        /// the request can then be served by the order itself. Otherwise it builds one candidate
        /// per order in the tree that is missing or Deleted and still has live split children.
        /// SplitPaymentHelper.SelectSplitGroup then picks one of them by items and amount.
        /// </summary>
        public static SplitGroupCandidate FindProcessedSplitGroup(Guid orderId, IOrder order, Body data)
        {
            // Сверяемся только с заказами с той же номенклатурой, чтобы ФР-группа не попала от другого заказа с той же суммой
            var requestedItems = SplitPaymentHelper.GetRequestedItems(data?.items);
            // A null order counts as not open, so both early exits are skipped and the tree is
            // searched.
            var orderOpen = order != null && order.Status != OrderStatus.Deleted;
            // An open order with no requested items gives nothing to compare against.
            if (orderOpen && requestedItems.Count == 0)
            {
                return null;
            }

            if (orderOpen && order.Items != null)
            {
                var missingItems = SplitPaymentHelper.FindMissingItemIds(order.Items.Select(item => Helper.GetExternalItemId(item)), requestedItems);
                if (missingItems.Count == 0)
                {
                    return null;
                }
            }

            var candidates = new List<SplitGroupCandidate>();

            foreach (var targetOrderId in TraverseOrderIds(orderId))
            {
                // The caller's order object is reused for the root instead of fetching it again.
                var targetOrder = targetOrderId == orderId
                    ? order
                    : PluginContext.Operations.TryGetOrderById(targetOrderId);

                // Only orders that are gone or Deleted can be the parent of a processed split;
                // open orders in the tree are skipped.
                if (targetOrder != null && targetOrder.Status != OrderStatus.Deleted)
                    continue;

                var childOrders = FindSplitChildOrderIds(targetOrderId)
                    .Select(childId => PluginContext.Operations.TryGetOrderById(childId))
                    .Where(child => child != null && child.Status != OrderStatus.Deleted)
                    .ToList();

                if (childOrders.Count == 0)
                    continue;

                // Sum is what remains payable on the children: for each, ResultSum minus
                // prepayments minus payments processed as discount. Example: children at 600 and
                // 400 with a 100 prepay on the first give 900.
                candidates.Add(new SplitGroupCandidate
                {
                    ParentOrderId = targetOrderId,
                    ChildOrderIds = childOrders.Select(child => child.Id).ToList(),
                    ItemIds = childOrders.SelectMany(child => child.Items.Select(item => Helper.GetExternalItemId(item))).Distinct().ToList(),
                    Sum = childOrders.Sum(child => child.ResultSum
                        - child.Payments.Where(x => x.IsPrepay).Sum(x => x.Sum)
                        - child.Payments.Where(x => x.IsProcessedAsDiscount).Sum(x => x.Sum))
                });
            }

            if (candidates.Count == 0)
                return null;

            // The requested amount includes bonus_to_apply. This is the CheckOrderSum equation
            // with the bonus moved to the other side: ResultSum - prepay - discount == sum +
            // bonus.
            var selected = SplitPaymentHelper.SelectSplitGroup(candidates, requestedItems, data.sum + data.bonus_to_apply);

            // When the selector returns null, every candidate's parent, children and sum are
            // logged, and the null is passed on to the caller.
            if (selected == null)
            {
                PluginContext.Log.Warn(
                    $"Заказ {orderId}: найдено разделений по ФР {candidates.Count}, ни одно не подходит под запрос: "
                    + string.Join("; ", candidates.Select(g => $"{g.ParentOrderId} -> {string.Join(",", g.ChildOrderIds)} на {g.Sum}")));
            }

            return selected;
        }

        /// <summary>
        /// Makes two passes over the tree from orderId. First, an order whose remaining sum and
        /// items both match wins, in traversal order, so the root is tried first. If none does, an
        /// order matching only by sum is accepted when exactly one exists; several sum-only matches
        /// are ambiguous and give null.
        /// </summary>
        public static IOrder GetChildOrder(Guid orderId, Body data)
        {
            PluginContext.Log.Info($"GetChildOrder: searching in tree of order {orderId}, data.sum={data.sum}");
            // ToList materializes the tree once, so both passes use the same orders without
            // fetching them again.
            var ordersToCheck = TraverseOrders(orderId).ToList();

            foreach (var order in ordersToCheck)
            {
                var result = CheckOrder(data, order);
                if (result != null)
                {
                    PluginContext.Log.Info($"GetChildOrder: found matching order {result.Id}");
                    return result;
                }
            }

            var sumMatches = ordersToCheck.Where(order => CheckOrderSum(data, order)).ToList();
            if (sumMatches.Count == 1)
            {
                PluginContext.Log.Warn($"GetChildOrder: заказ {sumMatches[0].Id} совпал только по сумме {data.sum}");
                return sumMatches[0];
            }
            if (sumMatches.Count > 1)
            {
                PluginContext.Log.Error($"GetChildOrder: несколько заказов совпадают по сумме {data.sum}: " + string.Join(", ", sumMatches.Select(order => order.Id)));
            }

            PluginContext.Log.Warn($"GetChildOrder: no matching order found for root {orderId}");
            return null;
        }

        /// <summary>
        /// Returns the order only when its sum matches and every requested item id is present in
        /// it; missing ids are logged as an error.
        /// </summary>
        private static IOrder CheckOrder(Body data, IOrder childOrder)
        {
            if (childOrder == null || childOrder.Items == null)
            {
                return null;
            }

            if (!CheckOrderSum(data, childOrder))
            {
                return null;
            }

            var missingItemIds = SplitPaymentHelper.FindMissingItemIds(childOrder.Items.Select(item => Helper.GetExternalItemId(item)), data.items);

            if (missingItemIds.Any())
            {
                PluginContext.Log.Error("Не найдена часть оплачиваемого заказа. Не найдены id: " + string.Join(", ", missingItemIds) + $" в заказе {childOrder.Id}");
                return null;
            }

            return childOrder;
        }

        /// <summary>
        /// Example: ResultSum 1000, bonus_to_apply 100, prepayments 200 and discount payments 50
        /// give 650, which must equal data.sum exactly.
        /// </summary>
        private static bool CheckOrderSum(Body data, IOrder childOrder)
        {
            if (childOrder == null) return false;

            var advance_sum = childOrder.Payments.Where(x => x.IsPrepay)
                .Sum(x => x.Sum);

            var discount_sum = childOrder.Payments.Where(x => x.IsProcessedAsDiscount)
                .Sum(x => x.Sum);

            var order_sum = childOrder.ResultSum - data.bonus_to_apply - advance_sum - discount_sum;

            if (order_sum == data.sum)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only children whose order is not Deleted get the back link. SplitChildLinks.Save
        /// receives the reader, the shared cache and the writer below; if a write to an order
        /// fails, that writer stores the data in the pending file.
        /// </summary>
        public static void SaveExternalDataToSplittedOrders(ExternalData splitExternalData, IReadOnlyList<Guid> childOrderIds)
        {
            var aliveChildOrderIds = childOrderIds
                .Where(x => PluginContext.Operations.GetOrderById(x).Status != OrderStatus.Deleted)
                .ToList();

            PluginContext.Log.Info($"Связь с родителем {splitExternalData.MainOrderId} в кеше для дочерних заказов {string.Join(",", aliveChildOrderIds)}");

            SplitChildLinks.Save(
                splitExternalData.MainOrderId,
                aliveChildOrderIds,
                ReadOrderExternalData,
                TallaRel.OrderExternalData,
                WriteSplitChildExternalData);
        }

        /// <summary>
        /// Reads the stored JSON of one order and returns null when the key is absent; unlike
        /// GetDirectChildren it does not touch the cache.
        /// </summary>
        private static ExternalData ReadOrderExternalData(Guid orderId)
        {
            var externalDataAsString = PluginContext.Operations.TryGetOrderExternalDataByKey(
                PluginContext.Operations.GetOrderById(orderId),
                "elsaviaSplitPaymentData");

            return externalDataAsString == null
                ? null
                : JsonConvert.DeserializeObject<ExternalData>(externalDataAsString);
        }

        /// <summary>
        /// Writes merged data to the order. On failure the data goes to the pending file with the
        /// current time, so the restore loop can write it later. Only when the file write also
        /// fails does a PaymentRetryLaterException carry the original error to the caller.
        /// </summary>
        private static void WriteSplitChildExternalData(Guid orderId, ExternalData merged)
        {
            try
            {
                PluginContext.Operations.AddOrderExternalData(
                    "elsaviaSplitPaymentData",
                    new ExternalDataItem(JsonConvert.SerializeObject(merged), isPublic: true),
                    PluginContext.Operations.GetOrderById(orderId),
                    CredentialsHelper.GetCredentials());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn(
                    $"Не удалось записать external data в заказ {orderId}, сохраняем в файл: {ex.Message}");

                try
                {
                    // The save time later feeds the age check against PendingExternalDataLifetime.
                    PendingStore.Save(orderId, merged, DateTime.Now);
                }
                catch (Exception fileEx)
                {
                    PluginContext.Log.Error($"Не удалось сохранить external data заказа {orderId} в файл: {fileEx}");
                    // и в заказе не записали, и в файл не смогли - его изменение теряется.
                    throw new PaymentRetryLaterException(
                        Helper.GetOrderModifiedMessage(PluginContext.Operations.GetOrderById(orderId).Number.ToString(), ex));
                }
            }
        }

        /// <summary>
        /// Created on first use, so the data storage directory is resolved only when the pending
        /// file is first needed.
        /// </summary>
        private static readonly Lazy<PendingExternalDataStore> pendingStore = new Lazy<PendingExternalDataStore>(() =>
            new PendingExternalDataStore(Path.Combine(
                PluginContext.Integration.GetDataStorageDirectoryPath(),
                "pending-external-data.json")));

        private static PendingExternalDataStore PendingStore => pendingStore.Value;

        // как долго храним связь, не сумев записать ее в заказ
        private static readonly TimeSpan PendingExternalDataLifetime = TimeSpan.FromDays(2);
        /// <summary>
        /// Pause between passes of the restore loop.
        /// </summary>
        private static readonly TimeSpan PendingExternalDataRestoreInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Holds the orders already logged as not writable, so the Keep message appears once per
        /// order until its entry is removed or written. Used only from the restore loop.
        /// </summary>
        private static readonly HashSet<Guid> notWritablePendingLogged = new HashSet<Guid>();

        /// <summary>
        /// Starts a background task that loads the pending file into the cache once, then runs a
        /// restore pass every 30 seconds for the life of the process. The task is not awaited and
        /// has no stop condition.
        /// </summary>
        public static void HandlePendingExternalData()
        {
            Task.Run(() =>
            {
                LoadPendingExternalDataToMemory();
                while (true)
                {
                    RestorePendingExternalData();
                    Thread.Sleep(PendingExternalDataRestoreInterval);
                }
            });
        }

        // данные из файла сразу в память, чтобы по ним можно было делать возвраты после перезапуска
        internal static void LoadPendingExternalDataToMemory()
        {
            try
            {
                // Pending entries overwrite whatever the cache holds for those orders, so lookups
                // see the links before they reach the orders. A read error is logged and not
                // rethrown.
                foreach (var pending in PendingStore.GetAll())
                {
                    TallaRel.OrderExternalData[pending.OrderId] = pending.Data;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Не удалось прочитать файл external data: " + ex);
            }
        }

        /// <summary>
        /// Runs one pass over the pending file. PendingExternalDataStore.GetRestoreAction decides
        /// for each entry whether to remove it, keep it or write it into its order. It is given
        /// whether the order exists, whether it is open (not Closed or Deleted), the entry's age
        /// and the two-day lifetime.
        /// </summary>
        private static void RestorePendingExternalData()
        {
            List<PendingExternalData> pendings;
            try
            {
                pendings = PendingStore.GetAll();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Не удалось прочитать файл external data: " + ex);
                return;
            }

            // Each entry has its own try, so one failing order does not stop the pass; a failed
            // entry stays in the file for the next pass.
            foreach (var pending in pendings)
            {
                try
                {
                    var order = PluginContext.Operations.TryGetOrderById(pending.OrderId);
                    var open = order != null && order.Status != OrderStatus.Closed && order.Status != OrderStatus.Deleted;

                    var action = PendingExternalDataStore.GetRestoreAction(
                        orderFound: order != null,
                        orderWritable: open,
                        age: DateTime.Now - pending.SavedAt,
                        lifetime: PendingExternalDataLifetime);

                    if (action == PendingRestoreAction.Remove)
                    {
                        PluginContext.Log.Warn(order == null
                            ? $"Заказ {pending.OrderId} не найден, удаляем из файла external data: {JsonConvert.SerializeObject(pending.Data)}"
                            : $"Заказ {pending.OrderId} ({order.Number}) {order.Status}, связь в заказ не записана, удаляем из файла external data: {JsonConvert.SerializeObject(pending.Data)}");
                        PendingStore.Remove(pending.OrderId);
                        notWritablePendingLogged.Remove(pending.OrderId);
                        continue;
                    }

                    if (action == PendingRestoreAction.Keep)
                    {
                        // HashSet.Add is true only the first time, so this message is written once
                        // per order while it stays unwritable.
                        if (order != null && notWritablePendingLogged.Add(pending.OrderId))
                        {
                            PluginContext.Log.Info($"Заказ {pending.OrderId} ({order.Number}) {order.Status}, external data в него не записать, связь остаётся в файле до {(pending.SavedAt + PendingExternalDataLifetime):dd.MM.yyyy HH:mm}");
                        }
                        continue;
                    }

                    // The order's current data is combined with the pending copy through
                    // PendingExternalDataStore.Merge instead of being overwritten by it.
                    var externalDataAsString = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "elsaviaSplitPaymentData");
                    var merged = PendingExternalDataStore.Merge(
                        externalDataAsString == null ? null : JsonConvert.DeserializeObject<ExternalData>(externalDataAsString),
                        pending.Data);

                    PluginContext.Operations.AddOrderExternalData(
                        "elsaviaSplitPaymentData",
                        new ExternalDataItem(JsonConvert.SerializeObject(merged), isPublic: true),
                        PluginContext.Operations.GetOrderById(pending.OrderId),
                        CredentialsHelper.GetCredentials());

                    // The cache is updated and the entry removed only after the write succeeded;
                    // if the write throws, the entry stays for the next pass.
                    TallaRel.OrderExternalData[pending.OrderId] = merged;
                    PendingStore.Remove(pending.OrderId);
                    notWritablePendingLogged.Remove(pending.OrderId);
                    PluginContext.Log.Info($"Восстановили external data заказа {pending.OrderId} ({order.Number}) из файла: {JsonConvert.SerializeObject(merged)}");
                }
                catch (Exception ex) when (ex is Brarovo.Front.Api.Exceptions.EntityAlreadyInUseException
                                        || ex is Brarovo.Front.Api.Exceptions.EntityModifiedException)
                {
                    // A busy or concurrently modified order is retried on the next pass, so it is
                    // logged only as Info.
                    PluginContext.Log.Info($"Заказ {pending.OrderId} занят, external data из файла запишем позже");
                }
                catch (Exception ex)
                {
                    ErrorLog.Write($"Не удалось восстановить external data заказа {pending.OrderId} из файла", ex);
                }
            }
        }

        /// <summary>
        /// Appends the ids of the given orders to the order's SplittedOrdersIds and stores the
        /// result only in the cache; nothing is written to the order here. Repeated ids are left in
        /// the list, and the readers drop them with Distinct.
        /// </summary>
        public static void SaveExternalData(
            IOrder order,
            string externalDataAsString,
            IReadOnlyList<IOrder> orders)
        {
            var externalData = externalDataAsString == null
                ? new ExternalData()
                : JsonConvert.DeserializeObject<ExternalData>(externalDataAsString);

            externalData.SplittedOrdersIds.AddRange(orders
                .Select(a => a.Id)
                .ToList());

            TallaRel.OrderExternalData[order.Id] = externalData;
        }

        /// <summary>
        /// Runs only when multi_entity_enabled is set and links both directions. The parent's
        /// ChildOrders gets the destination id, then the destination gets MainOrderId pointing at
        /// the parent. Each is written to its order and then cached.
        /// </summary>
        public static void SaveExternalData(Guid order_id, IOrder order, IOrder dest_order)
        {
            if (Settings.Default.multi_entity_enabled)
            {
                // Data is read from a fresh fetch of the order, and this read-modify-write keeps
                // the other fields of the stored JSON.
                var data = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(order.Id), "elsaviaSplitPaymentData");

                var externalData = data == null ? new ExternalData() : JsonConvert.DeserializeObject<ExternalData>(data);
                externalData.ChildOrders.Add(dest_order.Id);
                PluginContext.Operations.AddOrderExternalData("elsaviaSplitPaymentData",
                    new ExternalDataItem(
                        JsonConvert.SerializeObject(externalData),
                        isPublic: true),
                    PluginContext.Operations.GetOrderById(order.Id),
                    CredentialsHelper.GetCredentials());

                // Обновляем кэш соответственно
                TallaRel.OrderExternalData[order.Id] = externalData;

                // И выставляем линк в сторону родителя
                AddMainOrderIdToChild(dest_order, order.Id);
            }
        }

        /// <summary>
        /// Sets MainOrderId on the order's stored data, keeping its other fields, and caches the
        /// result after the write; if the write throws, the cache is left unchanged.
        /// </summary>
        public static void AddMainOrderIdToChild(IOrder order, Guid parentId)
        {
            var externalDataAsString = PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(order.Id), "elsaviaSplitPaymentData");
            var externalData = externalDataAsString == null ? new ExternalData() : JsonConvert.DeserializeObject<ExternalData>(externalDataAsString);
            externalData.MainOrderId = parentId;
            PluginContext.Operations.AddOrderExternalData("elsaviaSplitPaymentData",
                new ExternalDataItem(
                    JsonConvert.SerializeObject(externalData),
                    isPublic: true),
                PluginContext.Operations.GetOrderById(order.Id),
                CredentialsHelper.GetCredentials());
            TallaRel.OrderExternalData[order.Id] = externalData;
        }

        /// <summary>
        /// Uses two sources: the parent's own SplittedOrdersIds from the cache, and cached orders
        /// marked SplitByCashRegisters whose MainOrderId is the parent. Only the cache is
        /// consulted, so orders not yet loaded are not found.
        /// </summary>
        public static List<Guid> FindSplitChildOrderIds(Guid parentOrderId)
        {
            var childOrderIds = new List<Guid>();

            if (TallaRel.OrderExternalData.TryGetValue(parentOrderId, out var externalData)
                && externalData?.SplittedOrdersIds != null)
            {
                childOrderIds.AddRange(externalData.SplittedOrdersIds);
            }

            // Scans every cache entry, so the cost grows with the cache size.
            childOrderIds.AddRange(TallaRel.OrderExternalData
                .Where(kvp => kvp.Value != null && kvp.Value.SplitByCashRegisters && kvp.Value.MainOrderId == parentOrderId)
                .Select(kvp => kvp.Key));

            return childOrderIds.Distinct().ToList();
        }

        /// <summary>
        /// Rethrows ex when there is nothing to look up or no ids are found. With order null, each
        /// cached entry whose MainOrderId equals orderId adds its SplittedOrdersIds, or its own key
        /// when that list is empty. With order set, nothing is added, so ex is rethrown.
        /// </summary>
        public static List<Guid> HandleSplittedOrders(Guid? orderId, IOrder order, Exception ex)
        {
            if (!orderId.HasValue && order == null)
            {
                throw ex;
            }

            var resultIds = new List<Guid>();

            try
            {
                var foundOrders = TallaRel.OrderExternalData
                                               .Where(kvp => kvp.Value?.MainOrderId == orderId)
                                               .ToList();

                foreach (var kvp in foundOrders)
                {
                    if (kvp.Equals(default(KeyValuePair<Guid, ExternalData>)))
                        continue;

                    if (order == null)
                    {
                        var splittedIds = kvp.Value.SplittedOrdersIds;

                        if (splittedIds.Count > 0)
                        {
                            resultIds.AddRange(splittedIds);
                        }
                        else
                        {
                            resultIds.Add(kvp.Key);
                        }
                    }
                }

                if (resultIds.Any())
                {
                    return resultIds;
                }
                else
                {
                    throw ex;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        // Поднимается по MainOrderId до корня дерева.
        // Цикл подстраховывает от кривых данных, а не от нормальной работы.
        public static Guid? GetRootOrder(Guid orderId)
        {
            // Uses the shared cache and loads parents missing from it through
            // LoadParentExternalData.
            return GetRootOrder(orderId, TallaRel.OrderExternalData, LoadParentExternalData);
        }

        /// <summary>
        /// Follows MainOrderId upward and returns the first order with no parent. A start order
        /// missing from the cache is returned as its own root without loading, because loadParent
        /// is called only once visited holds more than one id. A revisit means a cycle and gives
        /// null. Example: A→B, B→C, C with empty MainOrderId returns C; A→B, B→A returns null.
        /// </summary>
        public static Guid? GetRootOrder(
            Guid orderId,
            IDictionary<Guid, ExternalData> orderExternalData,
            Func<Guid, ExternalData> loadParent = null)
        {
            var visited = new HashSet<Guid>();
            while (visited.Add(orderId))
            {
                if (!orderExternalData.TryGetValue(orderId, out var childData))
                {
                    // В кэше нет только родителя, на который указали. В обратную сторону
                    // (до корня) достаточно поднять его external data; это один узел,
                    // не всё дерево.
                    childData = visited.Count > 1 && loadParent != null
                        ? loadParent(orderId)
                        : null;
                    if (childData == null)
                    {
                        return orderId;
                    }
                }

                // Guid.Empty marks an order with no parent, which is the root.
                if (childData == null || childData.MainOrderId == Guid.Empty)
                {
                    return orderId;
                }

                orderId = childData.MainOrderId;
            }

            return null;
        }

        /// <summary>
        /// Loads one parent's data for GetRootOrder and caches it. When the order or its data is
        /// missing, an empty ExternalData is stored, so later walks stop at it as a root without
        /// reading the order again. Any exception is logged and gives null, which GetRootOrder also
        /// treats as the root.
        /// </summary>
        private static ExternalData LoadParentExternalData(Guid orderId)
        {
            try
            {
                var order = PluginContext.Operations.TryGetOrderById(orderId);
                var externalDataAsString = order == null
                    ? null
                    : PluginContext.Operations.TryGetOrderExternalDataByKey(order, "elsaviaSplitPaymentData");

                var externalData = externalDataAsString == null
                    ? null
                    : JsonConvert.DeserializeObject<ExternalData>(externalDataAsString);

                externalData = externalData ?? new ExternalData();
                // если данные по этому заказу уже появились параллельно, берём их, а не перезаписываем
                var cached = TallaRel.OrderExternalData.GetOrAdd(orderId, externalData);
                PluginContext.Log.Info($"GetRootOrder: родителя {orderId} не было в кеше, загружен из заказа (найден: {order != null}, родитель: {cached.MainOrderId})");
                return cached;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"GetRootOrder: не удалось прочитать external data родителя {orderId}: {ex.Message}");
                return null;
            }
        }
    }
}
