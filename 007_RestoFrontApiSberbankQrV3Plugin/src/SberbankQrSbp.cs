/*
 * Talks to the bank's QR payment API over HTTPS with a client certificate: it gets tokens, creates
 * QR orders, polls their status, revokes them, refunds them and sends card-payload payments for
 * orders read through PluginContext. Every API call first gets a bearer token from GetToken, which
 * caches one token per scope in Settings.Default with an expiry and asks GenerateToken for a new
 * one when the cached token is missing or stale. Each request method loads the configured
 * certificate into a CertificateWebClient, adds the client-id, bearer and request-id headers,
 * posts JSON and deserializes the reply, and it logs and returns null when an exception occurs.
 * CancelAndReturn sits on top of these: it reads stored SberbankData records from Storage, sends
 * PAID records to a refund and NEW records to a revocation, updates their status and saves
 * Storage.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;
using Resto.Front.Api.SberbankQrV3Plugin.Properties;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System.Threading;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    public static class SberbankQrSbp
    {

        /// <summary>
        /// Returns a cached bearer token for one operation, or fetches, stores and returns a new
        /// one; null means no token could be obtained, and every caller in this class then returns
        /// null itself. Each TokenType has its own settings pair and scope suffix appended to
        /// Settings.Default.scope: Create is order.create, Status is order.status, Revoke is
        /// order.revoke (used by Cancel(Status)), Cancel is order.cancel (used by the refund Return
        /// overload) and CreatePayload is order.pay. Any other enum value yields null.
        /// </summary>
        public static string GetToken(TokenType type)
        {
            switch (type)
            {
                case TokenType.Create:
                    // The cached token is reused while its stored expiry lies in the future; an
                    // empty token or an expiry at or before now makes a new token request.
                    if (string.IsNullOrEmpty(Settings.Default.token_create) || Settings.Default.token_create_expires <= DateTime.Now)
                    {
                        var tokenResponse = GenerateToken(Settings.Default.scope + "qr/order.create");
                        if (tokenResponse != null && !string.IsNullOrEmpty(tokenResponse.access_token))
                        {
                            Settings.Default.token_create = tokenResponse.access_token;
                            // The expiry is shortened by five seconds, so the cached token is
                            // dropped before the server's lifetime ends; with expires_in 60 the
                            // token is reused for 55 seconds after it arrives.
                            Settings.Default.token_create_expires = DateTime.Now.Add(TimeSpan.FromSeconds(tokenResponse.expires_in - 5));
                            // Save persists the new token and expiry in the settings store, so
                            // later calls read them back from Settings.Default instead of
                            // requesting again.
                            Settings.Default.Save();
                            return Settings.Default.token_create;
                        }
                        else
                            return null;
                    }
                    else
                        return Settings.Default.token_create;
                case TokenType.Status:
                    if (string.IsNullOrEmpty(Settings.Default.token_status) || Settings.Default.token_status_expires <= DateTime.Now)
                    {
                        var tokenResponse = GenerateToken(Settings.Default.scope + "qr/order.status");
                        if (tokenResponse != null && !string.IsNullOrEmpty(tokenResponse.access_token))
                        {
                            Settings.Default.token_status = tokenResponse.access_token;
                            Settings.Default.token_status_expires = DateTime.Now.Add(TimeSpan.FromSeconds(tokenResponse.expires_in - 5));
                            Settings.Default.Save();
                            return Settings.Default.token_status;
                        }
                        else
                            return null;
                    }
                    else
                        return Settings.Default.token_status;
                case TokenType.Revoke:
                    if (string.IsNullOrEmpty(Settings.Default.token_revoke) || Settings.Default.token_revoke_expires <= DateTime.Now)
                    {
                        var tokenResponse = GenerateToken(Settings.Default.scope + "qr/order.revoke");
                        if (tokenResponse != null && !string.IsNullOrEmpty(tokenResponse.access_token))
                        {
                            Settings.Default.token_revoke = tokenResponse.access_token;
                            Settings.Default.token_revoke_expires = DateTime.Now.Add(TimeSpan.FromSeconds(tokenResponse.expires_in - 5));
                            Settings.Default.Save();
                            return Settings.Default.token_revoke;
                        }
                        else
                            return null;
                    }
                    else
                        return Settings.Default.token_revoke;
                case TokenType.Cancel:
                    if (string.IsNullOrEmpty(Settings.Default.token_cancel) || Settings.Default.token_cancel_expires < DateTime.Now)
                    {
                        var tokenResponse = GenerateToken(Settings.Default.scope + "qr/order.cancel");
                        if (tokenResponse != null && !string.IsNullOrEmpty(tokenResponse.access_token))
                        {
                            Settings.Default.token_cancel = tokenResponse.access_token;
                            Settings.Default.token_cancel_expires = DateTime.Now.Add(TimeSpan.FromSeconds(tokenResponse.expires_in - 5));
                            Settings.Default.Save();
                            return Settings.Default.token_cancel;
                        }
                        else
                            return null;
                    }
                    else
                        return Settings.Default.token_cancel;
                case TokenType.CreatePayload:
                    if (string.IsNullOrEmpty(Settings.Default.token_payload) || Settings.Default.token_payload_expires < DateTime.Now)
                    {
                        // The payment scope is requested from a fixed token address passed as
                        // server, so for this case Settings.Default.server is not used.
                        var tokenResponse = GenerateToken(Settings.Default.scope + "qr/order.pay", "https://mc.api.sberbank.ru/prod/tokens/v3/oauth");
                        if (tokenResponse != null && !string.IsNullOrEmpty(tokenResponse.access_token))
                        {
                            Settings.Default.token_payload = tokenResponse.access_token;
                            Settings.Default.token_payload_expires = DateTime.Now.Add(TimeSpan.FromSeconds(tokenResponse.expires_in - 5));
                            Settings.Default.Save();
                            return Settings.Default.token_payload;
                        }
                        else
                            return null;
                    }
                    else
                        return Settings.Default.token_payload;

                default: return null;

            }
        }

        /// <summary>
        /// Requests an OAuth client-credentials token for one scope by posting a form to the token
        /// endpoint. The request is authenticated both by the client certificate and by a Basic
        /// header built from client_id and client_secret. It returns the deserialized
        /// TokenResponse, or null after logging when anything throws, which covers loading the
        /// certificate, the HTTP call and JSON parsing.
        /// </summary>
        public static TokenResponse GenerateToken(string scope, string server = null)
        {
            try
            {
                // When no server is given, the token path is appended directly to
                // Settings.Default.server, so that setting is expected to end with a slash.
                if (string.IsNullOrEmpty(server))
                {
                    server = Settings.Default.server + "prod/tokens/v3/oauth";
                }
                PluginContext.Log.Info("Send request to " + server);
                PluginContext.Log.Info("type: " + scope + ", server: " + server);

                // The certificate file is loaded again on every call; a wrong path or password
                // throws, and the catch turns that into null.
                var cert = new X509Certificate2(Settings.Default.certificate_path, Settings.Default.certificate_password);
                var wc = new CertificateWebClient(cert);
                wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                wc.Headers.Add("X-IBM-Client-Id", Settings.Default.client_id);
                // The Basic credentials are client_id and client_secret joined by a colon, then
                // UTF-8 encoded and Base64 encoded.
                wc.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Settings.Default.client_id + ":" + Settings.Default.client_secret)));
                // Each call gets a fresh request id: a GUID with its dashes removed, which gives
                // 32 hexadecimal characters.
                wc.Headers.Add("RqUID", Guid.NewGuid().ToString().Replace("-", ""));
                var reqparm = new System.Collections.Specialized.NameValueCollection();
                reqparm.Add("grant_type", "client_credentials");
                reqparm.Add("scope", scope);

                PluginContext.Log.Info("Headers:");
                foreach (var h in wc.Headers.AllKeys)
                {
                    // The Authorization value is masked so the client credentials are not written
                    // to the log; other header values are logged as they are.
                    PluginContext.Log.Info("\t" + h + ":" + (h == "Authorization" ? "***" : wc.Headers[h]));
                }
                PluginContext.Log.Info("Request data:");
                foreach (var h in reqparm.AllKeys)
                {
                    PluginContext.Log.Info("\t" + h + ":" + reqparm[h]);
                }

                string req = JsonConvert.SerializeObject(reqparm, Formatting.Indented);

                // UploadValues posts the pairs as a URL-encoded form and returns the raw response
                // body; a non-success HTTP status surfaces as a WebException.
                byte[] responsebytes = wc.UploadValues(server, reqparm);
                string responsebody = Encoding.UTF8.GetString(responsebytes);

                var result = JsonConvert.DeserializeObject<TokenResponse>(responsebody);
                // The null-conditional covers a body that deserializes to null; GetToken also
                // checks the result for null and for an empty access_token.
                PluginContext.Log.Info("response: expires_in " + result?.expires_in);

                return result;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info(ex.ToString());
                // For HTTP errors the server's error body is read from the WebException response
                // and logged, because the exception text does not contain it.
                if (ex is WebException)
                {
                    WebException wex = ex as WebException;
                    if (wex.Response != null)
                    {
                        Stream s = wex.Response.GetResponseStream();
                        if (s != null)
                        {
                            string error = new StreamReader(s).ReadToEnd();
                            PluginContext.Log.Info(error);
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Creates a QR order at the bank for the order with the given id and returns the bank's
        /// Status reply, with the QrRequest that was sent placed in request. When there is no token
        /// or an exception occurs, both the result and request are null. sum overrides the amount
        /// to charge, and isSberPayQR chooses which QR id and member fields are sent.
        /// </summary>
        public static Status GenerateQR(Guid orderId, out QrRequest request, decimal? sum = null, bool isSberPayQR = false)
        {
            try
            {
                var bearerToken = GetToken(TokenType.Create);

                // The out parameter must be assigned before the early return below, which is why
                // it is set to null here.
                request = null;

                if (string.IsNullOrEmpty(bearerToken))
                    return null;

                // Test mode switches to the stub creation path on the same configured server.
                var server = (Settings.Default.enableTestMode ? Settings.Default.server + "prod/qr/order/stub/v3/creation" : Settings.Default.server + "prod/qr/order/v3/creation");

                PluginContext.Log.Info("Send request to " + server);


                var cert = new X509Certificate2(Settings.Default.certificate_path, Settings.Default.certificate_password);

                var wc = new CertificateWebClient(cert);
                wc.Headers.Add("Content-Type", "application/json");
                wc.Headers.Add("X-IBM-Client-Id", Settings.Default.client_id);
                wc.Headers.Add("Authorization", "Bearer " + bearerToken);
                var rquid = Guid.NewGuid().ToString().Replace("-", "");
                // The same id goes into both request-id headers and into rq_uid in the body.
                wc.Headers.Add("x-Introspect-RqUID", rquid);
                wc.Headers.Add("RqUID", rquid);

                PluginContext.Log.Info("Headers:");
                foreach (var h in wc.Headers.AllKeys)
                {
                    PluginContext.Log.Info("\t" + h + ":" + (h == "Authorization" ? "***" : wc.Headers[h]));
                }
                request = new QrRequest();
                request.rq_uid = rquid;
                // Local time is formatted with T and Z written as literal characters by this
                // custom format string.
                request.rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");

                var order = PluginContext.Operations.GetOrderById(orderId);
                request.member_id = Settings.Default.member_id;
                // Appending the current timestamp gives each creation request for one order its
                // own order_number, unless two requests are sent within the same second.
                request.order_number = order.Number + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                request.order_create_date = order.OpenTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
                request.order_params_type = new List<Item>();
                // When isSberPayQR is set, only the id_qr setting is sent; otherwise the terminal
                // id is sent as id_qr together with a fixed sbp_member_id.
                if (isSberPayQR)
                {
                    request.id_qr = Settings.Default.id_qr;
                }
                else
                {
                    request.id_qr = Settings.Default.terminal_id;
                    request.sbp_member_id = "100000000111";
                }


                // Builds the position list from the order's items. A product item gives one line
                // for itself plus one line per assigned modifier, and a compound item gives one
                // line per present component plus that component's modifiers. Amounts are cast to
                // int counts, and sums are multiplied by 100 and truncated to int; for example a
                // sum of 12.345 becomes 1234.
                foreach (var item in order.Items)
                {
                    // Deleted items are skipped, so they are not listed to the bank.
                    if (!item.Deleted)
                    {
                        if (item is IOrderProductItem)
                        {
                            var cookingItem = item as IOrderProductItem;
                            request.order_params_type.Add(new Item()
                            {
                                position_name = cookingItem.Product.Name,
                                position_count = (int)cookingItem.Amount,
                                position_sum = (int)(cookingItem.ResultSum * 100),
                                position_description = cookingItem.Product.Description
                            });
                            foreach (var mod in cookingItem.AssignedModifiers)
                            {
                                request.order_params_type.Add(new Item()
                                {
                                    position_name = mod.Product.Name,
                                    position_count = (int)mod.Amount,
                                    position_sum = (int)(mod.ResultSum * 100),
                                    position_description = mod.Product.Description
                                });
                            }
                        }
                        if (item is IOrderCompoundItem)
                        {
                            var cookingItem = item as IOrderCompoundItem;
                            if (cookingItem.PrimaryComponent != null)
                            {
                                var productComponent = cookingItem.PrimaryComponent;
                                // A component line takes the count of the whole compound item and
                                // the component's Price, not a ResultSum, while modifier lines use
                                // their own Amount and ResultSum.
                                request.order_params_type.Add(new Item()
                                {
                                    position_name = productComponent.Product.Name,
                                    position_count = (int)cookingItem.Amount,
                                    position_sum = (int)(productComponent.Price * 100),
                                    position_description = productComponent.Product.Description
                                });
                                foreach (var mod in cookingItem.PrimaryComponent.Modifiers)
                                {
                                    request.order_params_type.Add(new Item()
                                    {
                                        position_name = mod.Product.Name,
                                        position_count = (int)mod.Amount,
                                        position_sum = (int)(mod.ResultSum * 100),
                                        position_description = mod.Product.Description
                                    });
                                }
                            }
                            if (cookingItem.SecondaryComponent != null)
                            {
                                var productComponent = cookingItem.SecondaryComponent;
                                request.order_params_type.Add(new Item()
                                {
                                    position_name = productComponent.Product.Name,
                                    position_count = (int)cookingItem.Amount,
                                    position_sum = (int)(productComponent.Price * 100),
                                    position_description = productComponent.Product.Description
                                });
                                foreach (var mod in cookingItem.SecondaryComponent.Modifiers)
                                {
                                    request.order_params_type.Add(new Item()
                                    {
                                        position_name = mod.Product.Name,
                                        position_count = (int)mod.Amount,
                                        position_sum = (int)(mod.ResultSum * 100),
                                        position_description = mod.Product.Description
                                    });
                                }
                            }
                        }
                    }
                }
                // Descriptions are filled in above but cleared here before sending; because the
                // serializer below uses NullValueHandling.Ignore, they are left out of the JSON
                // entirely.
                foreach (var pos in request.order_params_type)
                {
                    pos.position_description = null;
                }

                // The amount charged is sum when it is given, otherwise what remains unpaid; for
                // example, ResultSum 1500 with 500 already processed gives 1000, which is sent as
                // 100000. This value is computed independently of the position sums.
                request.order_sum = (int)((sum ?? (order.ResultSum - order.ProcessedPaymentsSum)) * 100);
                request.currency = "643";
                request.description = "Order from IIKO";

                string req = JsonConvert.SerializeObject(request, Formatting.Indented, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                // UTF-8 is set before UploadString so that non-ASCII product names are encoded
                // correctly in the request body.
                wc.Encoding = Encoding.UTF8;
                PluginContext.Log.Info("request: " + req);
                // UploadString posts the JSON and returns the reply as text; HTTP errors raise a
                // WebException, which ends in the catch.
                var response = wc.UploadString(server, req);
                PluginContext.Log.Info("response: " + response);

                return JsonConvert.DeserializeObject<Status>(response);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info(ex.ToString());
                if (ex is WebException)
                {
                    WebException wex = ex as WebException;
                    if (wex.Response != null)
                    {
                        Stream s = wex.Response.GetResponseStream();
                        if (s != null)
                        {
                            string error = new StreamReader(s).ReadToEnd();
                            PluginContext.Log.Info(error);
                        }
                    }
                }
                // request is reset so that a failed call never hands back a request that was
                // built.
                request = null;
                return null;
            }

        }

        /// <summary>
        /// Получить сертификат из хранилища
        /// </summary>
        /// <param name="storeName">Название хранилища</param>
        /// <param name="storeLocation">Расположение хранилища</param>
        /// <param name="findType">Способ поиска сертификата</param>
        /// <param name="findValue">Условие поиска (Например, Thumbprint)</param>
        public static X509Certificate2 FromStore(StoreName storeName, StoreLocation storeLocation
                                            , X509FindType findType, string findValue)
        {
            // The store is opened read-only and closed in finally, which also happens when the
            // lookup throws.
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);

            try
            {
                // Passing validOnly as true keeps only certificates that pass validation; when
                // none match, indexing the empty collection throws instead of returning null.
                return store.Certificates.Find(findType, findValue, true)[0];
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Asks the bank for the current state of a QR order created earlier. The order is
        /// identified by order_id and order_number taken from the creation reply passed as
        /// response, and iikoOrderId is used only in log lines. It returns the parsed Status, or
        /// null when there is no token or anything throws. Return(SberbankData) calls it once a
        /// second while it waits for a refund to complete.
        /// </summary>
        internal static Status GetState(Guid iikoOrderId, Status response)
        {
            try
            {
                PluginContext.Log.Info($"GetState для orderId {iikoOrderId} ");
                var bearerToken = GetToken(TokenType.Status);

                if (string.IsNullOrEmpty(bearerToken))
                    return null;

                var server = (Settings.Default.enableTestMode ? Settings.Default.server + "prod/qr/order/stub/v3/status" : Settings.Default.server + "prod/qr/order/v3/status");

                PluginContext.Log.Info("Send request to " + server);

                var cert = new X509Certificate2(Settings.Default.certificate_path, Settings.Default.certificate_password);

                var wc = new CertificateWebClient(cert);
                wc.Headers.Add("Content-Type", "application/json");
                wc.Headers.Add("X-IBM-Client-Id", Settings.Default.client_id);
                wc.Headers.Add("Authorization", "Bearer " + bearerToken);
                var rquid = Guid.NewGuid().ToString().Replace("-", "");
                wc.Headers.Add("x-Introspect-RqUID", rquid);
                wc.Headers.Add("RqUID", rquid);

                PluginContext.Log.Info("Headers:");
                foreach (var h in wc.Headers.AllKeys)
                {
                    PluginContext.Log.Info("\t" + h + ":" + (h == "Authorization" ? "***" : wc.Headers[h]));
                }
                var request = new StateReqeust();
                request.rq_uid = rquid;
                request.rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                // The bank's own order id and order number come from the earlier reply; a null
                // response throws here, and the catch turns that into null.
                request.order_id = response.order_id;
                request.tid = Settings.Default.terminal_id;
                request.partner_order_number = response.order_number;

                string req = JsonConvert.SerializeObject(request, Formatting.Indented);
                PluginContext.Log.Info("request: " + req);
                var responseStr = wc.UploadString(server, req);
                PluginContext.Log.Info($"orderId {iikoOrderId} response: {responseStr}");

                return JsonConvert.DeserializeObject<Status>(responseStr);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                if (ex is WebException)
                {
                    WebException wex = ex as WebException;
                    if (wex.Response != null)
                    {
                        Stream s = wex.Response.GetResponseStream();
                        if (s != null)
                        {
                            string error = new StreamReader(s).ReadToEnd();
                            PluginContext.Log.Info(error);
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Revokes a QR order by the order_id from its creation reply, using the revoke-scoped
        /// token and the revocation path. It returns the bank's reply, or null when there is no
        /// token or any exception occurs. Revoke reads order_state in that reply to tell a revoked
        /// order from one that needs a refund.
        /// </summary>
        internal static Status Cancel(Status response)
        {
            try
            {
                var bearerToken = GetToken(TokenType.Revoke);

                if (string.IsNullOrEmpty(bearerToken))
                    return null;

                var server = (Settings.Default.enableTestMode ? Settings.Default.server + "prod/qr/order/stub/v3/revocation" : Settings.Default.server + "prod/qr/order/v3/revocation");

                PluginContext.Log.Info("Send request to " + server);

                var cert = new X509Certificate2(Settings.Default.certificate_path, Settings.Default.certificate_password);

                var wc = new CertificateWebClient(cert);
                wc.Headers.Add("Content-Type", "application/json");
                wc.Headers.Add("X-IBM-Client-Id", Settings.Default.client_id);
                wc.Headers.Add("Authorization", "Bearer " + bearerToken);
                var rquid = Guid.NewGuid().ToString().Replace("-", "");
                wc.Headers.Add("x-Introspect-RqUID", rquid);
                wc.Headers.Add("RqUID", rquid);

                PluginContext.Log.Info("Headers:");
                foreach (var h in wc.Headers.AllKeys)
                {
                    PluginContext.Log.Info("\t" + h + ":" + (h == "Authorization" ? "***" : wc.Headers[h]));
                }
                var request = new RevokeRequest();
                request.rq_uid = rquid;
                request.rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                request.order_id = response.order_id;

                string req = JsonConvert.SerializeObject(request, Formatting.Indented);
                PluginContext.Log.Info("request: " + req);
                var responseStr = wc.UploadString(server, req);
                PluginContext.Log.Info("response: " + responseStr);

                return JsonConvert.DeserializeObject<Status>(responseStr);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                if (ex is WebException)
                {
                    WebException wex = ex as WebException;
                    if (wex.Response != null)
                    {
                        Stream s = wex.Response.GetResponseStream();
                        if (s != null)
                        {
                            string error = new StreamReader(s).ReadToEnd();
                            PluginContext.Log.Info(error);
                        }
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Sends a cancel request that refunds a paid operation, using the cancel-scoped token and
        /// the cancel path. The caller supplies the currency, the amount, the QR id, the auth code
        /// and the operation id, all taken from the stored record; the terminal id and
        /// operation_type come from settings. It returns the reply, or null when there is no token
        /// or any exception occurs.
        /// </summary>
        internal static Status Return(Status response, string currency, int order_sum, string id_qr, string auth_code, string operation_id)
        {
            try
            {
                var bearerToken = GetToken(TokenType.Cancel);

                if (string.IsNullOrEmpty(bearerToken))
                    return null;

                var server = (Settings.Default.enableTestMode ? Settings.Default.server + "prod/qr/order/stub/v3/cancel" : Settings.Default.server + "prod/qr/order/v3/cancel");

                PluginContext.Log.Info("Send request to " + server);

                var cert = new X509Certificate2(Settings.Default.certificate_path, Settings.Default.certificate_password);

                var wc = new CertificateWebClient(cert);
                wc.Headers.Add("Content-Type", "application/json");
                wc.Headers.Add("X-IBM-Client-Id", Settings.Default.client_id);
                wc.Headers.Add("Authorization", "Bearer " + bearerToken);
                var rquid = Guid.NewGuid().ToString().Replace("-", "");
                wc.Headers.Add("x-Introspect-RqUID", rquid);
                wc.Headers.Add("RqUID", rquid);

                PluginContext.Log.Info("Headers:");
                foreach (var h in wc.Headers.AllKeys)
                {
                    PluginContext.Log.Info("\t" + h + ":" + (h == "Authorization" ? "***" : wc.Headers[h]));
                }
                var request = new ReturnRequest();
                request.rq_uid = rquid;
                request.rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                request.order_id = response.order_id;
                request.operation_id = operation_id;
                request.operation_currency = currency;
                // The callers in this class pass the stored request's order_sum or the payment's
                // amount, and both are already in hundredths.
                request.cancel_operation_sum = order_sum;
                request.id_qr = id_qr;
                request.tid = Settings.Default.terminal_id;
                request.operation_type = Settings.Default.operation_type;
                request.auth_code = auth_code;

                string req = JsonConvert.SerializeObject(request, Formatting.Indented);
                PluginContext.Log.Info("request: " + req);
                var responseStr = wc.UploadString(server, req);
                PluginContext.Log.Info("response: " + responseStr);

                return JsonConvert.DeserializeObject<Status>(responseStr);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                if (ex is WebException)
                {
                    WebException wex = ex as WebException;
                    if (wex.Response != null)
                    {
                        Stream s = wex.Response.GetResponseStream();
                        if (s != null)
                        {
                            string error = new StreamReader(s).ReadToEnd();
                            PluginContext.Log.Info(error);
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Refunds paid data or revokes unpaid data for the fast-payment transfer and the QR
        /// payment of one order. A PAID record is refunded. Otherwise the NEW record is revoked.
        /// When both kinds are processed, the result reflects the QR step, because it is assigned
        /// last, unless the order has no QR record to revoke. Storage is saved in finally, so status
        /// changes persist even when an exception makes the method return false.
        /// </summary>
        public static bool CancelAndReturn(Guid orderId, bool returnSbp = true, bool returnQr = true, bool skipReturn = false)
        {
            // result starts as false, so a call in which every step is skipped returns false.
            var result = false;

            try
            {
                if (returnSbp)
                {
                    // A PAID record is looked up first, because a paid fast-payment transfer needs
                    // a refund rather than a revocation.
                    var data = Storage.GetSbpData(orderId, OrderStatusEnum.PAID);

                    PluginContext.Log.Info($"order status {data?.status}");

                    if (data != null)
                    {
                        // With skipReturn set, the paid record is left untouched and result is not
                        // changed; only a warning is logged.
                        if (skipReturn)
                        {
                            PluginContext.Log.Warn($"OrderId {data.orderId} Return request is skipped");
                        }
                        else
                        {
                            PluginContext.Log.Info($"Running CancelAndReturn for order {orderId} (returnSbp: {returnSbp}, returnQr: {returnQr})");
                            result = Return(data);
                        }
                    }
                    else
                    {
                        // When there is no paid record, the NEW record is revoked. Revoke returns
                        // false for a missing or already canceled record, so an order without
                        // fast-payment data yields false here. skipReturn is passed on, so when it
                        // is set, a revoke that the bank answers with a state other than REVOKED
                        // does not fall back to a refund.
                        data = Storage.GetSbpData(orderId, OrderStatusEnum.NEW);

                        PluginContext.Log.Info($"Running CancelAndReturn for order {orderId} (returnSbp: {returnSbp}, returnQr: {returnQr})");
                        result = Revoke(data, skipReturn);
                    }
                }
                if (returnQr)
                {
                    var data = Storage.GetQrData(orderId, OrderStatusEnum.PAID);

                    PluginContext.Log.Info($"order status {data?.status}");

                    if (data != null)
                    {
                        if (skipReturn)
                        {
                            PluginContext.Log.Warn($"OrderId {data.orderId} Return request is skipped");
                        }
                        else
                        {
                            PluginContext.Log.Info($"Running CancelAndReturn for order {orderId} (returnSbp: {returnSbp}, returnQr: {returnQr})");
                            result = Return(data);
                        }
                    }
                    else
                    {
                        data = Storage.GetQrData(orderId, OrderStatusEnum.NEW);

                        PluginContext.Log.Info($"Running CancelAndReturn for order {orderId} (returnSbp: {returnSbp}, returnQr: {returnQr})");
                        // Example: with returnSbp true, a fast-payment revoke that succeeded and
                        // no QR record, result stays true instead of being overwritten by the
                        // false that Revoke returns for null data.
                        if (data != null || !returnSbp)
                            result = Revoke(data, skipReturn);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Returning from the catch still runs finally, so the completion log line shows
                // result as it stood while the caller receives false.
                return false;
            }
            finally
            {
                Storage.Save();
                PluginContext.Log.Info($"CancelAndReturn completed with result: {result}");
            }

            return result;
        }

        /// <summary>
        /// Revokes one stored QR record. When the bank accepts the request but the order is not in
        /// the REVOKED state, it falls back to a refund unless skipReturn is set. The record's
        /// processed and status fields are updated in place, and because skipReturn defaults to
        /// true, a call without that argument never refunds. It returns true only when the order
        /// ends up revoked or the refund is accepted.
        /// </summary>
        internal static bool Revoke(SberbankData data, bool skipReturn = true)
        {
            // A missing record or one already CANCELED returns false without sending a request, so
            // repeating a cancel on the same record sends no second revocation.
            if (data == null || data.status == OrderStatusEnum.CANCELED)
            {
                return false;
            }

            PluginContext.Log.InfoFormat("Start revoke {0}, {1}", data.orderId, data?.response?.rq_uid);

            // processed is cleared first so that it reflects only the outcome of this attempt.
            data.processed = false;

            Status response = Cancel(data.response);

            // Only error_code 000000 counts as an accepted revocation; any other code or a null
            // reply leaves processed false, and the method returns false.
            data.processed = (response != null && response.error_code == "000000");

            if (data.processed.Value)
            {
                if (response.order_state == "REVOKED")
                {
                    data.status = OrderStatusEnum.CANCELED;
                    // The revoked status is saved at once here. The refund path below only updates
                    // the record and leaves saving to the caller, as CancelAndReturn does in its
                    // finally block.
                    Storage.Save();
                    return true;
                }
                else
                {
                    if (skipReturn)
                    {
                        PluginContext.Log.Warn($"OrderId {data.orderId} Return request is skiped");
                        return false;
                    }

                    // Each refund field comes from the stored request and falls back to the
                    // payment data; when neither exists, the amount becomes 0 and the currency and
                    // id_qr are null.
                    response = Return(data.response, data.request?.currency ?? data.payment?.currency, data.request?.order_sum ?? data.payment?.amount ?? 0, data.request?.id_qr ?? data.payment?.id_qr, data.auth_code, data.operation_id);
                    // A reply counts only with a code the bank gives for a cancel it took.
                    data.processed = (response != null && (response.error_code == "000000" || response.error_code == "990000"));

                    if (data.processed.Value)
                    {
                        data.status = OrderStatusEnum.CANCELED;
                    }

                    return data.processed.Value;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Refunds a paid order, then polls the status once a second while the bank, having taken
        /// the cancel, still says PAID. A failed or refused cancel, a failed poll or any other state
        /// ends the wait.
        /// </summary>
        internal static bool Return(SberbankData data)
        {
            if (data == null)
            {
                return false;
            }

            data.processed = false;

            // The refund fields use the same request-then-payment fallback as in Revoke.
            Status response = Return(data.response, data.request?.currency ?? data.payment?.currency, data.request?.order_sum ?? data.payment?.amount ?? 0, data.request?.id_qr ?? data.payment?.id_qr, data.auth_code, data.operation_id);


            Status state = null;
            // Polling runs only after the cancel is accepted with 000000 or 990000, and each pass
            // sleeps one second on the calling thread before querying the status. Example:
            // accepted with 990000, the first poll shows PAID and the second shows REFUNDED, so
            // the loop stops after about two seconds with state REFUNDED.
            while (response != null && (response.error_code == "000000" || response.error_code == "990000"))
            {
                Thread.Sleep(1000);
                // GetState needs data.response, the stored creation reply, for its order_id and
                // order_number; a null result from GetState ends the loop.
                state = GetState(data.orderId, data.response);
                if (state?.order_state != "PAID")
                {
                    break;
                }
            }

            // processed is true when the last poll showed REFUNDED; otherwise it depends on the
            // accepted code, which must be 000000 for an isSberPayQR record and 990000 for other
            // records. For example, an isSberPayQR refund answered with 990000 whose poll shows
            // another state counts as not processed.
            data.processed = (state?.order_state == "REFUNDED" || (data.isSberPayQR ? response?.error_code == "000000" : response?.error_code == "990000"));
            
            if (data.processed.Value)
            {
                data.status = OrderStatusEnum.CANCELED;
            }

            return data.processed.Value;
        }

        /// <summary>
        /// Sends fullCardTrack as pay_load to a fixed pay address, ignoring test mode, and returns
        /// the parsed PaymentResponse, with the PaymentRequest that was sent placed in request. It
        /// uses the payload-scoped token. When there is no token or anything throws, the result and
        /// request are both null.
        /// </summary>
        internal static PaymentResponse Payment(decimal? sum, string fullCardTrack, Data.Orders.IOrder order, out PaymentRequest request)
        {
            try
            {
                var bearerToken = GetToken(TokenType.CreatePayload);

                request = null;

                if (string.IsNullOrEmpty(bearerToken))
                    return null;

                //Только рабочий сервер!
                var server = "https://api.sberbank.ru/prod/qr/bscanc/v1/pay";

                var cert = new X509Certificate2(Settings.Default.certificate_path, Settings.Default.certificate_password);

                var wc = new CertificateWebClient(cert);
                wc.Headers.Add("Content-Type", "application/json");
                wc.Headers.Add("X-IBM-Client-Id", Settings.Default.client_id);
                wc.Headers.Add("Authorization", "Bearer " + bearerToken);
                var rquid = Guid.NewGuid().ToString().Replace("-", "");
                wc.Headers.Add("x-Introspect-RqUID", rquid);
                wc.Headers.Add("RqUID", rquid);

                PluginContext.Log.Info("Headers:");
                foreach (var h in wc.Headers.AllKeys)
                {
                    PluginContext.Log.Info("\t" + h + ":" + (h == "Authorization" ? "***" : wc.Headers[h]));
                }
                request = new PaymentRequest();
                request.rq_uid = rquid;
                request.rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                request.member_id = Settings.Default.member_id;
                // The partner order number is the order's Id with its dashes removed, which is 32
                // hexadecimal characters, whereas GenerateQR uses the order number plus a
                // timestamp.
                request.partner_order_number = ((IEntity)order).Id.ToString().Replace("-", "");
                request.pay_load = fullCardTrack;
                request.tid = Settings.Default.terminal_id;
                request.id_qr = Settings.Default.id_qr;
                // The amount follows the same rule as in GenerateQR: sum when it is given,
                // otherwise the unpaid remainder, multiplied by 100 and truncated to int.
                request.amount = (int)((sum ?? (order.ResultSum - order.ProcessedPaymentsSum)) * 100);
                request.currency = "643";
                request.operation_message = "Order from IIKO";

                string req = JsonConvert.SerializeObject(request, Formatting.Indented);
                wc.Encoding = Encoding.UTF8;
                // A copy for the log is parsed from the JSON and its pay_load is replaced, so the
                // card track stays out of the log while the body that is sent remains unchanged.
                var loggedRequest = JObject.Parse(req);
                if (loggedRequest["pay_load"] != null)
                    loggedRequest["pay_load"] = "***";
                PluginContext.Log.Info("request: " + loggedRequest.ToString(Formatting.Indented));
                var response = wc.UploadString(server, req);
                PluginContext.Log.Info("response: " + response);

                return JsonConvert.DeserializeObject<PaymentResponse>(response);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info(ex.ToString());
                if (ex is WebException)
                {
                    WebException wex = ex as WebException;
                    if (wex.Response != null)
                    {
                        Stream s = wex.Response.GetResponseStream();
                        if (s != null)
                        {
                            string error = new StreamReader(s).ReadToEnd();
                            PluginContext.Log.Info(error);
                        }
                    }
                }
                request = null;
                return null;
            }
        }

    }
}
