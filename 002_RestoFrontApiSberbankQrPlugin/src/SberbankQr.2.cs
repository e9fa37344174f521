namespace Resto.Front.Api.SberbankQrPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.SberbankQrPlugin.Properties;

    public static class SberbankQr
    {
        /// <summary>
        /// Returns a bearer token for the given operation, each type with its own cached token and
        /// expiry in the settings. Returns null for an unknown type or when a token cannot be
        /// obtained.
        /// </summary>
        public static string GetToken(TokenType type)
        {
            switch (type)
            {
                case TokenType.Create:
                    {
                        string token = Settings.Default.token_create;
                        // A cached token is reused until its stored expiry. A missing or empty
                        // token forces a new request. Success is persisted through Settings.Save
                        // so it survives a restart.
                        if (string.IsNullOrEmpty(token) || Settings.Default.token_create_expires <= DateTime.Now)
                        {
                            var result = GenerateToken(Settings.Default.token_create_scope);
                            if (result != null && !string.IsNullOrEmpty(result.access_token))
                            {
                                Settings.Default.token_create = result.access_token;
                                // Expiry is set five seconds before the lifetime the server
                                // reports, so a token is renewed before it can lapse mid-request.
                                // Example: expires_in 60 gives a stored expiry 55 seconds from
                                // now.
                                Settings.Default.token_create_expires = DateTime.Now.Add(TimeSpan.FromSeconds(result.expires_in - 5));
                                Settings.Default.Save();
                                return Settings.Default.token_create;
                            }
                            // On a failed token request the cache is left unchanged and null is
                            // returned. Every caller treats a null or empty token as an abort.
                            return null;
                        }
                        return token;
                    }
                case TokenType.Status:
                    {
                        string token = Settings.Default.token_status;
                        if (string.IsNullOrEmpty(token) || Settings.Default.token_status_expires <= DateTime.Now)
                        {
                            var result = GenerateToken(Settings.Default.token_status_scope);
                            if (result != null && !string.IsNullOrEmpty(result.access_token))
                            {
                                Settings.Default.token_status = result.access_token;
                                Settings.Default.token_status_expires = DateTime.Now.Add(TimeSpan.FromSeconds(result.expires_in - 5));
                                Settings.Default.Save();
                                return Settings.Default.token_status;
                            }
                            return null;
                        }
                        return token;
                    }
                case TokenType.Revoke:
                    {
                        string token = Settings.Default.token_revoke;
                        if (string.IsNullOrEmpty(token) || Settings.Default.token_revoke_expires <= DateTime.Now)
                        {
                            var result = GenerateToken(Settings.Default.token_revoke_scope);
                            if (result != null && !string.IsNullOrEmpty(result.access_token))
                            {
                                Settings.Default.token_revoke = result.access_token;
                                Settings.Default.token_revoke_expires = DateTime.Now.Add(TimeSpan.FromSeconds(result.expires_in - 5));
                                Settings.Default.Save();
                                return Settings.Default.token_revoke;
                            }
                            return null;
                        }
                        return token;
                    }
                case TokenType.Cancel:
                    {
                        string token = Settings.Default.token_cancel;
                        // Unlike the cases above, this uses a strict less-than, so a token whose
                        // expiry equals now is still returned.
                        if (string.IsNullOrEmpty(token) || Settings.Default.token_cancel_expires < DateTime.Now)
                        {
                            var result = GenerateToken(Settings.Default.token_cancel_scope);
                            if (result != null && !string.IsNullOrEmpty(result.access_token))
                            {
                                Settings.Default.token_cancel = result.access_token;
                                Settings.Default.token_cancel_expires = DateTime.Now.Add(TimeSpan.FromSeconds(result.expires_in - 5));
                                Settings.Default.Save();
                                return Settings.Default.token_cancel;
                            }
                            return null;
                        }
                        return token;
                    }
                case TokenType.CreatePayload:
                    {
                        string token = Settings.Default.token_payload;
                        if (string.IsNullOrEmpty(token) || Settings.Default.token_payload_expires < DateTime.Now)
                        {
                            // This scope and token endpoint are fixed here instead of being read
                            // from settings like the other token types.
                            var result = GenerateToken("https://api.sberbank.ru/qr/order.pay", "https://api.sberbank.ru:8443/prod/tokens/v2/oauth");
                            if (result != null && !string.IsNullOrEmpty(result.access_token))
                            {
                                Settings.Default.token_payload = result.access_token;
                                Settings.Default.token_payload_expires = DateTime.Now.Add(TimeSpan.FromSeconds(result.expires_in - 5));
                                Settings.Default.Save();
                                return Settings.Default.token_payload;
                            }
                            return null;
                        }
                        return token;
                    }
            }
            return null;
        }

        /// <summary>
        /// Requests an OAuth client-credentials token for one scope. The client certificate is
        /// sent, along with Basic authorization built from the client id and secret. When no server
        /// is given, the configured server_scope URL is used. Returns null on any failure after
        /// logging the error body, so callers never see an exception.
        /// </summary>
        public static TokenResponse GenerateToken(string type, string server = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(server))
                {
                    server = Settings.Default.server_scope;
                }
                PluginContext.Log.Info("type: " + type + ", server: " + server);
                var client = new CertificateWebClient(
                    new X509Certificate2(
                        Settings.Default.certificate_path,
                        Settings.Default.certificate_password));
                client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                client.Headers.Add(
                    "X-IBM-Client-Id",
                    Settings.Default.client_id);
                client.Headers.Add(
                    "Authorization",
                    "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Settings.Default.client_id}:{Settings.Default.client_secret}")));
                // Each token request carries a fresh 32-character hex request id; the dashes are
                // removed from the GUID.
                client.Headers.Add("RqUID", Guid.NewGuid().ToString().Replace("-", ""));
                var values = new NameValueCollection
                {
                    { "grant_type", "client_credentials" },
                    { "scope", type }
                };
                // Request headers are logged for diagnosis. The Authorization value is masked
                // because it encodes the client secret.
                foreach (string key in client.Headers.AllKeys)
                {
                    if (string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase))
                    {
                        PluginContext.Log.Info(key + ":***");
                        continue;
                    }
                    PluginContext.Log.Info(key + ":" + client.Headers[key]);
                }
                foreach (string key in values.AllKeys)
                {
                    PluginContext.Log.Info(key + ":" + values[key]);
                }
                byte[] response = client.UploadValues(server, values);
                string json = Encoding.UTF8.GetString(response);
                PluginContext.Log.Info("Token response received, length: " + json.Length);
                return JsonConvert.DeserializeObject<TokenResponse>(json);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Info(exception.ToString());
                if (exception is WebException)
                {
                    var e = exception as WebException;
                    if (e.Response != null)
                    {
                        Stream stream = e.Response.GetResponseStream();
                        if (stream != null)
                        {
                            // When the server answers with an error status, WebClient throws. The
                            // response body holds the server's error detail, so it is read and
                            // logged here.
                            string responseFromServer = new StreamReader(stream).ReadToEnd();
                            PluginContext.Log.Info(responseFromServer);
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Creates a QR order for the bill and returns the server's reply. The request that was
        /// sent is returned through the out parameter so it can be stored for later refunds. On any
        /// failure, request is null and the method returns null.
        /// </summary>
        public static OrderResponse GenerateQR(Guid orderId, out QrRequest request, decimal? sum = null)
        {
            try
            {
                string token = GetToken(TokenType.Create);
                // The out parameter must be assigned on every path, including the early return
                // when no token is available.
                request = null;
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }
                var client = new CertificateWebClient(
                    new X509Certificate2(
                        Settings.Default.certificate_path,
                        Settings.Default.certificate_password))
                {
                    Headers =
                    {
                        { "Content-Type", "application/json" },
                        {
                            "X-IBM-Client-Id",
                            Settings.Default.client_id
                        },
                        { "Authorization", "Bearer " + token }
                    }
                };
                string rq = Guid.NewGuid().ToString().Replace("-", "");
                client.Headers.Add("x-Introspect-RqUID", rq);
                request = new QrRequest
                {
                    rq_uid = rq,
                    rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };
                var order = PluginContext.Operations.GetOrderById(orderId);
                request.member_id = "00000000";
                // The order number gets the current time appended so that each QR created for the
                // same bill gets a distinct number.
                request.order_number = order.Number + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                request.order_create_date = order.OpenTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
                request.order_params_type = new List<Item>();
                // Deleted items are skipped. Product items send their assigned modifiers as
                // separate lines. Compound items send each present component, followed by that
                // component's modifiers.
                foreach (var item in order.Items)
                {
                    if (!item.Deleted)
                    {
                        if (item is IOrderProductItem)
                        {
                            var product = item as IOrderProductItem;
                            request.order_params_type.Add(new Item
                            {
                                position_name = product.Product.Name,
                                position_count = (int)product.Amount,
                                position_sum = ((int)product.ResultSum) * 100,
                                position_description = string.Empty,
                            });
                            foreach (var modifier in product.AssignedModifiers)
                            {
                                request.order_params_type.Add(new Item
                                {
                                    position_name = modifier.Product.Name,
                                    position_count = (int)modifier.Amount,
                                    position_sum = ((int)modifier.ResultSum) * 100,
                                    position_description = string.Empty,
                                });
                            }
                        }
                        if (item is IOrderCompoundItem)
                        {
                            var product = item as IOrderCompoundItem;
                            if (product.PrimaryComponent != null)
                            {
                                var component = product.PrimaryComponent;
                                request.order_params_type.Add(new Item
                                {
                                    position_name = component.Product.Name,
                                    position_count = (int)product.Amount,
                                    position_sum = ((int)component.Price) * 100,
                                    position_description = string.Empty,
                                });
                                foreach (var modifier in product.PrimaryComponent.Modifiers)
                                {
                                    request.order_params_type.Add(new Item
                                    {
                                        position_name = modifier.Product.Name,
                                        position_count = (int)modifier.Amount,
                                        position_sum = ((int)modifier.ResultSum) * 100,
                                        position_description = string.Empty,
                                    });
                                }
                            }
                            if (product.SecondaryComponent != null)
                            {
                                var component = product.SecondaryComponent;
                                request.order_params_type.Add(new Item
                                {
                                    position_name = component.Product.Name,
                                    position_count = (int)product.Amount,
                                    position_sum = ((int)component.Price) * 100,
                                    position_description = string.Empty,
                                });
                                foreach (var modifier in product.SecondaryComponent.Modifiers)
                                {
                                    request.order_params_type.Add(new Item
                                    {
                                        position_name = modifier.Product.Name,
                                        position_count = (int)modifier.Amount,
                                        position_sum = ((int)modifier.ResultSum) * 100,
                                        position_description = string.Empty,
                                    });
                                }
                            }
                        }
                    }
                }
                request.id_qr = Settings.Default.id_qr;
                // Amount to charge in minor units: the explicit sum if given, otherwise what is
                // still unpaid on the bill. Example: ResultSum 1250.75 with 500 already paid gives
                // (750.75 * 100) = 75075; the int cast truncates any fraction below one kopeck.
                request.order_sum = (int)((sum ?? order.ResultSum - order.ProcessedPaymentsSum) * 100);
                request.currency = "643";
                request.description = "Order from IIKO";
                string requestString = JsonConvert.SerializeObject(request, Formatting.Indented);
                client.Encoding = Encoding.UTF8;
                PluginContext.Log.Info(requestString);
                var responseString = client.UploadString("https://api.sberbank.ru/ru/prod/order/v1/creation", requestString);
                PluginContext.Log.Info(responseString);
                var response = JsonConvert.DeserializeObject<OrderResponse>(responseString);
                return response;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Info(exception.ToString());
                if (exception is WebException)
                {
                    var e = exception as WebException;
                    if (e.Response != null)
                    {
                        Stream stream = e.Response.GetResponseStream();
                        if (stream != null)
                        {
                            string responseFromServer = new StreamReader(stream).ReadToEnd();
                            PluginContext.Log.Info(responseFromServer);
                        }
                    }
                }
                request = null;
                return null;
            }
        }

        /// <summary>
        /// Returns the first valid certificate matching the search. If nothing matches, indexing
        /// the empty result throws. The store is closed either way.
        /// </summary>
        public static X509Certificate2 FromStore(StoreName storeName, StoreLocation storeLocation, X509FindType findType, string findValue)
        {
            X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(findType, findValue, true)[0];
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Asks the server for the current state of a QR order previously created. The order id is
        /// taken from the earlier response, so response.status must be present. Returns null on any
        /// failure.
        /// </summary>
        internal static OrderResponse GetState(OrderResponse response)
        {
            try
            {
                string token = GetToken(TokenType.Status);
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }
                var client = new CertificateWebClient(
                   new X509Certificate2(
                       Settings.Default.certificate_path,
                       Settings.Default.certificate_password))
                {
                    Headers = { { "Content-Type", "application/json" }, { "X-IBM-Client-Id", Settings.Default.client_id }, { "Authorization", "Bearer " + token } }
                };
                var request = new StateReqeust
                {
                    rq_uid = Guid.NewGuid().ToString().Replace("-", ""),
                    rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    order_id = response.status.order_id
                };
                client.Headers.Add("x-Introspect-RqUID", request.rq_uid);
                string requestString = JsonConvert.SerializeObject(request, Formatting.Indented);
                PluginContext.Log.Info(requestString);
                var responseString = client.UploadString("https://api.sberbank.ru/ru/prod/order/v1/status", requestString);
                PluginContext.Log.Info(responseString);
                var newResponse = JsonConvert.DeserializeObject<OrderResponse>(responseString);
                return newResponse;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// Revokes a QR order by its order id. Returns null when no token is available or the call
        /// fails.
        /// </summary>
        internal static OrderResponse Cancel(OrderResponse response)
        {
            try
            {
                string token = GetToken(TokenType.Revoke);
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }
                var client = new CertificateWebClient(
                   new X509Certificate2(
                       Settings.Default.certificate_path,
                       Settings.Default.certificate_password))
                {
                    Headers = { { "Content-Type", "application/json" }, { "X-IBM-Client-Id", Settings.Default.client_id }, { "Authorization", "Bearer " + token } }
                };
                var request = new StateReqeust
                {
                    rq_uid = Guid.NewGuid().ToString().Replace("-", ""),
                    rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    order_id = response.status.order_id
                };
                client.Headers.Add("x-Introspect-RqUID", request.rq_uid);
                string requestString = JsonConvert.SerializeObject(request, Formatting.Indented);
                PluginContext.Log.Info(requestString);
                var responseString = client.UploadString("https://api.sberbank.ru/ru/prod/order/v1/revocation", requestString);
                PluginContext.Log.Info(responseString);
                var newResponse = JsonConvert.DeserializeObject<OrderResponse>(responseString);
                return newResponse;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
                if (exception is WebException)
                {
                    var e = exception as WebException;
                    if (e.Response != null)
                    {
                        Stream stream = e.Response.GetResponseStream();
                        if (stream != null)
                        {
                            string responseFromServer = new StreamReader(stream).ReadToEnd();
                            PluginContext.Log.Info(responseFromServer);
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Refunds an operation on an order. The token comes from the Cancel type, and the amount
        /// is in minor units, as in order_sum. Returns null on failure.
        /// </summary>
        internal static OrderResponse Return(OrderResponse response, string currency, int order_sum, string id_qr, string auth_code, string operation_id)
        {
            try
            {
                string token = GetToken(TokenType.Cancel);
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }
                var client = new CertificateWebClient(
                   new X509Certificate2(
                       Settings.Default.certificate_path,
                       Settings.Default.certificate_password))
                {
                    Headers = { { "Content-Type", "application/json" }, { "X-IBM-Client-Id", Settings.Default.client_id }, { "Authorization", "Bearer " + token } }
                };
                var request = new ReturnReqeust
                {
                    rq_uid = Guid.NewGuid().ToString().Replace("-", ""),
                    rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    order_id = response.status.order_id,
                    operation_id = operation_id,
                    operation_currency = currency,
                    cancel_operation_sum = order_sum,
                    id_qr = id_qr,
                    auth_code = auth_code
                };
                client.Headers.Add("x-Introspect-RqUID", request.rq_uid);
                string requestString = JsonConvert.SerializeObject(request, Formatting.Indented);
                PluginContext.Log.Info(requestString);
                var responseString = client.UploadString("https://api.sberbank.ru/ru/prod/order/v1/cancel", requestString);
                PluginContext.Log.Info(responseString);
                var newResponse = JsonConvert.DeserializeObject<OrderResponse>(responseString);
                return newResponse;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
                if (exception is WebException)
                {
                    var e = exception as WebException;
                    if (e.Response != null)
                    {
                        Stream stream = e.Response.GetResponseStream();
                        if (stream != null)
                        {
                            string responseFromServer = new StreamReader(stream).ReadToEnd();
                            PluginContext.Log.Info(responseFromServer);
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Reverses the QR payment for a bill. First it looks for a stored NEW order: revoke it,
        /// and if the reply does not say REVOKED, also refund it. If there is none, a stored PAID
        /// order is refunded. Returns true when a refund was attempted. Returns false when nothing
        /// was found, when the revocation succeeded outright, or when the revocation call failed.
        /// Storage is saved on every path.
        /// </summary>
        public static bool CancelAndReturn(Guid orderId)
        {
            try
            {
                var data = Storage.GetData(orderId, OrderStatusEnum.NEW);
                if (data != null)
                {
                    PluginContext.Log.InfoFormat("Cancelled {0}, {1}", orderId, data?.response.status?.rq_uid);
                    data.status = OrderStatusEnum.CANCELED;
                    data.processed = false;
                    var response0 = Cancel(data.response);
                    data.status = OrderStatusEnum.CANCELED;
                    data.processed = response0 != null;
                    // A revocation reply other than REVOKED means the order may already have been
                    // paid, so a refund is sent as well. If Cancel itself returns null, no refund
                    // is attempted.
                    if (response0 != null && response0.status?.order_state != "REVOKED")
                    {
                        var response = Return(
                            data.response,
                            data.request?.currency ?? data.payment?.currency,
                            data.request?.order_sum ?? data.payment?.amount ?? 0,
                            data.request?.id_qr ?? data.payment?.id_qr,
                            data.auth_code,
                            data.operation_id);
                        data.status = OrderStatusEnum.CANCELED;
                        // processed records whether the server answered. The status is CANCELED
                        // even when the call failed, so a failed refund is flagged only by
                        // processed being false.
                        data.processed = response != null;
                        return true;
                    }
                }
                else
                {
                    data = Storage.GetData(orderId, OrderStatusEnum.PAID);
                    if (data != null)
                    {
                        data.status = OrderStatusEnum.CANCELED;
                        data.processed = false;
                        var response = Return(
                            data.response,
                            data.request?.currency ?? data.payment?.currency,
                            data.request?.order_sum ?? data.payment?.amount ?? 0,
                            data.request?.id_qr ?? data.payment?.id_qr,
                            data.auth_code,
                            data.operation_id);
                        data.status = OrderStatusEnum.CANCELED;
                        data.processed = response != null;
                        return true;
                    }
                }
                return false;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
                return false;
            }
            finally
            {
                Storage.Save();
            }
        }

        /// <summary>
        /// Charges a code scanned from the guest's phone. The scanned payload goes in pay_load, and
        /// the amount follows the same rule as GenerateQR. The request is returned through the out
        /// parameter. On failure it is null and the method returns null.
        /// </summary>
        internal static PaymentResponse Payment(decimal? sum, string fullCardTrack, IOrder order, out PaymentReqeust request)
        {
            try
            {
                string token = GetToken(TokenType.CreatePayload);
                request = null;
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }
                var client = new CertificateWebClient(
                   new X509Certificate2(
                       Settings.Default.certificate_path,
                       Settings.Default.certificate_password))
                {
                    Headers = { { "Content-Type", "application/json" }, { "X-IBM-Client-Id", Settings.Default.client_id }, { "Authorization", "Bearer " + token } }
                };
                string rq = Guid.NewGuid().ToString().Replace("-", "");
                client.Headers.Add("x-Introspect-RqUID", rq);
                request = new PaymentReqeust
                {
                    rq_uid = rq,
                    rq_tm = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };
                request.member_id = "00000000";
                // The bill's GUID without dashes serves as the partner order number. A repeat
                // payment for the same bill therefore reuses the same number.
                request.partner_order_number = order.Id.ToString().Replace("-", "");
                request.pay_load = fullCardTrack;
                request.tid = Settings.Default.terminal_id;
                request.id_qr = Settings.Default.id_qr;
                request.amount = (int)((sum ?? order.ResultSum - order.ProcessedPaymentsSum) * 100);
                request.currency = "643";
                request.operation_message = "Order from IIKO";
                string requestString = JsonConvert.SerializeObject(request, Formatting.Indented);
                client.Encoding = Encoding.UTF8;
                // The logged copy masks the scanned payload. The unmasked request string is the
                // one sent.
                var loggedRequest = JObject.FromObject(request);
                if (loggedRequest["pay_load"] != null)
                {
                    loggedRequest["pay_load"] = "***";
                }
                PluginContext.Log.Info(loggedRequest.ToString(Formatting.Indented));
                var responseString = client.UploadString("https://api.sberbank.ru:8443/prod/qr/bscanc/v1/pay", requestString);
                PluginContext.Log.Info(responseString);
                var response = JsonConvert.DeserializeObject<PaymentResponse>(responseString);
                return response;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Info(exception.ToString());
                if (exception is WebException)
                {
                    var e = exception as WebException;
                    if (e.Response != null)
                    {
                        Stream stream = e.Response.GetResponseStream();
                        if (stream != null)
                        {
                            string responseFromServer = new StreamReader(stream).ReadToEnd();
                            PluginContext.Log.Info(responseFromServer);
                        }
                    }
                }
                request = null;
                return null;
            }
        }
    }
}
