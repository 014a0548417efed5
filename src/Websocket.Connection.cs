using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Properties;

namespace Brarovo.Front.Api.TallaRel
{
    /// <summary>
    /// The connection to the ELSAVIA service: the state handle works with, the connect and receive
    /// loop, Send and Dispose. Only the main till of the group has an instance.
    /// </summary>
    public partial class Websocket : IDisposable
    {
        /// <summary>
        /// Wait after a dropped or failed connection before the next try.
        /// </summary>
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

        /// <summary>
        /// How long Dispose waits for the close frame to go out.
        /// </summary>
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);

        private readonly ResponseCache hash;
        private volatile bool waiting_settings;
        private readonly object returnDataSync = new object();
        private readonly List<OrderReturnRequest> return_data = new List<OrderReturnRequest>();
        private readonly object returnBookingDataSync = new object();
        private readonly List<OrderReturnRequest> return_booking_data = new List<OrderReturnRequest>();
        private readonly object update_booking_status_sync = new object();
        private readonly PendingReplies update_booking_status;
        private readonly PendingReplies closed_orders;
        private readonly PendingReplies cashdeskSessions;
        private readonly Stopwatch _stopwatch;
        private readonly ExpiringGuidMap logsToken;

        /// <summary>
        /// Marks the latest get_logs upload, under the lock of _stopwatch: only its task stops _stopwatch and
        /// clears logsToken at its end.
        /// </summary>
        private object logsRun;

        /// <summary>
        /// The current connection. Null until the first connect succeeds; after a drop it keeps the
        /// closed socket until a new one is connected, so readers of ws.State never see null again.
        /// </summary>
        private volatile ClientWebSocket ws;

        /// <summary>
        /// Serialises frames: the socket takes one send at a time, and Send is called from handle,
        /// the background waiters and the log upload at once.
        /// </summary>
        private readonly object sendLock = new object();

        /// <summary>
        /// Cancelled by Dispose: ends the connect loop, a pending receive and any send.
        /// </summary>
        private readonly CancellationTokenSource source = new CancellationTokenSource();

        private volatile bool disposed;

        public Websocket()
        {
            hash = new ResponseCache();
            update_booking_status = new PendingReplies();
            closed_orders = new PendingReplies();
            cashdeskSessions = new PendingReplies();
            _stopwatch = new Stopwatch();
            logsToken = new ExpiringGuidMap();
        }

        /// <summary>
        /// Connects in the background and keeps reconnecting until Dispose. Without a usable ws_url
        /// nothing is started.
        /// </summary>
        public void Start()
        {
            var url = Settings.Default.ws_url;
            if (string.IsNullOrWhiteSpace(url))
            {
                PluginContext.Log.Error("Не задан адрес сервиса ELSAVIA (ws_url), подключение не выполняется");
                return;
            }

            // A malformed address is only logged: Start runs in the plug-in's start, which must not fail.
            if (!Uri.TryCreate(url + "?pos_id=" + Uri.EscapeDataString(Settings.Default.pos_id ?? string.Empty), UriKind.Absolute, out var address))
            {
                PluginContext.Log.Error("Неверный адрес сервиса ELSAVIA (ws_url): " + url);
                return;
            }
            Task.Run(() => KeepConnected(address));
        }

        private async Task KeepConnected(Uri address)
        {
            while (!source.IsCancellationRequested)
            {
                var socket = new ClientWebSocket();
                socket.Options.SetRequestHeader("Authorization", "Bearer " + SettingsSecretWrapper.Token);
                try
                {
                    PluginContext.Log.Info("Подключаемся к сервису ELSAVIA: " + address.AbsoluteUri);
                    await socket.ConnectAsync(address, source.Token);
                    // The previous, closed socket is replaced only now, so senders see Open only
                    // on a connected socket.
                    var previous = ws;
                    ws = socket;
                    previous?.Dispose();
                    PluginContext.Log.Info("Подключились к сервису ELSAVIA");
                    await Receive(socket);
                    PluginContext.Log.Warn($"Соединение с сервисом ELSAVIA закрыто: {socket.CloseStatus} {socket.CloseStatusDescription}");
                }
                catch (Exception ex) when (source.IsCancellationRequested)
                {
                    PluginContext.Log.Info("Соединение с сервисом ELSAVIA остановлено: " + ex.Message);
                    break;
                }
                catch (WebSocketException ex)
                {
                    // A service that is down or drops the line is retried every few seconds, so
                    // this is one line without the stack.
                    PluginContext.Log.Warn("Нет соединения с сервисом ELSAVIA: " + ex.Message);
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("Ошибка соединения с сервисом ELSAVIA", ex);
                }

                if (ws != socket)
                    socket.Dispose();

                try
                {
                    await Task.Delay(ReconnectDelay, source.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads whole messages until the socket closes. Each text message goes to handle on its own
        /// task, so a long handler (a payment, a config fetch) doesn't hold up the replies it waits
        /// for.
        /// </summary>
        private async Task Receive(ClientWebSocket socket)
        {
            var buffer = new byte[16 * 1024];
            using (var message = new MemoryStream())
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), source.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The service's close frame is answered so the close completes on both sides.
                        if (socket.State == WebSocketState.CloseReceived)
                        {
                            lock (sendLock)
                                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, source.Token).Wait();
                        }
                        break;
                    }

                    // Fragments are collected as bytes and decoded once the message is complete, so a
                    // character split between two fragments is decoded whole.
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    var bytes = message.ToArray();
                    message.SetLength(0);
                    if (result.MessageType != WebSocketMessageType.Text)
                    {
                        PluginContext.Log.Warn($"Получено двоичное сообщение ({bytes.Length} байт), пропускаем");
                        continue;
                    }

                    var text = Encoding.UTF8.GetString(bytes);
                    if (IsLogBlockAcknowledgement(text))
                        continue;
                    Task.Run(() => handle(text));
                }
            }
        }

        /// <summary>
        /// The service acknowledges each log block with {"method":"set_server_logs","id":&lt;block id&gt;}.
        /// That releases the block's wait in get_logs by taking its id out of logsToken, and is not
        /// dispatched. A set_server_logs message with any other id goes to handle as usual.
        /// </summary>
        private bool IsLogBlockAcknowledgement(string text)
        {
            JObject message;
            try
            {
                message = JObject.Parse(text);
            }
            catch (JsonException)
            {
                // handle logs the unreadable message.
                return false;
            }

            if ((string)message["method"] != "set_server_logs"
                || !Guid.TryParse((string)message["id"], out var blockId)
                || !logsToken.TryRemove(blockId, out _))
                return false;
            PluginContext.Log.Info($"get_logs: сервис принял блок {blockId}");
            return true;
        }

        /// <summary>
        /// Sends one complete text frame and returns once it has gone out. It blocks instead of being
        /// awaited, so it can be called inside lock blocks. Throws when there is no connection or the
        /// send fails; callers log.
        /// </summary>
        private void Send(string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            lock (sendLock)
            {
                var socket = ws;
                if (socket == null)
                    throw new InvalidOperationException("Нет соединения с сервисом ELSAVIA");
                socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, source.Token).Wait();
            }
        }

        /// <summary>
        /// Stops reconnecting, closes the socket and ends every wait: the log upload (stopwatch and
        /// logsToken), the config fetch, the refund waits and the reply registries.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            PluginContext.Log.Info("Отключаемся от сервиса ELSAVIA");

            var socket = ws;
            if (socket != null && socket.State == WebSocketState.Open)
            {
                try
                {
                    lock (sendLock)
                        socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "plugin stopped", CancellationToken.None).Wait(CloseTimeout);
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("Не удалось закрыть соединение с сервисом ELSAVIA", ex);
                }
            }
            source.Cancel();
            socket?.Dispose();

            _stopwatch.Stop();
            logsToken.Clear();
            waiting_settings = false;
            update_booking_status.CancelAll();
            closed_orders.CancelAll();
            cashdeskSessions.CancelAll();
            // The refund waits check disposed each time they wake.
            lock (returnDataSync)
                Monitor.PulseAll(returnDataSync);
            lock (returnBookingDataSync)
                Monitor.PulseAll(returnBookingDataSync);
        }
    }
}
