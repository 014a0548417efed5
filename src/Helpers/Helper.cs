/*
 * Turns payment exceptions into operator-facing texts and decides whether a failure means "retry
 * later". It does this by searching an exception and its InnerException chain for
 * PaymentActionFailedException or BeforeProceedOrderPaymentOperationException. It also converts
 * order items into CardItem lists and shows or hides a customer QR code. The QR output depends on
 * Settings.Default.qr_display_type: 1 uses Display.Instance and 2 renders a GIF for CustomerQr.
 * The class keeps no state of its own; every method works only from its arguments and the
 * settings.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TallaRel.Clients;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    public static class Helper
    {
        /// <summary>
        /// Fallback text returned by GetOrderPaymentRejectionMessage when the rejection exception's
        /// Message is null or whitespace.
        /// </summary>
        public const string PaymentRejectedByCashRegisterMessage = "Касса отклонила операцию. Проверьте сообщение на экране кассы и устраните причину";
        /// <summary>
        /// IsCafeSessionClosed matches this text as a case-sensitive substring of the exception
        /// message, not as an exact match.
        /// </summary>
        public const string CafeSessionClosedMessage = "Cafe session is closed";

        public static string GetOrderModifiedMessage(string orderNumber, Exception ex)
        {
            // A null ex, or an empty message, leaves a trailing space after the last sentence, and
            // TrimEnd removes it.
            return $"Заказ {orderNumber} изменён на кассе во время оплаты, повторите операцию. {ex?.Message}"
                .TrimEnd();
        }

        public static string GetPaymentActionFailedMessage(PaymentActionFailedException ex)
        {
            if (ex == null) return null;
            return FormatPaymentActionFailedMessage(ex.Message, ex.Reason, ex.Details);
        }

        /// <summary>
        /// Both inputs are trimmed first. Without a reason, message and details are joined by one
        /// space, and the result is null only when both are empty. With a reason the result is
        /// never null: message "Failed", reason Timeout and details "no answer" give "Failed
        /// Reason: Timeout. Details: no answer". Here the reason is the enum member name.
        /// </summary>
        public static string FormatPaymentActionFailedMessage(
            string message,
            PaymentActionFailedExceptionReason? reason,
            string details)
        {
            var normalizedMessage = (message ?? string.Empty).Trim();
            var normalizedDetails = (details ?? string.Empty).Trim();
            if (!reason.HasValue)
            {
                if (normalizedMessage.Length == 0)
                    return normalizedDetails.Length == 0 ? null : normalizedDetails;

                return normalizedDetails.Length == 0
                    ? normalizedMessage
                    : $"{normalizedMessage} {normalizedDetails}";
            }

            var reasonPart = $"Reason: {reason.Value}.";
            var withReason = normalizedMessage.Length == 0
                ? reasonPart
                : $"{normalizedMessage} {reasonPart}";
            return normalizedDetails.Length == 0
                ? withReason
                : $"{withReason} Details: {normalizedDetails}";
        }

        public static string GetPaymentErrorMessage(Exception ex)
        {
            // A PaymentActionFailedException anywhere in the chain takes precedence over an
            // order-payment rejection. If either formatter yields null, the outer exception's
            // Message is used.
            var paymentFailed = FindPaymentActionFailed(ex);
            if (paymentFailed != null)
                return GetPaymentActionFailedMessage(paymentFailed) ?? ex.Message;

            return GetOrderPaymentRejectionMessage(ex) ?? ex.Message;
        }

        /// <summary>
        /// Case-insensitive ordinal substring search for any of three markers. A null message is
        /// treated as empty and gives false.
        /// </summary>
        public static bool IsCashRegisterBusyMessage(string message)
        {
            var text = message ?? string.Empty;
            return text.IndexOf("занят", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("in use", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsCashRegisterBusy(Exception ex)
        {
            // Only the Details of the found exception are checked for busy markers; its Message is
            // ignored.
            var paymentFailed = FindPaymentActionFailed(ex);
            return paymentFailed != null && IsCashRegisterBusyMessage(paymentFailed.Details);
        }

        private static PaymentActionFailedException FindPaymentActionFailed(Exception ex)
        {
            // Walks from the outer exception inward and returns the outermost match. A null ex
            // yields null without looping.
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is PaymentActionFailedException paymentFailed)
                    return paymentFailed;
            }
            return null;
        }

        public static string GetOrderPaymentRejectionMessage(Exception ex)
        {
            var rejected = FindOrderPaymentRejection(ex);
            if (rejected == null) return null;
            return string.IsNullOrWhiteSpace(rejected.Message)
                ? PaymentRejectedByCashRegisterMessage
                : rejected.Message;
        }

        public static bool IsOrderPaymentRejected(Exception ex)
        {
            return FindOrderPaymentRejection(ex) != null;
        }

        public static bool IsRetryLater(Exception ex)
        {
            // Both the "register busy" case and the "rejected before proceeding" case are classed
            // as transient, so callers can retry instead of failing.
            return IsCashRegisterBusy(ex) || IsOrderPaymentRejected(ex);
        }

        public static bool IsRemotePaymentRetryLater(TallaRel.PayOrderResponse response)
        {
            // A null response is never retry-later. Otherwise the explicit RetryLater flag or busy
            // wording in ErrorMessage is enough.
            return response != null && (response.RetryLater || IsCashRegisterBusyMessage(response.ErrorMessage));
        }

        private static BeforeProceedOrderPaymentOperationException FindOrderPaymentRejection(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is BeforeProceedOrderPaymentOperationException rejected)
                    return rejected;
            }
            return null;
        }

        public static bool IsCafeSessionClosed(ConstraintViolationException ex)
        {
            // A null exception or a null message is treated as empty text, so the result is false.
            return (ex?.Message ?? string.Empty).Contains(CafeSessionClosedMessage);
        }

        public static string DescribeUser(IUser user)
        {
            // Returned when there is no user; otherwise the text is formatted as "Name (Id)".
            return user != null ? $"{user.Name} ({user.Id})" : "не определён";
        }

        public static void Hide()
        {
            // Display type 1 clears the device display, and any exception is logged and swallowed.
            // Type 2 hides the CustomerQr window. Any other value does nothing.
            if (Settings.Default.qr_display_type == 1)
            {
                try
                {
                    Display.Instance.Clear();
                }
                catch (Exception ex)
                {
                    ErrorLog.Write(ex);
                }
            }
            if (Settings.Default.qr_display_type == 2)
            {
                CustomerQr.Hide();
            }
        }

        public static Guid GetExternalItemId(IOrderRootItem item)
        {
            // For a compound item the secondary component's Id is preferred, then the primary's,
            // then the item's own Id. For example, a compound item with only a primary component
            // returns that component's Id.
            if (item is IOrderCompoundItem compoundItem)
            {
                var secondary = compoundItem.SecondaryComponent;
                return (secondary != null) ? secondary.Id : (compoundItem.PrimaryComponent?.Id ?? item.Id);
            }
            return item.Id;
        }

        public static List<CardItem> GetOrderItems(IReadOnlyList<IOrderRootItem> items, IPointOfSale pos = null)
        {
            var result = new List<CardItem>();
            foreach (var orderItem in items)
            {
                // Deleted items are skipped entirely, so they add no entries and no modifiers.
                if (!orderItem.Deleted)
                {
                    if (orderItem is IOrderProductItem)
                    {

                        var product = orderItem as IOrderProductItem;

                        // A product item gives one "Product" entry; modifiers is null rather than
                        // an empty list when none are assigned.
                        result.Add(new CardItem
                        {
                            productId = product.Product.Id,
                            price = product.Price,
                            type = "Product",
                            amount = product.Amount,
                            id = product.Id,
                            modifiers = product.AssignedModifiers.Count == 0 ? null : product.AssignedModifiers.Select(x =>
                                new CardModifier
                                {
                                    productId = x.Product.Id,
                                    amount = x.Amount,
                                    productGroupId = x.ProductGroup?.Id,
                                    price = x.Price,
                                    id = x.Id
                                }).ToList()
                        });
                    }

                    else if (orderItem is IOrderCompoundItem)
                    {
                        var compoundItem = orderItem as IOrderCompoundItem;


                        // A compound item can yield several entries. There is one per present
                        // component, and both carry the compound's Amount. There is also one flat
                        // entry per common modifier, with no nested modifiers. For example, two
                        // components plus one common modifier give three "Compound" entries.
                        if (compoundItem.PrimaryComponent != null)
                        {
                            result.Add(new CardItem
                            {
                                productId = compoundItem.PrimaryComponent.Product.Id,
                                price = compoundItem.PrimaryComponent.Price,
                                type = "Compound",
                                amount = compoundItem.Amount,
                                id = compoundItem.PrimaryComponent.Id,
                                modifiers = compoundItem.PrimaryComponent.Modifiers.Count == 0 ? null : compoundItem.PrimaryComponent.Modifiers.Select(x =>
                                    new CardModifier
                                    {
                                        productId = x.Product.Id,
                                        amount = x.Amount,
                                        productGroupId = x.ProductGroup?.Id,
                                        price = x.Price,
                                        id = x.Id
                                    }).ToList()
                            });
                        }
                        if (compoundItem.SecondaryComponent != null)
                        {
                            result.Add(new CardItem
                            {
                                productId = compoundItem.SecondaryComponent.Product.Id,
                                price = compoundItem.SecondaryComponent.Price,
                                type = "Compound",
                                amount = compoundItem.Amount,
                                id = compoundItem.SecondaryComponent.Id,
                                modifiers = compoundItem.SecondaryComponent.Modifiers.Count == 0 ? null : compoundItem.SecondaryComponent.Modifiers.Select(x =>
                                    new CardModifier
                                    {
                                        productId = x.Product.Id,
                                        amount = x.Amount,
                                        productGroupId = x.ProductGroup?.Id,
                                        price = x.Price,
                                        id = x.Id
                                    }).ToList()
                            });
                        }
                        foreach (var modificator in compoundItem.CommonModifiers)
                        {
                            result.Add(new CardItem
                            {
                                productId = modificator.Product.Id,
                                price = modificator.Price,
                                type = "Compound",
                                amount = modificator.Amount,
                                id = modificator.Id
                            });

                        }
                    }
                    else
                    {
                        // Item types other than product and compound are logged by Id and runtime
                        // type name and left out of the result.
                        PluginContext.Log.Info(orderItem.Id.ToString() + " " + orderItem.GetType().FullName);
                    }
                }


            }
            return result;
        }
        /// <summary>
        /// Type 1 sends the raw QR string to the display. Type 2 renders the QR at error-correction
        /// level Q with 20 pixels per module. It then passes the GIF bytes to CustomerQr together
        /// with the before_qr_text setting and the sum.
        /// </summary>
        public static void Show(string qr, decimal sum)
        {
            if (Settings.Default.qr_display_type == 1)
                Display.Instance.SendQr(qr);

            if (Settings.Default.qr_display_type == 2)
            {
                using var gen = new QRCoder.QRCodeGenerator();
                using var qrImg = gen.CreateQrCode(qr, QRCoder.QRCodeGenerator.ECCLevel.Q);
                using var qrCode = new QRCoder.QRCode(qrImg);
                var ms = new MemoryStream();

                using Bitmap qrCodeImage = qrCode.GetGraphic(20);
                qrCodeImage.Save(ms, ImageFormat.Gif);
                var gifBytes = ms.ToArray();
                CustomerQr.Show(Settings.Default.before_qr_text, sum, gifBytes);

            }

        }
    }
}
