/*
 * Calls a cloud loyalty API. FindClient looks up a customer by phone, card track or card number,
 * and Calculate posts an order's items for that customer; each deserializes the JSON reply, or
 * returns null when POST reports an error. POST serializes the request, adds a bearer token when
 * auth is set, and returns failures as an error string instead of throwing. The token and
 * organization id are cached in static fields. Qr3 is a separate serial client for a QR display
 * that writes bracketed text commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Properties;
using Brarovo.Front.Api.TallaRel.Models;
using Newtonsoft.Json;
using System.IO;
using System.IO.Ports;

namespace Brarovo.Front.Api.TallaRel.Clients
{
    public class IikoCardApi
    {
        /// <summary>
        /// Cached access token; it stays null after a failed fetch, so the next Token read tries
        /// again.
        /// </summary>
        private static string _token { get; set; }
        private static string _org_id { get; set; }
        private static string Token
        {
            get
            {
                // IsValid returns true for any string, so a new token is requested only while
                // _token is null, for example on first use or after GetToken returned null.
                if (_token == null || !IsValid(_token))
                {
                    _token = GetToken();
                }

                return _token;
            }
        }
        private static string OrgId
        {
            get
            {
                // Read from settings on first use and reused after that, unless the setting itself
                // was null.
                if (_org_id == null)
                {
                    _org_id = GetOrganizationId();
                }

                return _org_id;
            }
        }

        private static string GetOrganizationId()
        {
            return Settings.Default.cloud_org_id;
        }

        /// <summary>
        /// Get new iikoServer access token
        /// </summary>
        private static string GetToken()
        {
            PluginContext.Log.Info($"GetToken");
            string result, error;
            // auth is false because this request is what produces the token; with true, POST would
            // read Token, which calls back into GetToken.
            result = POST(new
            {
                apiLogin = Settings.Default.cloud_api_key
            }, Settings.Default.cloud_api_url + "access_token", out error, "POST", false);

            // On error the cached token stays null, so the caller sends a bearer header with no
            // value and the next Token read tries again.
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }


            // A successful reply without a token field leaves the result null.
            return JsonConvert.DeserializeObject<TokenResponse>(result).token;
        }
        /// <summary>
        /// Check if iikoServer token is valid
        /// </summary>
        private static bool IsValid(string token)
        {
            return true;
        }
        /// <summary>
        /// Send POST-request to APIServer
        /// </summary>
        /// <param name="request">RequestBody</param>
        /// <param name="url">URL of the request</param>
        /// <param name="error">Error message</param>
        /// <param name="method">Method (POST, PUT, DELETE)</param>
        /// <param name="auth">Is token needed</param>
        private static string POST(object request, string url, out string error, string method = "POST", bool auth = true)
        {
            try
            {
              
                // Null properties are left out of the JSON, which lets FindClient send only the
                // one identifier field that was set.
                string body = JsonConvert.SerializeObject(request, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.Indented
                });


                WebClient client = new WebClient();
                client.Headers.Add("Content-Type", "application/json");

                if (auth)
                {
                    // Reading Token here can trigger a separate token request before this request
                    // is sent.
                    var token = Token;
                    PluginContext.Log.Info("Authorization:Bearer ***");
                    client.Headers.Add("Authorization", "Bearer " + token);
                }
                
                client.Encoding = Encoding.UTF8;
                PluginContext.Log.Info(url);
                // Bodies and responses are logged only for authenticated calls, so the token
                // request's API login and the returned token stay out of the log.
                if (auth)
                {
                    PluginContext.Log.Info(body);
                }
                string response = client.UploadString(url, method, body);
                if (auth)
                {
                    PluginContext.Log.Info(response);
                }
                error = null;
                return response;
            }
            catch (WebException e)
            {
                // When the server answered with an error status, its response body becomes the
                // error text and the result is null; no operator message is shown in this case.
                using var errorResponse = e.Response;
                var stream = errorResponse?.GetResponseStream();

                if (stream != null)
                {
                    using var reader = new StreamReader(stream);
                    var errorText = reader.ReadToEnd();
                    PluginContext.Log.Info(errorText);
                    error = errorText;
                    return null;
                }
                // Without a readable response, for example when the connection fails, the operator
                // also sees an on-screen error with the exception message.
                error = e.Message;
               
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + e.Message, "Elsavia");
                PluginContext.Log.Error(e.ToString());
                return null;
            }
            catch (Exception e)
            {
                // Any other exception is only logged; the caller gets its message as the error and
                // a null result.
                PluginContext.Log.Error(e.ToString());
                error = e.Message;
                return null;
            }
        }

        public static ClientResponse FindClient(string type, string identifier)
        {
            string phone = null;
            string cardTrack = null;
            string cardNumber = null;

            // An unrecognized type leaves all three identifiers null, so the request carries only
            // type and organizationId. For example, type "phone" sends phone, type and
            // organizationId.
            switch (type)
            {
                case "phone":
                    phone = identifier;
                    break;
                case "cardTrack":
                    cardTrack = identifier;
                    break;
                case "cardNumber":
                    cardNumber = identifier;
                    break;
            }


            string result, error;
            result = POST(new
            {
                phone,
                cardTrack,
                cardNumber,
                type,
                organizationId = OrgId
            }, Settings.Default.cloud_api_url + "loyalty/iiko/customer/info", out error);

            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<ClientResponse>(result);
        }
        public static CalculateResponse Calculate(ClientResponse info, Guid orderId)
        {

            // The order is looked up by id and its items are flattened with GetOrderItems. info
            // must not be null, because its fields are read before any request is made.
            var orderItems = Helper.GetOrderItems(PluginContext.Operations.GetOrderById(orderId).Items);

            string result, error;
            // checkSum is sent as a fixed string and is not computed from the items.
            result = POST(new
            {
                order = new
                {
                    orderId = orderId,
                    phone = info.phone,
                    customer = new
                    {
                        id = info.id,
                        name = info.name
                    },
                    items = orderItems,
                    checkSum = "DeliveryByClient"

                },
                organizationId = OrgId
            }, Settings.Default.cloud_api_url + "loyalty/iiko/calculate", out error);

            // A server error body and a transport failure both return null, so callers cannot tell
            // them apart by the result.
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<CalculateResponse>(result);
        }


    }

    /// <summary>
    /// Talks to a QR display on the same port setting as Display, at 9600 baud with 4 KB buffers.
    /// Each command is bracketed text ending in CRLF, encoded as UTF-8.
    /// </summary>
    public class Qr3
    {
        SerialPort sp;
        static Qr3 _instance;
        private Qr3(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.Open();
            // Background reader that logs each line the device sends, running as long as ReadLine
            // keeps returning.
            Task.Run(async () =>
            {
                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
                }
            });
        }
        public static Qr3 Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Qr3(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Writes the whole buffer and flushes the underlying stream. The log shows the command as
        /// text, including its trailing CRLF.
        /// </summary>
        void Send(byte[] command)
        {
            PluginContext.Log.Info(System.Text.Encoding.UTF8.GetString(command));
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        /// <summary>
        /// For example, qr "ABC" is sent as the bytes of "[QR]ABC\r\n". Port exceptions are logged
        /// and not rethrown, as in Version, Clear and Off.
        /// </summary>
        public void SendQr(string qr)
        {
            try
            {
                List<byte> bytes = new List<byte>();
                bytes.AddRange(System.Text.Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
                Send(bytes.ToArray());
            }
            catch(Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            
        }
        public void Version()
        {
            try
            {
                List<byte> bytes = new List<byte>();
                bytes.AddRange(System.Text.Encoding.UTF8.GetBytes("[V]\r\n"));
                Send(bytes.ToArray());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
        public void Clear()
        {
            try
            {
                List<byte> bytes = new List<byte>();
                bytes.AddRange(System.Text.Encoding.UTF8.GetBytes("[CQ]\r\n"));
                Send(bytes.ToArray());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
        public void Off()
        {
            try
            {
                List<byte> bytes = new List<byte>();
                bytes.AddRange(System.Text.Encoding.UTF8.GetBytes("[OFF]\r\n"));
                Send(bytes.ToArray());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
}
