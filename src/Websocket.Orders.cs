using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.TallaRel.Clients;
using Brarovo.Front.Api.TallaRel.Enums;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;

namespace Brarovo.Front.Api.TallaRel
{
    public partial class Websocket
    {
        /// <summary>
        /// Every order of the till that stands on the table, in every status. The callers pick the
        /// statuses they answer with, so nothing else is filtered here.
        /// </summary>
        private List<IOrder> GetAllOrders(Guid? tableId)
        {
            return PluginContext.Operations.GetOrders()
                .Where(order => order.Tables.Any(table => table.Id == tableId))
                .ToList();
        }

        /// <summary>
        /// The order as the service reads it. pointOfSaleName is the register that pays the order,
        /// parentOrderId the order it was split from. Lines deleted on the till are left out unless
        /// includeDeletedItems is set, and classificators, when given, replace the ones found from
        /// the lines. loyalty stays null: GetOrderResultWithLoyalty fills it.
        /// </summary>
        private Models.Order ConvertToOrder(IOrder order, string pointOfSaleName = null, Guid? parentOrderId = null, bool includeDeletedItems = false, bool isBeingPaid = false, List<Classificator> classificators = null)
        {
            // isBeingPaid is true on the payment paths. The older code passed it so the loyalty
            // figures were calculated for an order being paid; no loyalty figure is calculated
            // here, so the conversion is the same either way.
            var orderPointOfSaleName = pointOfSaleName
                                       ?? PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale?.Name;
            var pointOfSaleInn = InnHelper.GetInn(orderPointOfSaleName);

            // Without a parent from the caller, the one recorded in the split links: the cache
            // first, else the order's own external data, which survives a restart.
            if (!parentOrderId.HasValue)
            {
                if (!TallaRel.OrderExternalData.TryGetValue(order.Id, out var externalData))
                {
                    var externalDataAsString = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "elsaviaSplitPaymentData");
                    externalData = externalDataAsString == null
                        ? null
                        : JsonConvert.DeserializeObject<ExternalData>(externalDataAsString);
                }

                if (externalData != null && externalData.MainOrderId != Guid.Empty)
                    parentOrderId = externalData.MainOrderId;
            }

            var items = new List<Item>();
            foreach (var item in order.Items.Where(x => includeDeletedItems || !x.Deleted))
            {
                // A compound line (two halves) is named after both components and priced at
                // their sum.
                string name;
                decimal price;
                IEnumerable<IOrderModifierItem> modifiers;
                if (item is IOrderCompoundItem compoundItem)
                {
                    var components = new[] { compoundItem.PrimaryComponent, compoundItem.SecondaryComponent }
                        .Where(x => x != null)
                        .ToList();
                    name = string.Join(" / ", components.Select(x => x.Product.Name));
                    price = components.Sum(x => x.Price);
                    modifiers = components.SelectMany(x => x.Modifiers).Concat(compoundItem.CommonModifiers);
                }
                else
                {
                    var productItem = item as IOrderProductItem;
                    name = productItem?.Product.Name;
                    price = productItem?.Price ?? 0;
                    modifiers = productItem?.AssignedModifiers ?? Enumerable.Empty<IOrderModifierItem>();
                }

                // A modifier's amount is per unit of the line, so the line's amount multiplies it.
                var itemModifiers = modifiers.Select(x => new Modifier
                {
                    id = x.Id.ToString(),
                    name = x.Product.Name,
                    quantity = x.Amount * item.Amount,
                    base_price = x.Price,
                    price = x.Price,
                    result_sum = x.Price * x.Amount * item.Amount
                }).ToList();

                items.Add(new Item
                {
                    id = Helper.GetExternalItemId(item).ToString(),
                    name = name,
                    quantity = item.Amount,
                    base_price = price,
                    price = price,
                    result_sum = item.ResultSum,
                    // What the line costs at list prices, modifiers included, less what it costs.
                    discount = price * item.Amount + itemModifiers.Sum(x => x.result_sum) - item.ResultSum,
                    // A register named by the caller is the one that pays now, so its INN wins and
                    // is cached for the line. Without one, the INN cached when the line was paid
                    // comes first: after the payment the till may name another register for the
                    // order. The order's own register fills the lines nothing was cached for.
                    inn = pointOfSaleName != null
                        ? InnHelper.GetInn(item.Id, pointOfSaleName) ?? InnHelper.GetInn(item.Id)
                        : InnHelper.GetInn(item.Id) ?? InnHelper.GetInn(item.Id, orderPointOfSaleName),
                    guest_name = order.Guests.FirstOrDefault(x => x.Id == item.GuestId)?.Name,
                    modifiers = itemModifiers
                });
            }

            return new Models.Order
            {
                table_id = order.Tables.FirstOrDefault()?.Id.ToString(),
                order_uid = order.Id.ToString(),
                parent_order_uuid = parentOrderId,
                order_number = order.Number.ToString(),
                status = order.Status == OrderStatus.Closed
                    ? OrderState.paid
                    : order.Status == OrderStatus.Bill ? OrderState.freeze : OrderState.open,
                result_sum = order.ResultSum,
                full_sum = order.FullSum,
                discount = order.FullSum - order.ResultSum,
                items = items,
                waiter_id = order.Waiter?.Id.ToString(),
                waiter_name = order.Waiter?.Name,
                waiter_phone = order.Waiter?.Phone,
                open_time = order.OpenTime,
                close_time = order.CloseTime,
                // One legal entity per INN found on the lines. Only the order's register gives a
                // name; an INN known from the cache alone is named "-", as hold_booking names the
                // legal entity it knows only by INN.
                classificators = classificators ?? items
                    .Where(x => x.inn != null)
                    .Select(x => x.inn)
                    .Distinct()
                    .Select(inn => new Classificator
                    {
                        name = inn == pointOfSaleInn ? orderPointOfSaleName : "-",
                        inn = inn
                    })
                    .ToList(),
                deposit = order.Payments.Where(x => x.IsPrepay).Sum(x => x.Sum),
                fiscal_cheque = IsFiscalChequeBeforePaymentEnabled(order),
                fiscalized = order.IsFiscalizedBeforePayment,
                payments = order.Payments.Select(x => new PaymentsInfo
                {
                    type = x.Type.Name,
                    sum = x.Sum
                }).ToList(),
                // The till keeps modifiers on the lines only, so the order itself has none.
                modifiers = new List<Modifier>()
            };
        }

        /// <summary>
        /// Fills loyalty for each order whose client has a phone, from the source the settings
        /// choose, with the precedence of checkin and loyalty_settings: the card loyalty API, else
        /// the loyalty module, else none. A failure for one order is logged and leaves its loyalty
        /// empty; the list is always returned.
        /// </summary>
        private List<Models.Order> GetOrderResultWithLoyalty(List<Models.Order> orders)
        {
            if (!Settings.Default.iiko_card_loyalty && Settings.Default.loyalty_module_id <= 0)
                return orders;

            foreach (var order in orders)
            {
                try
                {
                    var tillOrder = PluginContext.Operations.GetOrderById(Guid.Parse(order.order_uid));
                    // An order without a client, or whose client has no phone, gets no loyalty
                    // data: both sources look the guest up by phone.
                    var clientId = tillOrder.CustomerIds.FirstOrDefault();
                    if (clientId == Guid.Empty)
                        continue;
                    var phone = PluginContext.Operations.GetClientById(clientId).Phones.FirstOrDefault();
                    if (string.IsNullOrEmpty(phone))
                        continue;

                    if (Settings.Default.iiko_card_loyalty)
                    {
                        var personSearch = IikoCardApi.FindClient("phone", phone);
                        if (personSearch == null)
                        {
                            PluginContext.Log.Info($"Лояльность заказа {tillOrder.Id}: клиент {phone} не найден");
                            continue;
                        }

                        // As in checkin: the first wallet of the first available payment, and
                        // the balance of the wallet with its id. A missing balance stays null.
                        var calculateResult = IikoCardApi.Calculate(personSearch, tillOrder.Id);
                        var walletInfo = calculateResult?.availablePayments?.FirstOrDefault()?.walletInfos?.FirstOrDefault();
                        var walletBalance = personSearch.walletBalances?.FirstOrDefault(x => x.id == walletInfo?.id);
                        order.loyalty = new LoyaltyData
                        {
                            balance = new LoyaltyBalanceData
                            {
                                bonus = walletBalance?.balance,
                                max_to_apply = walletInfo?.maxSum ?? 0,
                                sms_confirmation = false
                            },
                            client = new LoyaltyClientData
                            {
                                name = personSearch.name,
                                phone = personSearch.phone,
                                birthday = personSearch.birthday
                            }
                        };
                    }
                    else
                    {
                        var loyaltyResponse = PluginContext.Operations.CallExternalOperation<string, string>(
                            Settings.Default.loyalty_module_id,
                            "LoyaltyExchange",
                            "Checkin", JsonConvert.SerializeObject(new
                            {
                                type = "phone",
                                orderId = tillOrder.Id,
                                number = phone
                            }));
                        if (loyaltyResponse == null)
                        {
                            PluginContext.Log.Warn($"Лояльность заказа {tillOrder.Id}: модуль лояльности не ответил");
                            continue;
                        }

                        // The module answers {error, error_message} on failure, otherwise
                        // {client, balance} in the shape of LoyaltyData.
                        var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(loyaltyResponse);
                        if (errorResponse?.error == true)
                        {
                            PluginContext.Log.Warn($"Лояльность заказа {tillOrder.Id}: {errorResponse.error_message}");
                            continue;
                        }

                        order.loyalty = JsonConvert.DeserializeObject<LoyaltyData>(loyaltyResponse);
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.Write($"Не удалось получить данные лояльности заказа {order.order_uid}", ex);
                }
            }

            return orders;
        }

        /// <summary>
        /// A new order on the tables (none when null) with one guest per name. The requested
        /// products go to the first guest, and the client, when given, is bound after the order is
        /// saved. The till's edit session has no waiter setter, so the waiter is the user the
        /// changes are submitted under, whatever waiter says.
        /// </summary>
        private IOrder CreateOrder(List<CreateItem> items, List<string> guestNames, List<ITable> tables = null, IClient client = null, IUser waiter = null)
        {
            var editSession = PluginContext.Operations.CreateEditSession();
            var orderStub = editSession.CreateOrder(tables ?? new List<ITable>());
            var guestStubs = guestNames.Select(name => editSession.AddOrderGuest(name, orderStub)).ToList();
            // Zero quantities are dropped, as for every other list of requested items.
            foreach (var item in SplitPaymentHelper.GetRequestedItems(items))
            {
                editSession.AddOrderProductItem(item.quantity, PluginContext.Operations.GetProductById(item.id),
                    orderStub, guestStubs.FirstOrDefault());
            }

            var order = PluginContext.Operations.SubmitChanges(editSession, CredentialsHelper.GetCredentials()).Get(orderStub);
            if (client != null)
            {
                PluginContext.Operations.AddClientToOrder(order, client, CredentialsHelper.GetCredentials());
                order = PluginContext.Operations.GetOrderById(order.Id);
            }

            PluginContext.Log.Info($"Создан заказ {LogFormatHelper.Order(order)}");
            return order;
        }
    }
}
