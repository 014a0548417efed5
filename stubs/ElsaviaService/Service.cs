// Stand-in for the ELSAVIA service's WebSocket side: typed requests out, answers to the plug-in's own requests, log uploads in.
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElsaviaService
{
    public class Service
    {
        private static readonly HashSet<string> OwnRequests = new HashSet<string>
        {
            "fetch_config_to_apply", "start_refund_order", "start_refund_booking", "order_closed", "cashdesk_session", "update_booking_status"
        };

        private readonly JsonObject config;
        private readonly Dictionary<string, string> fail;
        private readonly string logsDir;
        private readonly object sync = new object();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        // Ids of messages this program sent: a plug-in message with one of them is a reply, never answered.
        private readonly HashSet<string> sentIds = new HashSet<string>();
        // Received log blocks by part id, indexed by part index.
        private readonly Dictionary<int, byte[][]> uploads = new Dictionary<int, byte[][]>();
        private WebSocket current;

        public Service(JsonObject config, Dictionary<string, string> fail, string logsDir)
        {
            this.config = config;
            this.fail = fail;
            this.logsDir = logsDir;
        }

        /// <summary>
        /// Takes the plug-in's connection, replacing any earlier one, and reads its messages until it closes.
        /// </summary>
        public async Task Accept(HttpListenerContext context)
        {
            WebSocket ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            lock (sync)
            {
                if (current != null)
                {
                    current.Abort();
                    Program.Out("disconnected");
                }
                current = ws;
                Program.Out("connected " + context.Request.QueryString["pos_id"]);
            }

            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    await Received(text);
                }
                if (ws.State == WebSocketState.CloseReceived)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is ObjectDisposedException)
            {
            }
            lock (sync)
            {
                if (current == ws)
                {
                    current = null;
                    Program.Out("disconnected");
                }
            }
        }

        /// <summary>
        /// Sends every non-empty stdin line to the plug-in as is.
        /// </summary>
        public async Task ReadStdin()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                try
                {
                    string id = JsonNode.Parse(line)?["id"]?.ToString();
                    if (id != null)
                        lock (sync) sentIds.Add(id);
                }
                catch (JsonException)
                {
                }
                await Send(line);
            }
        }

        private async Task Send(string text)
        {
            WebSocket ws;
            lock (sync) ws = current;
            if (ws == null)
            {
                Program.Out("not connected, dropped " + text);
                return;
            }
            await sendLock.WaitAsync();
            try
            {
                Program.Out(">> " + text);
                await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException)
            {
                Program.Out("send failed " + ex.Message);
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task Received(string text)
        {
            Program.Out("<< " + text);
            JsonNode message;
            try
            {
                message = JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                return;
            }
            string method = message?["method"]?.ToString();
            string id = message?["id"]?.ToString();
            if (method == "set_server_logs" && message["data"]?["part"] is JsonObject part)
            {
                SaveBlock(message["data"].AsObject(), part);
                await Send(new JsonObject { ["method"] = method, ["id"] = id, ["success"] = true }.ToJsonString(Program.Json));
                return;
            }
            if (method == null || !OwnRequests.Contains(method))
                return;
            lock (sync)
            {
                // An id already sent or answered belongs to a reply of the plug-in, not to its own request.
                if (id != null && !sentIds.Add(id))
                    return;
            }

            var answer = new JsonObject { ["method"] = method, ["id"] = id, ["success"] = true };
            if (fail.TryGetValue(method, out string description))
            {
                answer["success"] = false;
                answer["description"] = description;
            }
            else if (method == "fetch_config_to_apply")
            {
                if (config == null)
                {
                    answer["success"] = false;
                    answer["description"] = "Настройки не заданы";
                }
                else
                {
                    answer["data"] = new JsonObject { ["config"] = config.DeepClone() };
                }
            }
            await Send(answer.ToJsonString(Program.Json));
        }

        /// <summary>
        /// Keeps one block of a log upload; when all blocks of its part id are in, saves the archive.
        /// </summary>
        private void SaveBlock(JsonObject data, JsonObject part)
        {
            int partId = (int)part["id"];
            int index = (int)part["index"];
            int count = (int)part["count"];
            string logs = (string)data["logs"];
            // The logs field is base64 of the gzip of a JSON string, which holds the block bytes in base64.
            string json = logs;
            if ((bool?)data["compressed"] == true)
            {
                using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(logs)), CompressionMode.Decompress);
                json = new StreamReader(gzip, Encoding.UTF8).ReadToEnd();
            }
            else
            {
                json = JsonSerializer.Serialize(logs);
            }
            byte[] block = JsonSerializer.Deserialize<byte[]>(json);

            byte[][] blocks;
            lock (sync)
            {
                if (!uploads.TryGetValue(partId, out blocks) || blocks.Length != count)
                {
                    blocks = new byte[count][];
                    uploads[partId] = blocks;
                }
                blocks[index] = block;
                if (blocks.Any(b => b == null))
                    return;
                uploads.Remove(partId);
            }

            byte[] zip = blocks.SelectMany(b => b).ToArray();
            string path = Path.Combine(logsDir, partId + ".zip");
            File.WriteAllBytes(path, zip);
            try
            {
                using ZipArchive archive = ZipFile.OpenRead(path);
                Program.Out("logs saved " + path + " (" + archive.Entries.Count + " entries)");
            }
            catch (InvalidDataException ex)
            {
                Program.Out("logs saved " + path + " (not a zip: " + ex.Message + ")");
            }
        }
    }
}
