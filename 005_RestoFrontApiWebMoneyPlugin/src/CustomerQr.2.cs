using Newtonsoft.Json;
using System;
using System.Drawing.Imaging;
using System.Net;
using System.Text;

namespace Resto.Front.Api.WebMoneyPlugin
{
    /// <summary>
    /// Sends show and hide requests for the QR image on the customer display service. Failures are
    /// logged and swallowed, so a display outage never interrupts the cashier's flow.
    /// </summary>
    public static class CustomerQr
    {
        /// <summary>
        /// Takes the QR as raw image bytes, which go into a GIF data URI. The sum is rendered with
        /// the configurable format string customer_sum_format.
        /// </summary>
        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                var json = JsonConvert.SerializeObject(new
                {
                    qr_type = Properties.Settings.Default.customer_qr_type,
                    data = new
                    {
                        text = text,
                        sum = string.Format(Properties.Settings.Default.customer_sum_format, sum),
                        image = "data:image/gif;base64," + Convert.ToBase64String(qr)
                    }
                });
                PluginContext.Log.Info(json);

                // The UTF-8 encoding is set here so the text field reaches the display intact.
                // Hide sends an empty data object and does not set it.
                var client = new WebClient() { Encoding = Encoding.UTF8, Headers = { { "Content-Type", "application/json" } } };

                var response = client.UploadString(Properties.Settings.Default.customer_qr_url + "/api/qr/show", json);
            }
            catch (Exception e) { PluginContext.Log.Error(e.ToString()); }
        }

        /// <summary>
        /// Sends only qr_type with an empty data object to clear the display. Errors are logged,
        /// not thrown.
        /// </summary>
        public static void Hide()
        {
            try
            {
                var json = JsonConvert.SerializeObject(new
                {
                    qr_type = Properties.Settings.Default.customer_qr_type,
                    data = new { }
                });
                PluginContext.Log.Info(json);

                var client = new WebClient() { Headers = { { "Content-Type", "application/json" } } };

                var response = client.UploadString(Properties.Settings.Default.customer_qr_url + "/api/qr/hide", json);
            }
            catch (Exception e) { PluginContext.Log.Error(e.ToString()); }
        }
    }
}
