/*
 * Sends the QR to a customer-facing screen over HTTP. Show posts the caption, amount, advertising
 * flag and a GIF image as a data URI to {customer_qr_url}/api/qr/show, and Hide posts an empty
 * payload to /api/qr/hide. Both wrap the JSON in an object whose type comes from the
 * customer_qr_type setting and log the request first. Any failure is logged and swallowed, so
 * callers never see an exception.
 */
using System;
using System.Net;
using System.Text;

namespace Resto.Front.Api.TalviZa
{
    public static class CustomerQr
    {
        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                // The bytes are labelled as GIF because Helper.Show renders the QR in that format
                // before calling here.
                string req = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    type = Properties.Settings.Default.customer_qr_type,
                    payload = new
                    {
                        beforeText = text,
                        sum = sum,
                        hide = Properties.Settings.Default.hideAdvertise,
                        img = "data:image/gif;base64," + Convert.ToBase64String(qr)
                    }
                });
                PluginContext.Log.Info(req);
                using WebClient client = new WebClient();
                // UTF-8 keeps non-Latin captions, such as the default Cyrillic text, intact in the
                // request body.
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers.Add("Content-Type", "application/json");
                client.UploadString($"{Properties.Settings.Default.customer_qr_url}/api/qr/show", req);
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
                string req = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    type = Properties.Settings.Default.customer_qr_type,
                    payload = new
                    {
                    }
                });
                PluginContext.Log.Info(req);
                using WebClient client = new WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.UploadString($"{Properties.Settings.Default.customer_qr_url}/api/qr/hide", req);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
}
