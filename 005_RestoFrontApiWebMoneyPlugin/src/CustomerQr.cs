/*
 * Tells a customer-facing display service over HTTP to show or hide a payment QR code. Show builds
 * a JSON body with the configured QR type, a caption, the formatted sum and the QR image as a
 * base64 GIF data URI, then posts it to the configured base URL plus "/api/qr/show". Hide posts
 * the same QR type with empty parameters to "/api/qr/hide". Both methods log the body before
 * sending and log and swallow any failure, so the caller is never interrupted by an unreachable
 * display.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Text;

namespace Resto.Front.Api.WebMoneyPlugin
{
    public static class CustomerQr
    {
        private static readonly Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger.PluginLogger _logger = new Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger.PluginLogger("CustomerQr");

        /// <summary>
        /// The qr bytes are embedded as-is after "data:image/gif;base64,", so they must already be
        /// GIF image data.
        /// </summary>
        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                // The sum is formatted with string.Format using the customer_sum_format setting,
                // so that setting must contain a "{0}" placeholder for the amount to appear.
                var body = JsonConvert.SerializeObject(new
                {
                    qrType = Resto.Front.Api.WebMoneyPlugin.Properties.Settings.Default.customer_qr_type,
                    parameters = new
                    {
                        bottomSign = text,
                        sum = string.Format(Resto.Front.Api.WebMoneyPlugin.Properties.Settings.Default.customer_sum_format, sum),
                        qr = "data:image/gif;base64," + Convert.ToBase64String(qr)
                    }
                });

                _logger.Info(body);

                WebClient client = new WebClient();
                // UTF-8 is set so a non-ASCII caption in bottomSign is sent intact.
                client.Encoding = Encoding.UTF8;
                client.Headers.Add("Content-Type", "application/json");
                client.UploadString(Resto.Front.Api.WebMoneyPlugin.Properties.Settings.Default.customer_qr_url + "/api/qr/show", body);
            }
            catch (Exception ex)
            {
                _logger.Error("Error on show customer QR", ex);
            }
        }

        public static void Hide()
        {
            try
            {
                var body = JsonConvert.SerializeObject(new
                {
                    qrType = Resto.Front.Api.WebMoneyPlugin.Properties.Settings.Default.customer_qr_type,
                    parameters = new
                    {
                    }
                });

                _logger.Info(body);

                // The empty parameters object still sends qrType, so the service knows which QR
                // kind to hide.
                WebClient client = new WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.UploadString(Resto.Front.Api.WebMoneyPlugin.Properties.Settings.Default.customer_qr_url + "/api/qr/hide", body);
            }
            catch (Exception ex)
            {
                _logger.Error("Error on hide customer QR", ex);
            }
        }
    }
}
