// Replacement of the Alronor QR payment service used by 006 (server setting): POST api/QRPayment/GetPaymentState
// and api/QRPayment/Refund. It checks the ServiceAuthToken header and keeps the checks it was asked about, each
// named by its checkId and timestamp (both are in the QR the plug-in builds): pending until the guest pays
// (state 6), cancelled (state 3) when the guest cancels or the payment is refunded.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class Alronor : HttpService
    {
        public const int Pending = 1, Cancelled = 3, Paid = 6;

        public class Check
        {
            public string CheckId;
            public long Timestamp;
            public decimal Sum;
            public int State = Pending;
            public string TransactionId;
        }

        public class Refund
        {
            public string CheckId;
            public string TransactionId;
            public decimal Sum;
        }

        public readonly List<Check> Checks = new List<Check>();
        public readonly List<Refund> Refunds = new List<Refund>();
        private int lastId = 5000;

        protected override Reply Handle(string method, string path, NameValueCollection query, NameValueCollection headers, string body)
        {
            if (headers["ServiceAuthToken"] != Setting("token"))
                return Error(401, "Неверный токен");
            var request = JObject.Parse(body);
            switch (path.Trim('/').Trim())
            {
                case "api/QRPayment/GetPaymentState":
                    var check = Find((string)request["checkId"], (long)request["timestamp"]);
                    if (check == null)
                    {
                        check = new Check { CheckId = (string)request["checkId"], Timestamp = (long)request["timestamp"], Sum = (decimal)request["sum"] };
                        lock (Checks) Checks.Add(check);
                    }
                    return Reply.Json(new { isSuccess = true, data = new { transactionId = check.TransactionId, state = check.State, stateMessage = StateMessage(check.State) } });
                case "api/QRPayment/Refund":
                    Check paid;
                    lock (Checks) paid = Checks.FirstOrDefault(c => c.CheckId == (string)request["checkId"] && c.TransactionId != null && c.TransactionId == (string)request["transactionId"]);
                    if (paid == null || paid.State != Paid)
                        return Error(404, "Платёж не найден");
                    paid.State = Cancelled;
                    var refund = new Refund { CheckId = paid.CheckId, TransactionId = paid.TransactionId, Sum = (decimal)request["sum"] };
                    lock (Refunds) Refunds.Add(refund);
                    return Reply.Json(new { transactionId = (++lastId).ToString() });
                default:
                    return Reply.NotFound();
            }
        }

        private Check Find(string checkId, long timestamp)
        {
            lock (Checks) return Checks.FirstOrDefault(c => c.CheckId == checkId && c.Timestamp == timestamp);
        }

        private static string StateMessage(int state) => state == Paid ? "Оплачено" : state == Cancelled ? "Отменено" : "Ожидает оплаты";

        private static Reply Error(int status, string description) => Reply.Json(new { isSuccess = false, error = new { code = status, description } }, status);

        /// <summary>The newest pending check of this order (reference = checkId, the order id).</summary>
        private Check Waiting(string reference)
        {
            lock (Checks)
                return Checks.LastOrDefault(c => string.Equals(c.CheckId, reference, StringComparison.OrdinalIgnoreCase) && c.State == Pending)
                    ?? throw new InvalidOperationException("No QR of " + reference + " asked about yet");
        }

        /// <summary>The guest pays the newest pending QR of this order.</summary>
        public override string GuestPays(string reference)
        {
            var check = Waiting(reference);
            check.TransactionId = (++lastId).ToString();
            check.State = Paid;
            return $"check {check.CheckId} of {check.Sum} paid, transaction {check.TransactionId}";
        }

        /// <summary>The guest cancels the newest pending QR of this order.</summary>
        public override string GuestCancels(string reference)
        {
            var check = Waiting(reference);
            check.State = Cancelled;
            return $"check {check.CheckId} cancelled";
        }
    }
}
