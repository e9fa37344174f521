/*
 * Talks to the WebMoney POS service: it builds a payment QR code, checks an invoice, refunds,
 * cancels and pays by token. Each network method follows one pattern. It signs a string made from
 * Settings.Default.pos_id plus request fields through Sign. It then posts an XML w3s.request to
 * Settings.Default.server plus an endpoint path, deserializes the reply into W3sresponse, and
 * treats Retval "0" as success. reqn is DateTime.Now.Ticks, so each call carries a new request
 * number. Successful checks, refunds and cancels record the order's new state in Storage, keyed by
 * the order number.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Xml.Serialization;
using Resto.Front.Api.Exceptions;
using Newtonsoft.Json;
using System.Globalization;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.WebMoneyPlugin.Properties;
namespace Resto.Front.Api.WebMoneyPlugin
{
    public static class WebMoney
    {
        /// <summary>
        /// The input is lowercased and MD5-hashed, and the 16 hash bytes are summed into one byte.
        /// The result is therefore always in the range 0 to 255.
        /// </summary>
        static int GetControlSum(string input)
        {
            PluginContext.Log.Info("Get Control sum");

            using (MD5 md5 = MD5.Create()) {
                //получаем байты строки
                byte[] message = Encoding.ASCII.GetBytes(input.ToLower());

                //сумма байтов хэша - контрольная сумма

                return ComputeAdditionChecksum(md5.ComputeHash(message));
            }
        }/// <summary>
		  /// Общий метод вычисления суммы контроля, просто побайтово суммирует передаваемый массив
		  /// </summary>
		  /// <returns>сумма всех байт</returns>
		  /// <param name="data">массив данных</param>
        public static byte ComputeAdditionChecksum(byte[] data)
        {
            // Byte addition wraps modulo 256 in the default unchecked context. For example, bytes
            // 200 and 100 give 300 - 256 = 44. An empty array gives 0.
            byte retVal = 0;

            foreach (var d in data) {
                retVal += d;
            }

            return retVal;
        }
        
        /// <summary>
        /// For ptype "default" the QR string is built locally with no network call. Any other ptype
        /// asks the server's generate_qr_code endpoint for it. Every failure leaves as
        /// PaymentActionFailedException carrying the original message.
        /// </summary>
        public static string GetQrCode(Guid orderId, decimal amount,string ptype, string number)
        {
            try
            {
                PluginContext.Log.InfoFormat("Order id is {0}", orderId);
                var order = PluginContext.Operations.GetOrderById(orderId);
                PluginContext.Log.InfoFormat("Order number {0}", number);
                var reqn = DateTime.Now.Ticks;
                // The signed line is pos_id, then the order number, then ptype, then reqn, joined
                // without separators.
                var message = Settings.Default.pos_id + number + ptype + reqn.ToString();
                PluginContext.Log.InfoFormat("Line for sign is {0}", message);
                if (ptype == "default") {
                    var sum = amount.ToString("0.00", CultureInfo.InvariantCulture);
                    // Whole amounts lose their decimals: 150 becomes "150.00" and then "150",
                    // while 150.5 stays "150.50". The invariant culture already gives a dot, so
                    // the comma replace changes nothing.
                    sum = sum.Replace(".00", "");
                    var data = string.Format("p={0}&order_id={1}&s={2}", Settings.Default.pos_id, number, sum.Replace(",", ".").Replace(".00", ""));
                    // The control sum covers the signed line plus "&" plus SecretKey. The
                    // resulting URI carries only agent_id, pos_id, the order number, the sum and
                    // this checksum.
                    var c = GetControlSum(message + "&" + Settings.Default.SecretKey);
                    return String.Format("wmk:pay-at-pos?a={0}&{1}&c={2}", Settings.Default.agent_id, data, c);
                }
                else {
                    // This branch uses the SHA-256 signature, and the amount is sent with its
                    // comma replaced by a dot.
                    var sign = Sign(message);
                    var request = string.Format(@"<w3s.request>
    <sign>{0}</sign>
    <reqn>{1}</reqn>
    <generate_qr_code>
            <posid>{3}</posid> 
            <orderid>{2}</orderid>
            <amount>{4}</amount> 
            <ptype>{5}</ptype> 
    </generate_qr_code>
</w3s.request>", sign, reqn, number, Settings.Default.pos_id, amount.ToString().Replace(",", "."), ptype);
                    PluginContext.Log.Info(request);
                    WebClient client = new WebClient();
                    var response = client.UploadString(Settings.Default.server + "/generate_qr_code", request);
                    PluginContext.Log.InfoFormat(response);
                    XmlSerializer ser = new XmlSerializer(typeof(W3sresponse));
                    var reader = new StringReader(response);

                    var ret = ser.Deserialize(reader) as W3sresponse;

                    // A non-zero Retval becomes an exception with Retdesc, which the catch below
                    // wraps again.
                    if (ret.Retval != "0")
                        throw new Exception(ret.Retdesc);

                    var qr = ret.QR;
                    if (qr == null)
                    {
                        throw new PaymentActionFailedException("Ошибка формирования QR кода");
                    }
                    return qr.Qr;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including PaymentActionFailedException thrown above, are logged and
                // rewrapped, keeping only the message.
                PluginContext.Log.Info(ex.Message);
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                PluginContext.Log.Info("Finally for create qr code");
            }
        }

        /// <summary>
        /// The hash is SHA-256 over the ASCII bytes, returned as uppercase hex without dashes, 64
        /// characters. Any exception returns null.
        /// </summary>
        public static string HashCode(string str)
        {

            try
            {
                SHA256 sha = new SHA256CryptoServiceProvider();
                return BitConverter.ToString(sha.ComputeHash(new ASCIIEncoding().GetBytes(str))).Replace("-", "");
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// The result is lowercased. A null hash would throw here, and Sign catches that.
        /// </summary>
        public static string getHashSha256(string text)
        {
            PluginContext.Log.Info("GetHashSHA256");
            var hashedResponse = HashCode(text);
            PluginContext.Log.Info("Hash: " + hashedResponse.ToLower());
            return hashedResponse.ToLower();
        }

        /// <summary>
        /// SecretKey is appended to the message before hashing, so the signature is the lowercase
        /// SHA-256 hex of message plus key. Null is returned and the exception logged on failure.
        /// </summary>
        public static string Sign(string originalMessage)
        {
            try
            {
                originalMessage += Settings.Default.SecretKey;
                return getHashSha256(originalMessage);
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Проверка оплаты
        /// </summary>
        /// <param name="orderId">Id заказа</param>
        /// <param name="number">number заказа</param>
        /// <param name="context">Контекст процессинга платежа</param>
        /// <param name="card">Окно ввода данных карты</param>
        public static decimal CheckPayment(Guid orderId, string number, IViewManager viewManager, IPaymentDataContext context,CardWindow card = null)
        {
            try
            {
                PluginContext.Log.InfoFormat("Order id is {0}", orderId);
                var order = PluginContext.Operations.GetOrderById(orderId);
                long reqn = DateTime.Now.Ticks;
                // The signed line for a check has only pos_id and reqn, with no order number.
                var message = Settings.Default.pos_id + reqn.ToString();

                PluginContext.Log.InfoFormat("Line for sign is {0}", message);

                PluginContext.Log.InfoFormat("Order number {0}", number);

                var sign = Sign(message);
                var request = string.Format(@"<w3s.request>
    <wmid>{5}</wmid>
    <sign>{0}</sign>
    <reqn>{1}</reqn>
    <outinvoices>
        <order>
            <orderid>{2}</orderid>
        </order>
    </outinvoices>
    <posid>{3}</posid>
    <agent_id>{4}</agent_id>
    <crs_id>1</crs_id>
</w3s.request>", sign, reqn, number, Settings.Default.pos_id, Settings.Default.agent_id,Settings.Default.wmid);

                PluginContext.Log.Info(request);
                WebClient client = new WebClient();
                var response = client.UploadString(Settings.Default.server + "/get_outinvoices", request);

                PluginContext.Log.InfoFormat(response);
                XmlSerializer ser = new XmlSerializer(typeof(W3sresponse));
                var reader = new StringReader(response);

                var ret = ser.Deserialize(reader) as W3sresponse;

                if (ret.Retval != "0")
                    throw new Exception(ret.Retdesc);

                var invoice = ret.Invoices;

                if (invoice == null)
                {
                    throw new Exception(Resources.NotFound);
                }

                // Only states 2 and 5 count as paid. The reply is stored as rollback data, the
                // card window is closed, a notification is shown, and the order number is saved as
                // Paid. The invoice amount is then returned.
                if (invoice.State == 2 || invoice.State == 5)
                {
                    PluginContext.Log.Info("Success");
                    if (context != null) {
                        context.SetRollbackData(ret);
                    }
                    // The close runs through the dispatcher on the UI thread. When no window was
                    // passed it does nothing.
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        card?.Close();
                    }));
                    PluginContext.Operations.AddNotificationMessage("Счет был успешно оплачен", "Webmoney");
                    // The state is written, and Storage.Save follows immediately.
                    Storage.SetState(number, OrderStatusEnum.Paid);
                    Storage.Save();
                    return ret.Invoices.Amount;
                }
                else
                {
                    switch (invoice.State)
                    {
                        case -2:
                            {
                                throw new Exception(Resources.Expired);
                            }
                        case -1:
                            {
                                throw new Exception(Resources.NotFound);
                            }
                        case 0:
                            {
                                throw new Exception(Resources.NotPaid);
                            }
                        case 3:
                            {
                                throw new Exception(Resources.Rejected);
                            }
                        case -3:
                            {
                                throw new Exception(Resources.UnknownOrder);
                            }
                        case 6:
                            {
                                throw new PaymentActionFailedException("Платеж отклонен");
                            }
                        case 12:
                            {
                                throw new PaymentActionFailedException("Внутренняя ошибка сервиса");
                            }
                        // States with no case here, for example 1 or 4, return 0 instead of
                        // throwing.
                        default:
                            return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the state-specific exceptions above, is rethrown as
                // PaymentActionFailedException with the same message.
                PluginContext.Log.Info(ex.Message);
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                PluginContext.Log.Info("Finally for collect data");
            }
        }
        /// <summary>
        /// Posts a refund to refund_order for the order number and amount. Retval "0" marks the
        /// order Returned in Storage and returns true. Unlike CheckPayment, Storage.Save is not
        /// called here. Any other outcome throws.
        /// </summary>
        public static bool ReturnPayment(Guid orderId, decimal amount, string number)
        {
            try
            {
                PluginContext.Log.InfoFormat("Order id is {0}", orderId);
                var order = PluginContext.Operations.GetOrderById(orderId);
                long reqn = DateTime.Now.Ticks;
                var message = Settings.Default.pos_id + number + reqn.ToString();

                PluginContext.Log.InfoFormat("Line for sign is {0}", message);

                PluginContext.Log.InfoFormat("Order number {0}", number);

                var sign = Sign(message);

                var sum = amount.ToString("0.00", CultureInfo.InvariantCulture);

                // The amount is formatted like the QR sum: 200 becomes "200", and 99.9 becomes
                // "99.90".
                sum = sum.Replace(".00", "").Replace(",", ".").Replace(".00", "");
                var request = string.Format(@"<w3s.request>
    <wmid>{0}</wmid>
    <reqn>{1}</reqn>
    <sign>{2}</sign>   
    <refundorder>
        <orderid>{3}</orderid>
        <posid>{4}</posid>
        <amount>{5}</amount>
    </refundorder>
</w3s.request>", Settings.Default.wmid, reqn, sign, number, Settings.Default.pos_id, sum);

                PluginContext.Log.Info(request);
                WebClient client = new WebClient();
                var response = client.UploadString(Settings.Default.server + "/refund_order", request);
                PluginContext.Log.InfoFormat(response);
                XmlSerializer ser = new XmlSerializer(typeof(W3sresponse));
                var reader = new StringReader(response);

                var ret = ser.Deserialize(reader) as W3sresponse;
                if (ret == null)
                {
                    throw new PaymentActionFailedException("Не удалось разобрать ответ");
                }

                if (ret.Retval == "0")
                {
                    Storage.SetState(number, OrderStatusEnum.Returned);
                    return true;
                }

                // RefundInProcess gets its own message asking to retry the refund later. Every
                // other Retdesc is passed through as is.
                if (ret.Retdesc == "RefundInProcess") {
                    throw new PaymentActionFailedException("Запрос отправлен. Повторите возврат через время");
                }
                throw new PaymentActionFailedException(ret.Retdesc);
            }
            catch (PaymentActionFailedException) {
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                PluginContext.Log.Info("Finally for ReturnPayment");
            }
        }

        /// <summary>
        /// Cancels the order through cancel_order. Retval "0" marks it Rejected in Storage and
        /// returns true. Failures are reported as false rather than thrown, whether the cause is a
        /// bad reply, a network error or a parse error.
        /// </summary>
        public static bool RejectPayment(Guid orderId, string number) {
            try {
                long reqn = DateTime.Now.Ticks;
                var message = Settings.Default.pos_id + number + reqn.ToString();

                PluginContext.Log.InfoFormat("Line for sign is {0}", message);

                PluginContext.Log.InfoFormat("Order number {0}", number);

                var sign = Sign(message);
                var request = string.Format(@"<w3s.request>
    <wmid>{0}</wmid>
    <reqn>{1}</reqn>
    <sign>{2}</sign>   
    <cancelorder>
        <orderid>{3}</orderid>
        <posid>{4}</posid>
    </cancelorder>
</w3s.request>", Settings.Default.wmid, reqn, sign, number, Settings.Default.pos_id);

                PluginContext.Log.Info(request);
                WebClient client = new WebClient();
                var response = client.UploadString(Settings.Default.server + "/cancel_order", request);
                PluginContext.Log.InfoFormat(response);
                XmlSerializer ser = new XmlSerializer(typeof(W3sresponse));
                var reader = new StringReader(response);

                var ret = ser.Deserialize(reader) as W3sresponse;

                if (ret == null)
                {
                    throw new PaymentActionFailedException("Не удалось разобрать ответ");
                }

                if (ret.Retval == "0")
                {
                    Storage.SetState(number, OrderStatusEnum.Rejected);
                    return true;
                }
                else {
                    return false;
                }
            }
            catch (PaymentActionFailedException) {
                // No logging happens for this exception type, unlike the general catch.
                return false;
            }
            catch (Exception ex) {
                PluginContext.Log.Info(ex.Message);
                return false;
            }
            finally
            {
                PluginContext.Log.Info("Finally for RejectPayment");
            }
        }

        /// <summary>
        /// Pays with a token and returns the whole parsed reply on success. With no try block,
        /// network and XML errors propagate as their own exception types. A non-zero Retval throws
        /// PaymentActionFailedException with Retdesc.
        /// </summary>
        public static W3sresponse TokenPayment(string token, decimal amount)
        {
            long reqn = DateTime.Now.Ticks;
            // Here the signature covers pos_id and the token only. reqn is sent in the request but
            // is not signed.
            var message = Settings.Default.pos_id + token;

            PluginContext.Log.InfoFormat("Line for sign is {0}", message);

            PluginContext.Log.InfoFormat("Token {0}", token);

            var sign = Sign(message);

            var sum = amount.ToString("0.00", CultureInfo.InvariantCulture);

            sum = sum.Replace(".00", "").Replace(",", ".").Replace(".00", "");
            var request = string.Format(@"<w3s.request>
    <reqn>{0}</reqn>
    <sign>{1}</sign>   
    <token_payment>
        <pos_id>{2}</pos_id>
        <token>{3}</token>
        <amount>{4}</amount>
    </token_payment>
</w3s.request>", reqn , sign, Settings.Default.pos_id, token , sum);

            PluginContext.Log.Info(request);
            WebClient client = new WebClient();
            var response = client.UploadString(Settings.Default.server + "/token_payment", request);
            PluginContext.Log.InfoFormat(response);
            XmlSerializer ser = new XmlSerializer(typeof(W3sresponse));
            var reader = new StringReader(response);

            var ret = ser.Deserialize(reader) as W3sresponse;
            if (ret == null)
            {
                throw new PaymentActionFailedException("Не удалось разобрать ответ");
            }

            if (ret.Retval == "0")
            {
                return ret;
            }
            throw new PaymentActionFailedException(ret.Retdesc);
        }
    }
}
