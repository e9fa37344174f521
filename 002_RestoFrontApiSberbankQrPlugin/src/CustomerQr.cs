/*
 * Sends show and hide requests for a customer-facing QR display as JSON over HTTP. Show puts the
 * text, the sum and the QR image bytes inside an envelope whose type comes from settings. The
 * image bytes become a base64 GIF data URI. Show logs the payload and uploads it to the configured
 * base URL plus "/api/qr/show". Hide uploads the same envelope with an empty data object to
 * "/api/qr/hide". Both log any failure and swallow it, so callers never see an error.
 */
using System;
namespace Resto.Front.Api.SberbankQrPlugin
{
    public static class CustomerQr
    {
        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                // A null qr makes Convert.ToBase64String throw here, and the catch below takes it,
                // so nothing is sent.
                string data = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        type= Properties.Settings.Default.customer_qr_type,
                        data = new
                        {
                            text,
                            sum,
                            qr = "data:image/gif;base64,"+Convert.ToBase64String(qr)
                        }
                    });
                PluginContext.Log.Info(data);
                var request = new System.Net.WebClient();
                request.Headers.Add("Content-Type", "application/json");
                // UTF-8 lets non-ASCII characters in text reach the display intact.
                request.Encoding = System.Text.Encoding.UTF8;
                request.UploadString(Properties.Settings.Default.customer_qr_url + "/api/qr/show", data);
                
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
                // The empty anonymous object serializes as {}, so the envelope keeps the same
                // shape as in Show.
                string data = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    type = Properties.Settings.Default.customer_qr_type,
                    data = new
                    {
                    }
                });
                PluginContext.Log.Info(data);

                var request = new System.Net.WebClient();
                request.Headers.Add("Content-Type", "application/json");
                request.UploadString(Properties.Settings.Default.customer_qr_url + "/api/qr/hide", data);
            }
            catch(Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
}
