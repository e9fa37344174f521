/*
 * Drives a customer-facing QR screen over HTTP. Show posts JSON to {customer_qr_url}/api/qr/show;
 * the body holds the configured qr_type, the text, the formatted sum, the advertising flag and the
 * QR bytes as a base64 data URI labelled GIF. Hide posts the same qr_type with an empty data
 * object to /api/qr/hide. Both log the JSON before sending, and any serialization or network error
 * is logged rather than thrown to the caller.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public static class CustomerQr
    {
        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                var json = JsonConvert.SerializeObject(new
                {
                    qr_type = Properties.Settings.Default.customer_qr_type,
                    data = new
                    {
                        info = text,
                        sum = string.Format(Properties.Settings.Default.customer_sum_format, sum),
                        hide_advertise = Properties.Settings.Default.hideAdvertise,
                        qr = "data:image/gif;base64," + Convert.ToBase64String(qr)
                    }
                });
                PluginContext.Log.Info(json);
                using var wc = new WebClient { Encoding = Encoding.UTF8, Headers = { { "Content-Type", "application/json" } } };
                wc.UploadString(
                    $"{Properties.Settings.Default.customer_qr_url}/api/qr/show",
                    json
                );
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
        }

        public static void Hide()
        {
            try
            {
                var json = JsonConvert.SerializeObject(
                    new
                    {
                        qr_type = Properties.Settings.Default.customer_qr_type,
                        data = new { }
                    }
                );
                PluginContext.Log.Info(json);
                using var wc = new WebClient { Headers = { { "Content-Type", "application/json" } } };
                wc.UploadString(
                    $"{Properties.Settings.Default.customer_qr_url}/api/qr/hide",
                    json
                );
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
        }
    }
}
