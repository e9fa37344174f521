/*
 * Sends QR show and hide commands as JSON over HTTP to a customer-facing screen service, whose
 * base address and display type come from settings. Show builds a payload with a caption, the sum,
 * the hideAdvertise flag as logo and the image as a data URI, then posts it to /api/qr/show. Hide
 * posts the same type with an empty value to /api/qr/hide. Both methods catch every exception and
 * only log it, so network or service failures never reach the caller.
 */
using System;
using System.Net;
using System.Text;
using System.Windows.Controls;
using Newtonsoft.Json;
using Resto.Front.Api.SberbankQrV3Plugin.Properties;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    public static class CustomerQr
    {
        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                // The image bytes are labelled as GIF in the data URI, and Helper.Show saves its
                // bitmap as GIF before calling here, so the label matches that caller.
                var value = new
                {
                    type = Settings.Default.customer_qr_type,
                    value = new
                    {
                        text = text,
                        sum = sum,
                        logo = Properties.Settings.Default.hideAdvertise,
                        qr = "data:image/gif;base64," + Convert.ToBase64String(qr),
                    }
                };


                var wc = new WebClient();
                // UploadString encodes the body with this encoding, so a non-ASCII caption reaches
                // the service as UTF-8.
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add("Content-Type", "application/json");

                string json = JsonConvert.SerializeObject(value);
                // Logs the whole payload, including the base64 image.
                PluginContext.Log.Info(json);
                // UploadString sends the body with POST when no method is given.
                wc.UploadString(Properties.Settings.Default.customer_qr_url + "/api/qr/show", json);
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
                // The empty anonymous object serializes as {}.
                var value = new
                {
                    type = Settings.Default.customer_qr_type,
                    value = new { }
                };
                var wc = new WebClient();
                wc.Headers.Add("Content-Type", "application/json");

                string json = JsonConvert.SerializeObject(value);
                wc.UploadString(Properties.Settings.Default.customer_qr_url + "/api/qr/hide", json);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
}
