using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;

namespace Brarovo.Front.Api.TallaRel
{
    /// <summary>
    /// Notices the plug-in sends on its own. The service answers each with a message of the same
    /// method and id, which handle passes to the matching registry.
    /// </summary>
    public partial class Websocket
    {
        /// <summary>
        /// How long a notice waits for the service's reply before its task ends with false.
        /// </summary>
        private static readonly TimeSpan OwnRequestReplyTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Tells the service that an order was closed. Runs off the calling thread (the till's
        /// notification); the task ends with the service's success, or false after a timeout or a
        /// failed send. Never throws.
        /// </summary>
        public Task<bool> NotifyOrderClosed(IOrder order)
        {
            return Task.Run(() =>
            {
                try
                {
                    return SendOwnRequest("order_closed", closed_orders, order.Id, new
                    {
                        order = ConvertToOrder(order, null, null, false, false, null)
                    });
                }
                catch (Exception ex)
                {
                    ErrorLog.Write($"order_closed: не удалось сообщить о закрытии заказа {order.Id}", ex);
                    return Task.FromResult(false);
                }
            });
        }

        /// <summary>
        /// Tells the service that the till's cash session was opened or closed (close_time set). Same
        /// contract as NotifyOrderClosed.
        /// </summary>
        public Task<bool> NotifyCashdeskSession(ICafeSession session)
        {
            return Task.Run(() =>
            {
                try
                {
                    return SendOwnRequest("cashdesk_session", cashdeskSessions, session.Id, new
                    {
                        session_id = session.Id,
                        number = session.Number,
                        open_time = session.OpenTime,
                        close_time = session.CloseTime
                    });
                }
                catch (Exception ex)
                {
                    ErrorLog.Write($"cashdesk_session: не удалось сообщить о кассовой смене {session.Id}", ex);
                    return Task.FromResult(false);
                }
            });
        }

        /// <summary>
        /// Sends a request of the plug-in under a new id and returns the wait for its reply. The wait
        /// is registered before the send, so even an immediate reply finds it. A failed send drops
        /// the wait and throws.
        /// </summary>
        private Task<bool> SendOwnRequest(string method, PendingReplies replies, Guid entityId, object data, bool success = true, string description = null)
        {
            var request = new StandartRequest
            {
                method = method,
                id = Guid.NewGuid().ToString(),
                data = data,
                success = success,
                description = description
            };
            var requestString = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            var reply = replies.Register(request.id, entityId, OwnRequestReplyTimeout);
            try
            {
                PluginContext.Log.Info("Request: " + RemoteTerminalHelper.MaskSecrets(requestString));
                Send(requestString);
            }
            catch
            {
                replies.TrySetResult(request.id, false, out _);
                throw;
            }
            return reply;
        }
    }
}
