// Replacement of the bank's QR order API v1 used by 002: the same bank as SberbankQrV3Bank (its signed tokens per
// scope, its orders, its revocation and refund), at v1's addresses: prod/tokens/v2/oauth for the tokens,
// ru/prod/order/v1/creation, status, revocation, cancel (the request id in the x-Introspect-RqUID header, the answer
// under "status") and prod/qr/bscanc/v1/pay, which charges a code the guest shows: an order that is paid at once.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class SberbankQrV1Bank : SberbankQrV3Bank
    {
        protected override Reply Handle(string method, string path, NameValueCollection query, NameValueCollection headers, string body)
        {
            if (method != "POST") return Reply.NotFound();
            if (headers["X-IBM-Client-Id"] != ClientId) return Error(401, "client id unknown");
            if (path == "prod/tokens/v2/oauth") return Token(headers, Form(body));
            const string order = "ru/prod/order/v1/";
            var operation = path == "prod/qr/bscanc/v1/pay" ? "pay" : path.StartsWith(order) ? path.Substring(order.Length) : null;
            var scopes = new Dictionary<string, string> { { "creation", "create" }, { "status", "status" }, { "revocation", "revoke" }, { "cancel", "cancel" }, { "pay", "pay" } };
            if (operation == null || !scopes.ContainsKey(operation)) return Reply.NotFound();
            var bearer = headers["Authorization"] ?? "";
            if (!bearer.StartsWith("Bearer ") || !TokenValid(bearer.Substring(7), Setting("scope") + "qr/order." + scopes[operation]))
                return Error(401, "token invalid or expired");
            var request = JObject.Parse(body);
            if ((string)request["rq_uid"] != headers["x-Introspect-RqUID"] || ((string)request["rq_uid"] ?? "").Length != 32)
                return Error(400, "rq_uid does not match x-Introspect-RqUID");
            if (operation == "pay") return Pay(request);
            // v1 names the order by its id alone.
            var found = Find((string)request["order_id"]);
            var reply = operation != "status" ? Operate(operation, request) : found == null ? Answer(request, null, "000010", "order not found") : Answer(request, found);
            return new Reply { Body = new JObject { ["status"] = JObject.Parse(reply.Body) }.ToString(Formatting.None) };
        }

        /// <summary>Charges the code (pay_load): the order is made and paid; the answer has its one operation.</summary>
        private Reply Pay(JObject request)
        {
            var sum = (long?)request["amount"] ?? 0;
            Reply reply;
            if (sum <= 0 || (string)request["currency"] != "643" || string.IsNullOrEmpty((string)request["pay_load"]) || string.IsNullOrEmpty((string)request["id_qr"]) || string.IsNullOrEmpty((string)request["member_id"]))
                reply = Answer(request, null, "000030", "invalid payment");
            else
            {
                var order = new Order { OrderId = Guid.NewGuid().ToString("N"), OrderNumber = (string)request["partner_order_number"], IdQr = (string)request["id_qr"], Sum = sum, State = "CREATED", Request = request };
                lock (Orders) Orders.Add(order);
                Paid(order);
                reply = Answer(request, order);
            }
            var status = JObject.Parse(reply.Body);
            status["order_operation_params"] = status["order_operation_params"]?[0];
            return new Reply { Body = new JObject { ["PayRusClientQRRs"] = new JObject { ["status"] = status } }.ToString(Formatting.None) };
        }
    }
}
