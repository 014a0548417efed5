// Stand-in for the ELSAVIA service's host: command line, the one HttpListener and the line-oriented console.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElsaviaService
{
    public static class Program
    {
        private static readonly object OutSync = new object();

        /// <summary>
        /// Writes Cyrillic as is instead of \u escapes.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static int Main(string[] args)
        {
            int port = 0;
            string configFile = null;
            string loyaltyFile = null;
            string logsDir = ".";
            var fail = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(value);
                        break;
                    case "--config":
                        configFile = value;
                        break;
                    case "--loyalty":
                        loyaltyFile = value;
                        break;
                    case "--logs-dir":
                        logsDir = value;
                        break;
                    case "--fail":
                        int eq = value.IndexOf('=');
                        if (eq < 0)
                            fail[value] = "Отказ сервиса";
                        else
                            fail[value.Substring(0, eq)] = value.Substring(eq + 1);
                        break;
                    default:
                        Console.Error.WriteLine("usage: ElsaviaService [--port N] [--config file] [--loyalty file] [--fail method[=description]]... [--logs-dir dir]");
                        return 2;
                }
                i++;
            }

            JsonObject config = configFile == null ? null : ReadJson(configFile).AsObject();
            JsonArray customers = loyaltyFile == null ? new JsonArray() : ReadJson(loyaltyFile).AsArray();
            Directory.CreateDirectory(logsDir);

            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            var socket = new Service(config, fail, Path.GetFullPath(logsDir));
            var rest = new Rest(customers);
            var listener = new HttpListener();
            string prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Out("listening " + prefix);

            Task.Run(() => socket.ReadStdin());
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Serve(context, socket, rest));
            }
        }

        /// <summary>
        /// Reads a JSON file; // comments (the sample files start with one) are skipped.
        /// </summary>
        private static JsonNode ReadJson(string file)
        {
            return JsonNode.Parse(File.ReadAllText(file), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        }

        private static async Task Serve(HttpListenerContext context, Service socket, Rest rest)
        {
            string method = context.Request.HttpMethod;
            string path = context.Request.Url.AbsolutePath;
            try
            {
                if (path == "/ws")
                {
                    if (!context.Request.IsWebSocketRequest)
                    {
                        Reply(context, 400, null);
                        return;
                    }
                    Out("http " + method + " " + path + " 101");
                    await socket.Accept(context);
                    return;
                }

                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var (status, answer) = rest.Handle(method, path, context.Request.Headers["Authorization"], body);
                Reply(context, status, answer);
            }
            catch (Exception ex)
            {
                Reply(context, 400, new JsonObject { ["message"] = ex.Message });
            }
        }

        private static void Reply(HttpListenerContext context, int status, JsonNode answer)
        {
            try
            {
                context.Response.StatusCode = status;
                if (answer != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString(Json));
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Out("http error " + ex.Message);
            }
            Out("http " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + status);
        }

        /// <summary>
        /// Writes one line to stdout and flushes it; every output line of the program goes through here.
        /// </summary>
        public static void Out(string line)
        {
            lock (OutSync)
            {
                Console.Out.WriteLine(line.Replace('\r', ' ').Replace('\n', ' '));
                Console.Out.Flush();
            }
        }
    }
}
