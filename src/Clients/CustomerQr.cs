/*
 * Sends JSON commands over HTTP to a customer-facing QR display service. Show posts the configured
 * type, a text, a sum and a GIF image as a base64 data URI to the show endpoint. Hide posts the
 * same type with an empty data object to the hide endpoint. Both build the address from settings
 * and log the body before sending. Both catch every exception, so a failing service only produces
 * a log entry.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Brarovo.Front.Api.TallaRel.Clients
{
    public static class CustomerQr
    {
        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                // The bytes are labeled as GIF whatever they contain, so callers must pass GIF
                // data; Helper.Show saves its image in that format.
                var body = JsonConvert.SerializeObject(new
                {
                    type = Properties.Settings.Default.customer_qr_type,
                    data = new
                    {
                        orderNumber = text,
                        sum,
                        qr = "data:image/gif;base64," + Convert.ToBase64String(qr)
                    }

                });
                PluginContext.Log.Info(body);
                using var client = new WebClient { Encoding = Encoding.UTF8, Headers = { { "Content-Type", "application/json" } } };
                client.UploadString($"{Properties.Settings.Default.customer_qr_url}/api/qr/show", body);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
        public static void Hide()
        {
            try
            {
                var body = JsonConvert.SerializeObject(new
                {
                    type = Properties.Settings.Default.customer_qr_type,
                    data = new
                    {

                    }
                });
                PluginContext.Log.Info(body);
                using var client = new WebClient { Headers = { { "Content-Type", "application/json" } } };
                client.UploadString($"{Properties.Settings.Default.customer_qr_url}/api/qr/hide", body);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
}
