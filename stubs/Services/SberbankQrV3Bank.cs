// Replacement of the bank's QR order API v3 used by 007, served on loopback at its `server` setting:
// prod/tokens/v3/oauth (a token per scope, client_credentials with Basic client_id:client_secret) and
// prod/qr/order/v3/creation, status, revocation, cancel (also under prod/qr/order/stub/v3/, the paths of test mode).
// A token carries its scope and expiry, signed with the client secret, so one that the plug-in cached in its user
// settings stays good after a restart until it expires. Orders: CREATED until the guest pays, then PAID with
// order_operation_params; REVOKED after revocation; REFUNDED after cancel. Over http no client certificate is seen.
// A status answer takes status_delay ms (default 0), as a slow bank's does.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class SberbankQrV3Bank : HttpService
    {
        public class Order
        {
            public string OrderId;
            public string OrderNumber;
            public string IdQr;
            public long Sum;
            public string State;
            public string OperationId;
            public string AuthCode;
            public JObject Request;
        }

        public readonly List<Order> Orders = new List<Order>();
        /// <summary>Every token issued: its scope and the token.</summary>
        public readonly List<KeyValuePair<string, string>> Tokens = new List<KeyValuePair<string, string>>();
        private int lastOperation = 100000;
        private readonly Random random = new Random();

        protected string ClientId => Setting("client_id");
        private string Secret => Setting("client_secret");

        private string Sign(string payload)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
                return string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)).Select(b => b.ToString("x2")));
        }

        private string NewToken(string scope, int expiresIn)
        {
            var payload = scope + "|" + DateTime.UtcNow.AddSeconds(expiresIn).Ticks + "|" + Guid.NewGuid().ToString("N");
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "." + Sign(payload);
        }

        /// <summary>True when the token was issued here for this scope and has not expired.</summary>
        protected bool TokenValid(string token, string scope)
        {
            var parts = (token ?? "").Split('.');
            if (parts.Length != 2) return false;
            string payload;
            try { payload = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])); }
            catch (FormatException) { return false; }
            var fields = payload.Split('|');
            return Sign(payload) == parts[1] && fields.Length == 3 && fields[0] == scope && long.Parse(fields[1]) > DateTime.UtcNow.Ticks;
        }

        protected override int DelayOf(string path) => path.EndsWith("/status") ? int.Parse(Setting("status_delay", "0")) : 0;

        protected override Reply Handle(string method, string path, NameValueCollection query, NameValueCollection headers, string body)
        {
            if (method != "POST") return Reply.NotFound();
            if (headers["X-IBM-Client-Id"] != ClientId) return Error(401, "client id unknown");
            if (path == "prod/tokens/v3/oauth") return Token(headers, Form(body));
            const string prod = "prod/qr/order/v3/", stub = "prod/qr/order/stub/v3/";
            var operation = path.StartsWith(prod) ? path.Substring(prod.Length) : path.StartsWith(stub) ? path.Substring(stub.Length) : null;
            var scopes = new Dictionary<string, string> { { "creation", "create" }, { "status", "status" }, { "revocation", "revoke" }, { "cancel", "cancel" } };
            if (operation == null || !scopes.ContainsKey(operation)) return Reply.NotFound();
            var bearer = headers["Authorization"] ?? "";
            if (!bearer.StartsWith("Bearer ") || !TokenValid(bearer.Substring(7), Setting("scope") + "qr/order." + scopes[operation]))
                return Error(401, "token invalid or expired");
            var request = JObject.Parse(body);
            if ((string)request["rq_uid"] != headers["RqUID"] || ((string)request["rq_uid"] ?? "").Length != 32)
                return Error(400, "rq_uid does not match RqUID");
            return Operate(operation, request);
        }

        /// <summary>Creates, or answers about, revokes or refunds the order the request names.</summary>
        protected Reply Operate(string operation, JObject request)
        {
            if (operation == "creation") return Create(request);
            var order = Find((string)request["order_id"]);
            if (order == null) return Answer(request, null, "000010", "order not found");
            switch (operation)
            {
                case "status":
                    if ((string)request["partner_order_number"] != order.OrderNumber) return Answer(request, order, "000010", "partner_order_number does not match");
                    return Answer(request, order);
                case "revocation":
                    if (order.State == "CREATED") order.State = "REVOKED";
                    return Answer(request, order);
                default:
                    if (order.State != "PAID") return Answer(request, order, "000040", "order is not paid");
                    if ((string)request["operation_id"] != order.OperationId || (string)request["auth_code"] != order.AuthCode)
                        return Answer(request, order, "000040", "operation not found");
                    if ((long)request["cancel_operation_sum"] != order.Sum) return Answer(request, order, "000040", "sum does not match");
                    order.State = "REFUNDED";
                    return Answer(request, order);
            }
        }

        protected static Dictionary<string, string> Form(string body) =>
            body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");

        protected Reply Token(NameValueCollection headers, Dictionary<string, string> form)
        {
            var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":" + Secret));
            if (headers["Authorization"] != basic || !form.TryGetValue("grant_type", out var grant) || grant != "client_credentials")
                return Error(401, "invalid client");
            form.TryGetValue("scope", out var scope);
            if (!new[] { "create", "status", "revoke", "cancel", "pay" }.Any(s => scope == Setting("scope") + "qr/order." + s))
                return Error(400, "invalid scope");
            var expiresIn = int.Parse(Setting("expires_in", "60"));
            var token = NewToken(scope, expiresIn);
            lock (Tokens) Tokens.Add(new KeyValuePair<string, string>(scope, token));
            return Reply.Json(new { access_token = token, token_type = "Bearer", expires_in = expiresIn, scope });
        }

        private Reply Create(JObject request)
        {
            var sum = (long?)request["order_sum"] ?? 0;
            if (sum <= 0 || (string)request["currency"] != "643" || string.IsNullOrEmpty((string)request["member_id"]) || string.IsNullOrEmpty((string)request["id_qr"]) || string.IsNullOrEmpty((string)request["order_number"]))
                return Answer(request, null, "000030", "invalid order");
            var order = new Order { OrderId = Guid.NewGuid().ToString("N"), OrderNumber = (string)request["order_number"], IdQr = (string)request["id_qr"], Sum = sum, State = "CREATED", Request = request };
            lock (Orders) Orders.Add(order);
            return Answer(request, order);
        }

        protected Reply Answer(JObject request, Order order, string errorCode = "000000", string description = null)
        {
            var answer = new JObject { ["rq_uid"] = request["rq_uid"], ["rq_tm"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["error_code"] = errorCode };
            if (description != null) answer["error_description"] = description;
            if (order != null)
            {
                answer["order_id"] = order.OrderId;
                answer["order_number"] = order.OrderNumber;
                answer["order_state"] = order.State;
                answer["order_form_url"] = Prefix + "qr/" + order.OrderId;
                var operations = new JArray();
                if (order.OperationId != null)
                    operations.Add(new JObject { ["operation_id"] = order.OperationId, ["operation_type"] = "PAY", ["operation_sum"] = order.Sum, ["auth_code"] = order.AuthCode, ["response_code"] = "00" });
                answer["order_operation_params"] = operations;
            }
            return new Reply { Body = answer.ToString(Newtonsoft.Json.Formatting.None) };
        }

        protected Reply Error(int status, string message) => Reply.Json(new { httpCode = status, httpMessage = message }, status);

        protected Order Find(string orderId)
        {
            lock (Orders) return Orders.FirstOrDefault(o => o.OrderId == orderId);
        }

        /// <summary>The guest turns the payment down: the bank revokes the order the QR names.</summary>
        public override string GuestCancels(string reference)
        {
            var order = Find(reference.Split('/').Last());
            if (order == null || order.State != "CREATED")
                throw new InvalidOperationException("No order waiting for " + reference);
            order.State = "REVOKED";
            return $"order {order.OrderId} revoked";
        }

        /// <summary>The guest pays the order the QR names: its order_id or its order_form_url.</summary>
        public override string GuestPays(string reference)
        {
            var order = Find(reference.Split('/').Last());
            if (order == null || order.State != "CREATED")
                throw new InvalidOperationException("No order waiting for " + reference);
            Paid(order);
            return $"order {order.OrderId} of {order.Sum / 100m} paid";
        }

        /// <summary>The order is paid: one operation, with its id and authorization code.</summary>
        protected void Paid(Order order)
        {
            order.OperationId = (++lastOperation).ToString();
            order.AuthCode = random.Next(100000, 1000000).ToString();
            order.State = "PAID";
        }
    }
}
