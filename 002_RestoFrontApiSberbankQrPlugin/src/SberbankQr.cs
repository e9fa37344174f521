/*
 * Talks to the bank's QR payment API. It gets client-credential tokens for each scope and caches
 * them in the plugin settings, creates a QR order from the front order's live items, and charges a
 * code shown by the guest. It also polls order status, revokes unpaid orders and refunds paid
 * ones. Every request method first calls GetToken for its own token kind and builds a web client
 * from the configured certificate file. It adds the client id, bearer token and a fresh request
 * id, posts a serialized request object and deserializes the reply. Failures never reach the
 * caller: each method logs them and returns null, and CancelAndReturn combines stored payment data
 * with the revoke and refund calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;
using Resto.Front.Api.SberbankQrV3Plugin;
using Resto.Front.Api.SberbankQrPlugin.Properties;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Resto.Front.Api.SberbankQrPlugin
{
    public static class SberbankQr
    {
        /// <summary>
        /// The four order endpoints share one host path, while the pay endpoint uses a separate
        /// port and path; its token also comes from a separate token server (see the CreatePayload
        /// branch of GetToken). Each address is a setting whose default is the bank's address.
        /// </summary>
        private static string OrderCreationUrl => Settings.Default.order_creation_url;
        private static string OrderStatusUrl => Settings.Default.order_status_url;
        private static string OrderRevocationUrl => Settings.Default.order_revocation_url;
        private static string OrderCancelUrl => Settings.Default.order_cancel_url;
        private static string OrderPayUrl => Settings.Default.order_pay_url;

        /// <summary>
        /// One logger serves every method; each message is tagged with the calling method's name,
        /// and the Order variants also carry the order id.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger("SberbankQr");

        /// <summary>
        /// Replaces the values of the named top-level properties with "***" and returns the object
        /// re-indented, so secrets in a JSON body never reach the log. Nested properties with the
        /// same name are left alone. If the text is not a JSON object, such as an HTML error page
        /// or a JSON array, parsing throws and the text is returned unchanged, so logging never
        /// fails because of the masking.
        /// </summary>
        private static string MaskJsonValues(string json, params string[] names)
        {
            try
            {
                var obj = JObject.Parse(json);
                foreach (var name in names)
                {
                    // Only properties that are present are masked; a name that is absent is not
                    // added to the output.
                    if (obj[name] != null)
                        obj[name] = "***";
                }
                return obj.ToString(Formatting.Indented);
            }
            catch (JsonException)
            {
                return json;
            }
        }

        /// <summary>
        /// Returns a bearer token for the given kind, reusing the cached one from the settings
        /// while it has not expired. Otherwise it requests a new one with that kind's scope, caches
        /// the token and its expiry, and saves the settings so the cache survives a restart.
        /// Returns null when the token request fails or the reply has no access_token, and for any
        /// kind not listed. Every request method treats a null or empty result as a reason to
        /// return null without calling the API.
        /// </summary>
        public static string GetToken(TokenType type)
        {
            switch (type)
            {
                case TokenType.Create:
                    var key = Settings.Default.token_create;
                    // A token is renewed when nothing is cached yet or its stored expiry time has
                    // been reached.
                    if (string.IsNullOrEmpty(key) || Settings.Default.token_create_expires <= DateTime.Now)
                    {
                        var token = GenerateToken(Settings.Default.token_create_scope);
                        if (token != null && !string.IsNullOrEmpty(token.access_token))
                        {
                            Settings.Default.token_create = token.access_token;
                            // The expiry is stored 5 seconds early so a token is not sent at the
                            // very end of its life. With expires_in = 3600, a token obtained at
                            // 12:00:00 is cached until 12:59:55.
                            Settings.Default.token_create_expires = DateTime.Now.Add(TimeSpan.FromSeconds(token.expires_in - 5));
                            Settings.Default.Save();
                            return Settings.Default.token_create;
                        }
                        else
                        {
                            // Nothing is cached on failure, so the next call tries again.
                            return null;
                        }

                    }
                    else
                    {
                        return key;
                    }

                case TokenType.Status:
                    var status_key = Settings.Default.token_status;
                    if (string.IsNullOrEmpty(status_key) || Settings.Default.token_status_expires <= DateTime.Now)
                    {
                        var token = GenerateToken(Settings.Default.token_status_scope);
                        if (token != null && !string.IsNullOrEmpty(token.access_token))
                        {
                            Settings.Default.token_status = token.access_token;
                            Settings.Default.token_status_expires = DateTime.Now.Add(TimeSpan.FromSeconds(token.expires_in - 5));
                            Settings.Default.Save();
                            return Settings.Default.token_status;
                        }
                        else
                        {
                            return null;
                        }

                    }
                    else
                    {
                        return status_key;
                    }

                case TokenType.Revoke:
                    var revoke_key = Settings.Default.token_revoke;
                    if (string.IsNullOrEmpty(revoke_key) || Settings.Default.token_revoke_expires <= DateTime.Now)
                    {
                        var token = GenerateToken(Settings.Default.token_revoke_scope);
                        if (token != null && !string.IsNullOrEmpty(token.access_token))
                        {
                            Settings.Default.token_revoke = token.access_token;
                            Settings.Default.token_revoke_expires = DateTime.Now.Add(TimeSpan.FromSeconds(token.expires_in - 5));
                            Settings.Default.Save();
                            return Settings.Default.token_revoke;
                        }
                        else
                        {
                            return null;
                        }

                    }
                    else
                    {
                        return revoke_key;
                    }

                case TokenType.Cancel:
                    var cancel_key = Settings.Default.token_cancel;
                    if (string.IsNullOrEmpty(cancel_key) || Settings.Default.token_cancel_expires < DateTime.Now)
                    {
                        var token = GenerateToken(Settings.Default.token_cancel_scope);
                        if (token != null && !string.IsNullOrEmpty(token.access_token))
                        {
                            Settings.Default.token_cancel = token.access_token;
                            Settings.Default.token_cancel_expires = DateTime.Now.Add(TimeSpan.FromSeconds(token.expires_in - 5));
                            Settings.Default.Save();
                            return Settings.Default.token_cancel;
                        }
                        else
                        {
                            return null;
                        }

                    }
                    else
                    {
                        return cancel_key;
                    }

                case TokenType.CreatePayload:
                    var payload = Settings.Default.token_payload;
                    if (string.IsNullOrEmpty(payload) || Settings.Default.token_payload_expires < DateTime.Now)
                    {
                        // The payload token uses a fixed scope and a different token server,
                        // passed as the server argument, instead of the configured scope setting
                        // and server_scope.
                        var token = GenerateToken("https://api.sberbank.ru/qr/order.pay", Settings.Default.token_payload_url);
                        if (token != null && !string.IsNullOrEmpty(token.access_token))
                        {
                            Settings.Default.token_payload = token.access_token;
                            Settings.Default.token_payload_expires = DateTime.Now.Add(TimeSpan.FromSeconds(token.expires_in - 5));
                            Settings.Default.Save();
                            return Settings.Default.token_payload;
                        }
                        else
                        {
                            return null;
                        }

                    }
                    else
                    {
                        return payload;
                    }

                default:
                    return null;
            }
        }

        /// <summary>
        /// Posts a form-encoded client_credentials grant for the given scope to the token
        /// server. Authentication is Basic, built from the client id and secret. Returns the
        /// deserialized TokenResponse, or null on any failure, after logging the request and the
        /// masked reply. GetToken is the caller that caches the result.
        /// </summary>
        public static TokenResponse GenerateToken(string scope, string server = null)
        {
            try
            {
                // A null, empty or whitespace server falls back to the configured server_scope.
                if (string.IsNullOrWhiteSpace(server))
                {
                    server = Settings.Default.server_scope;
                }

                _logger.Info($"GenerateToken: type = {scope}, server = {server}", "GenerateToken");
                // The certificate is loaded from file with its password on every call. A missing
                // file or wrong password throws here, and the general catch below turns that into
                // a null result.
                using (var wc = new CertificateWebClient(new X509Certificate2(Settings.Default.certificate_path, Settings.Default.certificate_password)))
                {
                    wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    wc.Headers.Add("X-IBM-Client-Id", Settings.Default.client_id);
                    // The Basic credential is the base64 of the UTF-8 bytes of
                    // "client_id:client_secret".
                    wc.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Settings.Default.client_id + ":" + Settings.Default.client_secret)));
                    // Each request gets a new id: a GUID without dashes, which is 32 hex
                    // characters.
                    wc.Headers.Add("RqUID", Guid.NewGuid().ToString().Replace("-", ""));


                    var parameters = new NameValueCollection();
                    parameters.Add("grant_type", "client_credentials");
                    parameters.Add("scope", scope);

                    // Every header is logged, but the Authorization value is replaced by "***";
                    // the name comparison ignores case.
                    foreach (var header in wc.Headers.AllKeys)
                    {
                        var value = string.Equals(header, "Authorization", StringComparison.OrdinalIgnoreCase) ? "***" : wc.Headers[header];
                        _logger.Info($"Token request header: {header} = {value}", "GenerateToken");
                    }

                    // The joined string is only for the log. UploadValues encodes the collection
                    // itself, so this text is not URL-encoded and is not what goes on the wire.
                    var parametersString = string.Join("&", parameters.AllKeys.Select(key => key + "=" + parameters[key]));
                    _logger.Info($"POST to URL: {server}", "GenerateToken");
                    _logger.Info($"Request: {parametersString}", "GenerateToken");

                    var response_bytes = wc.UploadValues(server, parameters);
                    var response_string = Encoding.UTF8.GetString(response_bytes);
                    // The reply is logged with access_token masked before it is deserialized.
                    // Fields missing from the reply stay at their defaults, and GetToken rejects
                    // an empty access_token.
                    _logger.Info($"Response: {MaskJsonValues(response_string, "access_token")}", "GenerateToken");
                    return JsonConvert.DeserializeObject<TokenResponse>(response_string);
                }
            }
            catch (WebException we)
            {
                // A WebException with a response (an HTTP error status) has its body read and
                // logged. One without a response, such as a DNS, TLS or timeout failure, logs only
                // the exception. Both cases return null.
                var responseStream = we.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    string response;
                    using (var sr = new StreamReader(responseStream))
                        response = sr.ReadToEnd();

                    _logger.Error($"WebException response: {response}", we, "GenerateToken");
                    return null;
                }
                else
                {
                    _logger.Error($"WebException on request", we, "GenerateToken");
                    return null;
                }

            }
            catch (Exception ex)
            {
                _logger.Error("Error on send request", ex, "GenerateToken");
                return null;
            }

        }

        /// <summary>
        /// Creates a QR order for the front order: it builds a QrRequest from the order's live
        /// items, posts it to the creation endpoint and returns the parsed reply. The out request
        /// is the object actually sent, so the caller can keep it for later refunds. It is null
        /// whenever no request was sent or the call failed. When sum is null, the amount is the
        /// unpaid rest of the order.
        /// </summary>
        public static OrderResponse GenerateQR(Guid orderId, out QrRequest request, decimal? sum = null)
        {
            try
            {
                var token = GetToken(TokenType.Create);
                // The out parameter is assigned before any early return, and each catch resets it,
                // so the caller never gets a request that was not sent successfully.
                request = null;

                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }
                using (var wc = new CertificateWebClient(new X509Certificate2(Settings.Default.certificate_path, Settings.Default.certificate_password)))
                {
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("X-IBM-Client-Id", Settings.Default.client_id);
                    wc.Headers.Add("Authorization", "Bearer " + token);
                    // The same id goes into the header and into the body's rq_uid, so both
                    // identify one request.
                    var RqUid = Guid.NewGuid().ToString().Replace("-", "");
                    wc.Headers.Add("x-Introspect-RqUID", RqUid);

                    request = new QrRequest()
                    {
                        rq_uid = RqUid,
                        rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        member_id = "MEMBER_ID_PLACEHOLDER"
                    };
                    // The order comes from the plugin operations. An unknown id throws inside the
                    // try and ends in a logged null result.
                    var order = PluginContext.Operations.GetOrderById(orderId);

                    // The order number is followed by the current timestamp text, so repeated QR
                    // creation for the same order sends a different number each time. For order 42
                    // the value starts with "42" and ends with the time.
                    request.order_number = order.Number.ToString() + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    request.order_create_date = order.OpenTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

                    request.order_params_type = new List<Item>();
                    // Each live item adds positions: a product item adds one position plus one per
                    // assigned modifier. A compound item adds one position per present component
                    // plus that component's modifiers. Counts are cast to int and sums are sent in
                    // hundredths.
                    foreach (var item in order.Items)
                    {
                        // Deleted items stay in the order's item list but are left out of the QR
                        // positions.
                        if (item.Deleted)
                        {
                            continue;
                        }

                        // The product and compound checks are separate ifs, not else-if, so an
                        // item is tested against both kinds.
                        if (item is Data.Orders.IOrderProductItem)
                        {
                            var productItem = item as Data.Orders.IOrderProductItem;
                            request.order_params_type.Add(new Item()
                            {
                                position_name = productItem.Product.Name,
                                position_count = (int)productItem.Amount,
                                position_sum = (int)(productItem.ResultSum * 100),
                                position_description = ""
                            });

                            foreach (var modifier in productItem.AssignedModifiers)
                            {
                                request.order_params_type.Add(new Item()
                                {
                                    position_name = modifier.Product.Name,
                                    position_count = (int)modifier.Amount,
                                    position_sum = (int)(modifier.ResultSum * 100),
                                    position_description = ""
                                });
                            }
                        }

                        if (item is Data.Orders.IOrderCompoundItem)
                        {
                            var compoundItem = item as Data.Orders.IOrderCompoundItem;
                            // Primary and secondary components are each optional. A component's
                            // count comes from the compound item's Amount, and its sum from the
                            // component's Price rather than a result sum.
                            if (compoundItem.PrimaryComponent != null)
                            {
                                var pc = compoundItem.PrimaryComponent;
                                request.order_params_type.Add(new Item()
                                {
                                    position_name = pc.Product.Name,
                                    position_count = (int)compoundItem.Amount,
                                    position_sum = (int)(pc.Price * 100),
                                    position_description = ""
                                });

                                foreach (var modifier in compoundItem.PrimaryComponent.Modifiers)
                                {
                                    request.order_params_type.Add(new Item()
                                    {
                                        position_name = modifier.Product.Name,
                                        position_count = (int)modifier.Amount,
                                        position_sum = (int)(modifier.ResultSum * 100),
                                        position_description = ""
                                    });
                                }
                            }

                            if (compoundItem.SecondaryComponent != null)
                            {
                                var pc = compoundItem.SecondaryComponent;
                                request.order_params_type.Add(new Item()
                                {
                                    position_name = pc.Product.Name,
                                    position_count = (int)compoundItem.Amount,
                                    position_sum = (int)(pc.Price * 100),
                                    position_description = ""
                                });

                                foreach (var modifier in compoundItem.SecondaryComponent.Modifiers)
                                {
                                    request.order_params_type.Add(new Item()
                                    {
                                        position_name = modifier.Product.Name,
                                        position_count = (int)modifier.Amount,
                                        position_sum = (int)(modifier.ResultSum * 100),
                                        position_description = ""
                                    });
                                }
                            }
                        }
                    }
                    // The order sum is computed on its own from the order totals and is not the
                    // sum of the positions above. With ResultSum 1500.50 and ProcessedPaymentsSum
                    // 500 and no sum given, it is (int)(1000.50 * 100) = 100050.
                    request.id_qr = Settings.Default.id_qr;
                    request.order_sum = (int)((sum ?? (order.ResultSum - order.ProcessedPaymentsSum)) * 100);
                    // The currency is a fixed code string sent as text.
                    request.currency = "643";
                    request.description = "Order from IIKO";

                    var requestString = JsonConvert.SerializeObject(request, Formatting.Indented);
                    // UTF-8 is set so non-ASCII product names are sent correctly rather than in
                    // the client's default encoding.
                    wc.Encoding = Encoding.UTF8;
                    _logger.InfoOrder($"POST to URL: {OrderCreationUrl}", orderId, "GenerateQR");
                    _logger.InfoOrder($"Request: {requestString}", orderId, "GenerateQR");
                    // UploadString sends a POST by default and throws WebException on an HTTP
                    // error status, which the catch below handles.
                    var response_string = wc.UploadString(OrderCreationUrl, requestString);
                    _logger.InfoOrder($"Response: {response_string}", orderId, "GenerateQR");
                    // A successful HTTP reply is returned as parsed; the caller must check its
                    // status fields to learn whether the order was created.
                    return JsonConvert.DeserializeObject<OrderResponse>(response_string);
                }
            }
            catch (WebException we)
            {
                var responseStream = we.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    string response;
                    using (var sr = new StreamReader(responseStream))
                        response = sr.ReadToEnd();

                    _logger.ErrorOrder($"WebException response: {response}", orderId, we, "GenerateQR");
                    request = null;
                    return null;
                }
                else
                {
                    _logger.ErrorOrder($"WebException on request", orderId, we, "GenerateQR");
                    request = null;
                    return null;
                }

            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on send request", orderId, ex, "GenerateQR");
                request = null;
                return null;
            }
        }

        /// <summary>
        /// Opens the certificate store read-only and returns the first certificate that matches and
        /// passes validation, because validOnly is true. If nothing matches, indexing the empty
        /// collection throws. The store is closed in finally either way.
        /// </summary>
        public static X509Certificate2 FromStore(StoreName storeName, StoreLocation storeLocation, X509FindType findType, string findValue)
        {
            X509Store certificateStore = new X509Store(storeName, storeLocation);
            certificateStore.Open(OpenFlags.ReadOnly);
            try
            {
                return certificateStore.Certificates.Find(findType, findValue, true)[0];
            }
            finally
            {
                certificateStore.Close();
            }
        }

        /// <summary>
        /// Asks the status endpoint for the state of the order named by response.status.order_id,
        /// using the Status token. A response without a status object throws a
        /// NullReferenceException, which the general catch turns into null. The returned object is
        /// a new parsed reply; the one passed in is not updated.
        /// </summary>
        internal static OrderResponse GetState(OrderResponse response)
        {
            try
            {
                var token = GetToken(TokenType.Status);
                if (string.IsNullOrEmpty(token))
                    return null;
                using (var wc = new CertificateWebClient(new X509Certificate2(Settings.Default.certificate_path, Settings.Default.certificate_password)))
                {
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("X-IBM-Client-Id", Settings.Default.client_id);
                    wc.Headers.Add("Authorization", "Bearer " + token);
                    var RqUid = Guid.NewGuid().ToString().Replace("-", "");
                    wc.Headers.Add("x-Introspect-RqUID", RqUid);

                    // The status request carries only the request id, the time and the order id.
                    var request = new StateReqeust();
                    request.rq_uid = RqUid;
                    request.rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    request.order_id = response.status.order_id;

                    var requestString = JsonConvert.SerializeObject(request, Formatting.Indented);
                    _logger.Info($"POST to URL: {OrderStatusUrl}", "GetState");
                    _logger.Info($"Request: {requestString}", "GetState");

                    var response_string = wc.UploadString(OrderStatusUrl, requestString);
                    _logger.Info($"Response: {response_string}", "GetState");

                    return JsonConvert.DeserializeObject<OrderResponse>(response_string);
                }
            }
            catch (WebException we)
            {
                var responseStream = we.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    string responseText;
                    using (var sr = new StreamReader(responseStream))
                        responseText = sr.ReadToEnd();

                    _logger.Error($"WebException response: {responseText}", we, "GetState");
                    return null;
                }
                else
                {
                    _logger.Error($"WebException on request", we, "GetState");
                    return null;
                }

            }
            catch (Exception ex)
            {
                _logger.Error("Error on send request", ex, "GetState");
                return null;
            }
        }

        /// <summary>
        /// Revokes the order named by response.status.order_id at the revocation endpoint with the
        /// Revoke token. The body has the same shape as the status request. Returns the parsed
        /// reply, whose order_state tells whether the order was revoked, or null on any failure.
        /// </summary>
        internal static OrderResponse Cancel(OrderResponse response)
        {
            try
            {
                var token = GetToken(TokenType.Revoke);
                if (string.IsNullOrEmpty(token))
                    return null;
                using (var wc = new CertificateWebClient(new X509Certificate2(Settings.Default.certificate_path, Settings.Default.certificate_password)))
                {
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("X-IBM-Client-Id", Settings.Default.client_id);
                    wc.Headers.Add("Authorization", "Bearer " + token);
                    var RqUid = Guid.NewGuid().ToString().Replace("-", "");
                    wc.Headers.Add("x-Introspect-RqUID", RqUid);

                    var request = new StateReqeust();
                    request.rq_uid = RqUid;
                    request.rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    request.order_id = response.status.order_id;

                    var requestString = JsonConvert.SerializeObject(request, Formatting.Indented);
                    _logger.Info($"POST to URL: {OrderRevocationUrl}", "Cancel");
                    _logger.Info($"Request: {requestString}", "Cancel");

                    var response_string = wc.UploadString(OrderRevocationUrl, requestString);
                    _logger.Info($"Response: {response_string}", "Cancel");

                    return JsonConvert.DeserializeObject<OrderResponse>(response_string);
                }
            }
            catch (WebException we)
            {
                var responseStream = we.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    string responseText;
                    using (var sr = new StreamReader(responseStream))
                        responseText = sr.ReadToEnd();

                    _logger.Error($"WebException response: {responseText}", we, "Cancel");
                    return null;
                }
                else
                {
                    _logger.Error($"WebException on request", we, "Cancel");
                    return null;
                }

            }
            catch (Exception ex)
            {
                _logger.Error("Error on send request", ex, "Cancel");
                return null;
            }
        }

        /// <summary>
        /// Refunds an operation at the cancel endpoint with the Cancel token. It sends the order id
        /// from the response, the operation id and auth code of the payment, and the currency, the
        /// sum in hundredths and the QR id. The sum is passed through unchanged, so it must already
        /// be in hundredths, as stored by GenerateQR and Payment.
        /// </summary>
        internal static OrderResponse Return(OrderResponse response, string currency, int order_sum, string id_qr, string auth_code, string operation_id)
        {
            try
            {
                var token = GetToken(TokenType.Cancel);
                if (string.IsNullOrEmpty(token))
                    return null;
                using (var wc = new CertificateWebClient(new X509Certificate2(Settings.Default.certificate_path, Settings.Default.certificate_password)))
                {
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("X-IBM-Client-Id", Settings.Default.client_id);
                    wc.Headers.Add("Authorization", "Bearer " + token);
                    var RqUid = Guid.NewGuid().ToString().Replace("-", "");
                    wc.Headers.Add("x-Introspect-RqUID", RqUid);

                    var request = new ReturnReqeust();
                    request.rq_uid = RqUid;
                    request.rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    // As in the other calls, a response without a status object throws here and
                    // the method returns null.
                    request.order_id = response.status.order_id;
                    request.operation_id = operation_id;
                    request.operation_currency = currency;
                    request.cancel_operation_sum = order_sum;
                    request.id_qr = id_qr;
                    request.auth_code = auth_code;

                    var requestString = JsonConvert.SerializeObject(request, Formatting.Indented);
                    _logger.Info($"POST to URL: {OrderCancelUrl}", "Return");
                    _logger.Info($"Request: {requestString}", "Return");

                    var response_string = wc.UploadString(OrderCancelUrl, requestString);
                    _logger.Info($"Response: {response_string}", "Return");

                    return JsonConvert.DeserializeObject<OrderResponse>(response_string);
                }
            }
            catch (WebException we)
            {
                var responseStream = we.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    string responseText;
                    using (var sr = new StreamReader(responseStream))
                        responseText = sr.ReadToEnd();

                    _logger.Error($"WebException response: {responseText}", we, "Return");
                    return null;
                }
                else
                {
                    _logger.Error($"WebException on request", we, "Return");
                    return null;
                }

            }
            catch (Exception ex)
            {
                _logger.Error("Error on send request", ex, "Return");
                return null;
            }
        }

        /// <summary>
        /// Undoes the stored payment for an order. A record still in NEW state is first revoked; if
        /// the revocation is answered but the order is not REVOKED, the payment is refunded
        /// instead. A PAID record is refunded directly. Returns true only when a refund call was
        /// made, whatever its result, and false otherwise, including after an exception.
        /// </summary>
        public static bool CancelAndReturn(Guid orderId)
        {
            try
            {
                // The NEW record is looked up first, so an unpaid QR order is revoked rather than
                // refunded.
                var data = Storage.GetData(orderId, OrderStatusEnum.NEW);
                if (data != null)
                {
                    _logger.InfoOrder($"Cancelled, rq_uid: {data?.response?.status?.rq_uid}", orderId, nameof(CancelAndReturn));
                    data.status = OrderStatusEnum.CANCELED;
                    // The record is marked CANCELED and unprocessed before the network call. If
                    // the call throws, the finally block still saves it in that state.
                    data.processed = false;
                    var cancelResponse = Cancel(data.response);
                    data.status = OrderStatusEnum.CANCELED;
                    // processed records whether the last call got any reply; it does not check the
                    // reply's state.
                    data.processed = cancelResponse != null;

                    // A reply whose state is not REVOKED means the order could not simply be
                    // revoked, so a refund is tried. A null reply skips the refund.
                    if (cancelResponse != null && cancelResponse.status?.order_state != "REVOKED")
                    {
                        // Each refund field comes from the stored QR request when it exists and
                        // otherwise from the stored pay-by-code data. The sum falls back to 0,
                        // while the currency and QR id may stay null.
                        cancelResponse = Return(data.response,
                            data.request?.currency ?? data.payment?.currency,
                            data.request?.order_sum ?? data.payment?.amount ?? 0,
                            data.request?.id_qr ?? data.payment?.id_qr,
                            data.auth_code,
                            data.operation_id);

                        data.status = OrderStatusEnum.CANCELED;
                        data.processed = cancelResponse != null;
                        return true;
                    }
                }
                else
                {
                    // Without a NEW record, only a PAID record can be undone, and only by a
                    // refund.
                    data = Storage.GetData(orderId, OrderStatusEnum.PAID);
                    if (data != null)
                    {
                        data.status = OrderStatusEnum.CANCELED;
                        data.processed = false;
                        var cancelResponse = Return(data.response,
                            data.request?.currency ?? data.payment?.currency,
                            data.request?.order_sum ?? data.payment?.amount ?? 0,
                            data.request?.id_qr ?? data.payment?.id_qr,
                            data.auth_code,
                            data.operation_id);

                        data.status = OrderStatusEnum.CANCELED;
                        data.processed = cancelResponse != null;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on cancel and return payment", orderId, ex, nameof(CancelAndReturn));
            }
            finally
            {
                // Storage is saved on every path, including after an exception, so the status
                // changes made above are kept.
                Storage.Save();
            }
            return false;
        }

        /// <summary>
        /// Charges a code shown by the guest: fullCardTrack is sent as the payload to the pay
        /// endpoint with the CreatePayload token. It works like GenerateQR: the out request is what
        /// was sent, or null on failure, and a null sum means the unpaid rest of the order.
        /// </summary>
        internal static PaymentResponse Payment(decimal? sum, string fullCardTrack, Resto.Front.Api.Data.Orders.IOrder order, out PaymentReqeust request)
        {
            try
            {
                var token = GetToken(TokenType.CreatePayload);
                // The out parameter is assigned before the early return, and each catch resets it.
                request = null;

                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }
                using (var wc = new CertificateWebClient(new X509Certificate2(Settings.Default.certificate_path, Settings.Default.certificate_password)))
                {
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("X-IBM-Client-Id", Settings.Default.client_id);
                    wc.Headers.Add("Authorization", "Bearer " + token);
                    var RqUid = Guid.NewGuid().ToString().Replace("-", "");
                    wc.Headers.Add("x-Introspect-RqUID", RqUid);

                    request = new PaymentReqeust()
                    {
                        rq_uid = RqUid,
                        rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        member_id = "MEMBER_ID_PLACEHOLDER",
                        partner_order_number = order.Id.ToString().Replace("-", "")
                    };

                    request.pay_load = fullCardTrack;
                    request.tid = Settings.Default.terminal_id;
                    request.id_qr = Settings.Default.id_qr;
                    // The amount is computed as in GenerateQR: an unpaid rest of 250.75 gives
                    // (int)(250.75 * 100) = 25075.
                    request.amount = (int)((sum ?? (order.ResultSum - order.ProcessedPaymentsSum)) * 100);
                    request.currency = "643";
                    request.operation_message = "Order from IIKO";

                    var requestString = JsonConvert.SerializeObject(request, Formatting.Indented);
                    wc.Encoding = Encoding.UTF8;
                    _logger.InfoOrder($"POST to URL: {OrderPayUrl}", order.Id, "Payment");
                    // The scanned payload is masked in the logged request; the reply is logged as
                    // received.
                    _logger.InfoOrder($"Request: {MaskJsonValues(requestString, "pay_load")}", order.Id, "Payment");
                    var response_string = wc.UploadString(OrderPayUrl, requestString);
                    _logger.InfoOrder($"Response: {response_string}", order.Id, "Payment");
                    return JsonConvert.DeserializeObject<PaymentResponse>(response_string);
                }
            }
            catch (WebException we)
            {
                var responseStream = we.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    string response;
                    using (var sr = new StreamReader(responseStream))
                        response = sr.ReadToEnd();

                    // Failures here are logged without the order id, unlike the request and
                    // response lines above.
                    _logger.Error($"WebException response: {response}", we, "Payment");
                    request = null;
                    return null;
                }
                else
                {
                    _logger.Error($"WebException on request", we, "Payment");
                    request = null;
                    return null;
                }

            }
            catch (Exception ex)
            {
                _logger.Error("Error on send request", ex, "Payment");
                request = null;
                return null;
            }
        }

    }
}
