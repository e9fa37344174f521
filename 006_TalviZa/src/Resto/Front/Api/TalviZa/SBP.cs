/*
 * Builds payment QR strings and talks to the payment server for state checks and refunds. GetQr
 * fills the qrFormat template and returns a QrResponse holding the values the later calls need.
 * GetState and Cancel post JSON built from that response to paths under the server setting through
 * Send. Send adds the auth token and department headers, logs the request and the reply, and turns
 * any failure into null. CancelAndReturn reads the stored record for an order, decides whether a
 * refund request is needed, and saves CANCELED when the order counts as cancelled.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System;
using System.Net;
using System.Text;

namespace Resto.Front.Api.TalviZa
{
    public static class SBP
    {
        internal static QrResponse GetQr(IOrder order, decimal sum)
        {
            // Milliseconds since the Unix epoch in UTC. The same value goes into the QR and into
            // the response, so state requests repeat what the QR carried.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Example with the default format: merchant M1, sum 150.5, tips off gives
            // "i1k0_M1;150.50;<order id>;0;<ms>". The amount is the sum argument, the one stored
            // in the response, written with a dot in any culture.
            var qr = Properties.Settings.Default.qrFormat
                .Replace("{merchantCode}", Properties.Settings.Default.merchantCode)
                .Replace("{amount}", sum.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{checkID}", order.Id.ToString())
                .Replace("{tip_available}", Properties.Settings.Default.tipsEnabled ? "1" : "0")
                .Replace("{timestamp}", timestamp.ToString());
            return new QrResponse()
            {
                qr = qr,
                checkId = order.Id.ToString(),
                timestamp = timestamp,
                sum = sum
            };
        }

        public static StateResponse GetState(QrResponse qr)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<StateResponse>(
                Send(new
                {
                    checkId = qr.checkId,
                    timestamp = qr.timestamp,
                    sum = qr.sum,
                    merchantCode = Properties.Settings.Default.merchantCode,
                }, "POST", "/api/QRPayment/GetPaymentState"));
        }

        /// <summary>
        /// Returns false with no error when no record or no QR response is stored, and returns true
        /// at once when the record is already CANCELED. When no payment state was ever stored, it
        /// only marks the record CANCELED and returns true, with no refund sent. Otherwise it
        /// requests a refund and needs a transaction id back; an empty or missing one sets the
        /// error text. Any exception is logged and gives false.
        /// </summary>
        public static bool CancelAndReturn(Guid id, out string error)
        {
            error = null;
            try
            {
                var data = TalviZa.Storage.GetData(id);
                if (data == null)
                {
                    return false;
                }
                if (data.response == null)
                {
                    return false;
                }
                if (data.status == OrderStatusEnum.CANCELED)
                {
                    return true;
                }
                if (data.state == null)
                {
                    data.status = OrderStatusEnum.CANCELED;
                    TalviZa.Storage.Save();
                    return true;
                }
                var response = Cancel(data.response, data.state);
                // A null response also lands here, because the null-conditional yields null and
                // IsNullOrEmpty treats that as empty.
                if (string.IsNullOrEmpty(response?.transactionId))
                {
                    error = "Ошибка при возврате";
                    return false;
                }
                if (response != null)
                {
                    data.status = OrderStatusEnum.CANCELED;
                    TalviZa.Storage.Save();
                }
                return (response != null);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return false;
            }
        }

        public static Data Cancel(QrResponse qr, StateResponse state)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Data>(
                Send(new
                {
                    checkId = qr.checkId,
                    transactionId = state.data.transactionId,
                    sum = qr.sum
                }, "POST", "/api/QRPayment/Refund "));
        }

        private static string Send(object request, string method, string path)
        {
            try
            {
                // Null properties are left out of the JSON rather than sent as null.
                string req = Newtonsoft.Json.JsonConvert.SerializeObject(request, new Newtonsoft.Json.JsonSerializerSettings()
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });
                // Trimming both sides leaves exactly one slash: server "srv/" and path "/api/x"
                // give "srv/api/x".
                string url = $"{Properties.Settings.Default.server.TrimEnd('/')}/{path.TrimStart('/')}";
                WebClient client = new WebClient
                {
                    Headers = {
                        { "Content-Type", "application/json" },
                        { "ServiceAuthToken", Properties.Settings.Default.serviceAuthToken }
                    }
                };
                // Identifies the terminal by the host restaurant's department id on every request.
                client.Headers.Add("X-Device", PluginContext.Operations.GetHostRestaurant().DepartmentId.ToString());
                client.Encoding = Encoding.UTF8;
                PluginContext.Log.Info(url);
                PluginContext.Log.Info(req);
                string resp = client.UploadString(url, method, req);
                PluginContext.Log.Info(resp);
                return resp;
            }
            catch (WebException we)
            {
                // An HTTP error that has a body gets that body logged as info; either way the
                // caller gets null.
                var stream = we.Response?.GetResponseStream();
                if (stream != null)
                {
                    var sr = new System.IO.StreamReader(stream);
                    var resp=sr.ReadToEnd();
                    PluginContext.Log.Info(resp);
                    return null;
                }
                else
                {
                    PluginContext.Log.Error(we.ToString());
                    return null;
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return null;
            }
        }
    }
}
