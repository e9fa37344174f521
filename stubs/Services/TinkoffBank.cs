// Replacement of the bank's acquiring API used by 008 (Init, GetQr, GetState, Cancel), served on loopback.
// It checks each request's Token, keeps the payments, answers NEW until the guest pays (CONFIRMED) or declines
// (REJECTED), CANCELED after Cancel.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class TinkoffBank : HttpService
    {
        public class Payment
        {
            public string PaymentId;
            public string OrderId;
            public long Amount;
            public string Status;
            public JToken Receipt;
        }

        public readonly List<Payment> Payments = new List<Payment>();
        private int lastId = 1000;

        /// <summary>The token a request must carry: SHA-256 (lower-case hex) of the root scalar values and the password, sorted by key.</summary>
        public static string Token(JObject request, string password)
        {
            var values = request.Properties()
                .Where(p => p.Name != "Token" && p.Value is JValue v && v.Type != JTokenType.Null)
                .Select(p => new KeyValuePair<string, string>(p.Name, ((JValue)p.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)))
                .Concat(new[] { new KeyValuePair<string, string>("Password", password) })
                .OrderBy(p => p.Key, StringComparer.Ordinal);
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Concat(values.Select(p => p.Value)))).Select(b => b.ToString("x2")));
        }

        protected override Reply Handle(string method, string path, NameValueCollection query, NameValueCollection headers, string body)
        {
            var request = JObject.Parse(body);
            if ((string)request["TerminalKey"] != Setting("terminal"))
                return Error("202", "Терминал не найден");
            if ((string)request["Token"] != Token(request, Setting("password")))
                return Error("204", "Неверный токен");
            var method_ = path.Split('/').Last();
            if (method_ == "Init")
            {
                var amount = (long)request["Amount"];
                if (amount <= 0) return Error("1051", "Неверная сумма");
                var payment = new Payment { PaymentId = (++lastId).ToString(), OrderId = (string)request["OrderId"], Amount = amount, Status = "NEW", Receipt = request["Receipt"] };
                lock (Payments) Payments.Add(payment);
                // Unlike the bank's Init, this answer carries no PaymentURL; the link comes only
                // from GetQr.
                return Answer(payment);
            }
            var found = Find((string)request["PaymentId"]);
            if (found == null) return Error("255", "Платеж не найден");
            switch (method_)
            {
                case "GetQr":
                    return Reply.Json(new { Success = true, ErrorCode = "0", TerminalKey = Setting("terminal"), found.PaymentId, found.OrderId, Data = Prefix + "qr/" + found.PaymentId });
                case "GetState":
                    return Answer(found);
                // Cancel sets CANCELED whatever the status is. The bank's Cancel gives REFUNDED
                // for a CONFIRMED payment.
                case "Cancel":
                    found.Status = "CANCELED";
                    return Answer(found);
                default:
                    return Reply.NotFound();
            }
        }

        private Payment Find(string paymentId)
        {
            lock (Payments) return Payments.FirstOrDefault(p => p.PaymentId == paymentId);
        }

        private Reply Answer(Payment payment) => Reply.Json(new { Success = true, ErrorCode = "0", TerminalKey = Setting("terminal"), payment.Status, payment.PaymentId, payment.OrderId, payment.Amount });

        private Reply Error(string code, string message) => Reply.Json(new { Success = false, ErrorCode = code, Message = message });

        /// <summary>The payment with this id, or the newest NEW payment of this order, while it is NEW.</summary>
        private Payment Waiting(string reference)
        {
            Payment payment;
            lock (Payments)
                payment = Payments.FirstOrDefault(p => p.PaymentId == reference)
                    ?? Payments.LastOrDefault(p => string.Equals(p.OrderId, reference, StringComparison.OrdinalIgnoreCase) && p.Status == "NEW");
            if (payment == null || payment.Status != "NEW")
                throw new InvalidOperationException("No payment waiting for " + reference);
            return payment;
        }

        /// <summary>The guest pays the waiting payment.</summary>
        public override string GuestPays(string reference)
        {
            var payment = Waiting(reference);
            payment.Status = "CONFIRMED";
            return $"payment {payment.PaymentId} of {payment.Amount / 100m} confirmed";
        }

        /// <summary>The guest declines the waiting payment: the bank rejects it.</summary>
        public override string GuestCancels(string reference)
        {
            var payment = Waiting(reference);
            payment.Status = "REJECTED";
            return $"payment {payment.PaymentId} rejected";
        }
    }
}
