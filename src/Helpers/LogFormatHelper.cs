/*
 * Formats payments, orders, reserves and users as single-line texts for diagnostic logs. A null
 * object gives "null", and each method builds its text only from that object's own properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// Вспомогательные методы для диагностического логирования — только человекочитаемые строки.
    /// </summary>
    internal static class LogFormatHelper
    {
        public static string Payments(IEnumerable<IPaymentItem> payments)
        {
            // Each payment is formatted with Payment, and the results are joined with "; ". A null
            // or empty sequence gives a fixed placeholder word instead.
            var lines = payments?.Select(Payment).ToList();
            return lines != null && lines.Count > 0 ? string.Join("; ", lines) : "нет";
        }

        public static string Payment(IPaymentItem p)
        {
            if (p == null) return "null";
            // Fixed words are appended, in order, for prepay, externally processed and locally
            // fiscalized payments.
            return $"{p.Id} {p.Type?.Name} {p.Sum} {p.Status}"
                   + (p.IsPrepay ? " предоплата" : "")
                   + (p.IsProcessedExternally ? " проведена" : "")
                   + (p.IsFiscalizedLocally ? " фискализирована" : "");
        }

        public static string Order(IOrder o)
        {
            return o != null
                ? $"{o.Id} №{o.Number} {o.Status}, сумма {o.ResultSum}"
                : "null";
        }

        public static string Reserve(IReserve r)
        {
            // The start time is printed to the minute. The order Id is blank when the reserve has
            // no order.
            return r != null
                ? $"{r.Id} {r.Status}, начало {r.EstimatedStartTime:yyyy-MM-dd HH:mm}, гостей {r.GuestsCount}, заказ {r.Order?.Id}"
                : "null";
        }

        public static string User(IUser u)
        {
            return u != null ? $"{u.Id} {u.Name}" : "null";
        }
    }
}
