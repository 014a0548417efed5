/*
 * Reads and creates collecting members on a remote REST service, using WebClient with the api key
 * sent in the x-api-key header. GetUserInfo goes through Get (HTTP GET), and RegisterUser goes
 * through Send (HTTP PUT with a JSON body). Both helpers catch exceptions and return null with the
 * message in the out error, so callers check error before deserializing. The static TipSettings
 * decides which restaurant id RegisterUser registers into.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;
using System;
using System.IO;
using System.Net;

namespace Brarovo.Front.Api.TallaRel.Clients
{
    public static class Elsavia
    {
        /// <summary>
        /// The collecting ids of the restaurant that RegisterUser registers members in.
        /// </summary>
        internal static TipSettings TipSettings { get; set; } = new TipSettings();

        /// <summary>
        /// Fetches one member, for example path "collectings/r1/members/abc" for restaurant "r1"
        /// and user "abc". Returns null when Get reports an error, otherwise the deserialized body.
        /// </summary>
        public static ElsaviaUserInfo GetUserInfo(string user, out string error, string restaurant_id)
        {
            string result = Get("collectings/" + restaurant_id + "/members/" + user, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<ElsaviaUserInfo>(result);
        }

        /// <summary>
        /// Serializes request with null properties left out and PUTs it. On success, error is null
        /// and the raw response text is returned.
        /// </summary>
        private static string Send(string path, object request, out string error)
        {
            try
            {
                var client = new WebClient
                {
                    Encoding = System.Text.Encoding.UTF8
                };
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                client.Headers.Add("x-api-key", Settings.Default.api_key);

                string json_request = JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                // A trailing '?' is trimmed from the configured server, so a base ending "v1/?"
                // becomes "v1/" before the relative path is appended.
                var url = Settings.Default.server.TrimEnd(new char[] { '?' }) + path;

                PluginContext.Log.Info(url + "\r\n" + json_request);

                string response = client.UploadString(url, "PUT", json_request);

                PluginContext.Log.Info(response);
                error = null;

                return response;

            }
            catch (WebException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // An HTTP error carries a response, whose body becomes error. With no response, as
                // on a connection failure, error falls back to ex.Message.
                using var errorResponse = ex.Response;
                var responseStream = errorResponse?.GetResponseStream();

                if (responseStream != null)
                {
                    using var reader = new StreamReader(responseStream);
                    error = reader.ReadToEnd();
                    PluginContext.Log.Error(error);
                    // A body such as {"errorCode":"X"} reduces error to "X". A JSON body without
                    // errorCode keeps the whole body.
                    if (error.StartsWith("{"))
                    {
                        error = JObject.Parse(error).GetValue("errorCode")?.ToString() ?? error;
                    }
                    return null;
                }
                else
                {
                    error = ex.Message;
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a bad server setting, is logged and reported through
                // its message.
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Same flow and error handling as Send, but sends a GET with no body and no content type.
        /// </summary>
        private static string Get(string path, out string error)
        {
            try
            {
                var client = new WebClient
                {
                    Encoding = System.Text.Encoding.UTF8
                };
                client.Headers.Add("x-api-key", Settings.Default.api_key);

                var url = Settings.Default.server.TrimEnd(new char[] { '?' }) + path;

                PluginContext.Log.Info(url);

                string response = client.DownloadString(url);

                PluginContext.Log.Info(response);
                error = null;

                return response;

            }
            catch (WebException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                using var errorResponse = ex.Response;
                var responseStream = errorResponse?.GetResponseStream();
                if (responseStream != null)
                {
                    using var reader = new StreamReader(responseStream);
                    error = reader.ReadToEnd();
                    PluginContext.Log.Error(error);
                    if (error.StartsWith("{"))
                    {
                        error = JObject.Parse(error).GetValue("errorCode")?.ToString() ?? error;
                    }
                    return null;
                }
                else
                {
                    error = ex.Message;
                    return null;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        internal static ElsaviaUserInfo RegisterUser(string phone_hash, string cellPhone, string name, bool manager, out string error)
        {
            string restaurant_id;
            // A number starting with "+" goes to restaurant_id2, but only when dop_init_string is
            // set. Otherwise it goes to restaurant_id.
            if (cellPhone.StartsWith("+") && !string.IsNullOrEmpty(Settings.Default.dop_init_string))
                restaurant_id = TipSettings.restaurant_id2;
            else
                restaurant_id = TipSettings.restaurant_id;


            // phone_hash is the member key in the path. msisdn has every "+" removed, so "+123" is
            // sent as "123". A manager gets role ADMIN and anyone else gets MEMBER.
            string result = Send("collectings/" + restaurant_id + "/members/" + phone_hash, new ElsaviaUserInfo { msisdn = cellPhone.Replace("+", ""), name = name, pageDescription = "", pageTitle = "", role = manager ? "ADMIN" : "MEMBER" }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<ElsaviaUserInfo>(result);
        }
    }
}
