using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;

namespace Brarovo.Front.Api.TallaRel
{
    /// <summary>
    /// Banquet bookings: the table check of hold_booking, the auto-cancel of an unpaid hold and the
    /// prepayment of confirm_prepayment.
    /// </summary>
    public partial class Websocket
    {
        /// <summary>
        /// Failed tries of the hold auto-cancel (HoldBookingAutoCancel.Run) before staff are told to cancel by hand. The
        /// tries are one minute apart.
        /// </summary>
        private const int HoldBookingCancelAttempts = 3;

        /// <summary>
        /// An address with one @, something before it and a dotted domain after it, without spaces.
        /// </summary>
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        /// <summary>
        /// The owner of the hold auto-cancel: the Websocket that tells the service.
        /// </summary>
        private sealed class HoldBookingOwner
        {
            public Websocket websocket;
        }

        /// <summary>
        /// The hold auto-cancel of one reserve; Run (Websocket.cs) runs it on its own thread.
        /// </summary>
        private sealed partial class HoldBookingAutoCancel
        {
            public Guid reserveId;

            public HoldBookingOwner owner;
        }

        /// <summary>
        /// False when one of the tables already has a hold of this plug-in (CashHelper.Reserves) that
        /// overlaps [start, end). The times come from the till; a hold the till no longer has, or a
        /// closed one, doesn't count. Takes the end before the start, as hold_booking calls it.
        /// </summary>
        private bool CanCreateReserve(List<Guid> table_id_list, DateTime end, DateTime start)
        {
            var tableFilter = new ReserveTableFilter { table_id_list = table_id_list };
            foreach (var entry in CashHelper.Reserves.Where(tableFilter.HasListedTable))
            {
                var reserve = PluginContext.Operations.TryGetReserveById(entry.Key);
                if (reserve == null || reserve.Status == ReserveStatus.Closed)
                    continue;
                var reserveStart = reserve.EstimatedStartTime;
                var reserveEnd = reserveStart + reserve.Duration;
                // Two intervals overlap when each starts before the other ends. A hold that ends
                // exactly when the new one starts leaves the table free.
                if (reserveStart < end && start < reserveEnd)
                {
                    PluginContext.Log.Info($"hold_booking: столы заняты бронью {LogFormatHelper.Reserve(reserve)} до {reserveEnd:yyyy-MM-dd HH:mm}");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tells the service that the hold of reserveId was cancelled: update_booking_status with
        /// paid false, success false and the reason. The reply is matched in update_booking_status
        /// and only logged. Each call goes out under a new id, so a retry is a new notice. Throws
        /// when the send fails, so the auto-cancel tries again.
        /// </summary>
        private void CancelReserve(Guid reserveId, string reason)
        {
            PluginContext.Log.Info($"update_booking_status: бронь {reserveId} отменена: {reason}");
            SendOwnRequest("update_booking_status", update_booking_status, reserveId, new ClientResponse
            {
                booking_id = reserveId.ToString(),
                paid = false
            }, false, reason);
        }

        /// <summary>
        /// Books the prepayment of a held banquet: the reserve gets an order if it has none, the cheque
        /// goes to the guest's e-mail, and the prepayment is added as a payment of the plug-in's type
        /// and processed. Fills the response; returns whether it may be cached, which is only for a
        /// prepayment that went through.
        /// </summary>
        private bool ConfirmPrepayment(Request request, Response response)
        {
            try
            {
                if (TallaRel.PaymentType == null)
                {
                    PluginContext.Log.Error("Тип оплаты ELSAVIA не настроен");
                    response.success = false;
                    response.description = "Тип оплаты ELSAVIA не настроен";
                    response.error_code = "CurrencyNotFound";
                    return false;
                }

                // booking_id is the reserve id, and the prepayment goes on the reserve's order.
                var body = request.data.ToObject<BanquetBody>();
                var reserve = PluginContext.Operations.TryGetReserveById(body.booking_id);
                if (reserve == null)
                {
                    response.success = false;
                    response.error_code = "BanquetNotFound";
                    response.description = "Банкет не найден";
                    return false;
                }

                // A reserve without an order gets one with a named guest per booked guest ("Гость 1",
                // "Гость 2", …) on the reserve's tables, bound to the reserve and its client.
                var order = reserve.Order;
                if (order == null)
                {
                    var guests = new List<string>();
                    for (var i = 0; i < reserve.GuestsCount; i++)
                        guests.Add("Гость " + (i + 1));
                    order = CreateOrder(new List<CreateItem>(), guests, reserve.Tables.ToList());
                    PluginContext.Operations.BindReserveToOrder(reserve, order, CredentialsHelper.GetCredentials());
                    PluginContext.Operations.AddClientToOrder(order, reserve.Client, CredentialsHelper.GetCredentials());
                    PluginContext.Log.Info($"confirm_prepayment: для брони {reserve.Id} создан заказ {order.Id}");
                }

                // A valid e-mail turns on the electronic cheque. An invalid one is reported in the
                // description, and the prepayment still goes ahead.
                if (!string.IsNullOrWhiteSpace(body.email))
                {
                    if (IsValid(body.email))
                    {
                        order = PluginContext.Operations.GetOrderById(order.Id);
                        PluginContext.Operations.SetChequeAdditionalInfo(new ChequeAdditionalInfo(true, null, body.email, null, null, body.internet_payment ?? false), order, CredentialsHelper.GetCredentials());
                    }
                    else
                    {
                        response.description = $"{body.email} не прошел валидацию, проверьте корректность введенных данных";
                    }

                    // The first customer on the order takes priority over the reserve's client. With
                    // neither, no client gets the e-mail.
                    var clientId = reserve.Client?.Id;
                    if (order.CustomerIds.FirstOrDefault() != default(Guid))
                        clientId = order.CustomerIds.FirstOrDefault();
                    if (clientId != null)
                    {
                        var client = PluginContext.Operations.GetClientById(clientId.Value);
                        var emails = client.Emails.Select(x => new EmailDto { EmailValue = x.Value, IsMain = x.IsMain }).ToList();
                        PluginContext.Log.Info($"confirm_prepayment: у клиента {client.Id} почта {string.Join(", ", emails.Select(x => x.EmailValue))}");
                        // A new e-mail replaces the client's list with this one address marked as main. An
                        // e-mail already on the list leaves the client unchanged.
                        if (!emails.Any(x => x.EmailValue == body.email))
                        {
                            PluginContext.Operations.ChangeClientEmails(new List<EmailDto> { new EmailDto { EmailValue = body.email, IsMain = true } }, client, CredentialsHelper.GetCredentials());
                            PluginContext.Log.Info("confirm_prepayment: почта клиента заменена");
                        }
                    }
                }

                var paymentItem = AddExternalPaymentItem(request, PluginContext.Operations, inn: body.inn, order: order, sum: body.prepayment_amount, prepay: true);
                order = PluginContext.Operations.GetOrderById(order.Id);
                PluginContext.Log.Info($"confirm_prepayment: добавлена предоплата {LogFormatHelper.Payment(paymentItem)}");
                try
                {
                    PluginContext.Operations.ProcessPrepay(order, paymentItem, CredentialsHelper.GetCredentials(), order.ChequeAdditionalInfo, null);
                }
                catch (ConstraintViolationException ex)
                {
                    ErrorLog.Write("confirm_prepayment: не удалось провести предоплату", ex);
                    if (!Helper.IsCafeSessionClosed(ex))
                        throw;
                    response.success = false;
                    response.error_code = "CashRegisterSessionIsClosed";
                    response.description = ex.Message;
                    return false;
                }

                order = PluginContext.Operations.GetOrderById(order.Id);
                PluginContext.Log.Info($"confirm_prepayment: предоплата проведена, заказ {LogFormatHelper.Order(order)}");
                PluginContext.Operations.AddNotificationMessage("ELSAVIA: Заказ " + order.Number + $" - Внесена частичная оплата {body.prepayment_amount} рублей", "ELSAVIAPlugin");
                response.success = true;
                return true;
            }
            catch (EntityAlreadyInUseException)
            {
                PluginContext.Log.Error("Элемент заблокирован");
                response.success = false;
                response.description = "Элемент заблокирован";
                response.error_code = "PrepaymentBlocked";
                return false;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("confirm_prepayment: ошибка", ex);
                response.success = false;
                response.error_code = "UnknownError";
                response.description = Helper.GetPaymentErrorMessage(ex);
                return false;
            }
        }

        /// <summary>
        /// Adds a payment of the plug-in's type for sum: a preliminary one when prepay is set. Its
        /// additional data carries the service's request id, the INN and the point of sale, which a
        /// refund reads back (ELSAVIAPaymentProcessor.GetPaymentData).
        /// </summary>
        private IPaymentItem AddExternalPaymentItem(Request request, IOperationService operations, string inn, IOrder order, decimal sum, bool prepay)
        {
            var pointOfSaleName = operations.NeedToSplitOrderBeforePayment(order).PointOfSale?.Name;
            var additionalData = ELSAVIAPaymentProcessor.CreateAdditionalData(new ElsaviaData
            {
                id = request.id,
                inn = inn,
                name = pointOfSaleName
            }, TallaRel.PaymentType.CanBeExternalProcessed);
            return prepay
                ? operations.AddPreliminaryPaymentItem(sum, additionalData, TallaRel.PaymentType, order, CredentialsHelper.GetCredentials())
                : operations.AddPaymentItem(sum, additionalData, TallaRel.PaymentType, order, CredentialsHelper.GetCredentials());
        }

        private static bool IsValid(string email)
        {
            return email != null && EmailPattern.IsMatch(email);
        }
    }
}
