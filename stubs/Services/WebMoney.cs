// Replacement of the WebMoney pay-at-POS service used by 005 (generate_qr_code, get_outinvoices, token_payment,
// cancel_order, refund_order), served on loopback. It takes a <w3s.request> and answers a <w3s.response>, checks
// each request's sign (lower-case hex SHA-256 of the signed fields and the secret key), and keeps the invoices:
// state 0 until the guest pays (guestpays), 2 with its amount after, 3 once cancelled or refunded.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Services
{
    /// <summary>
    /// Handle takes only POST bodies whose root is w3s.request and sends each by path to one of
    /// five operations; each checks the sign through Signed before it touches the shared Invoices
    /// list. Add and Find use that list under a lock, and Find takes the latest invoice with the
    /// given order id. Invoice ids count up from 5001 through lastId, so a token payment made when
    /// lastId is 5000 gets order T5001 and invoice 5001. GuestPays acts as the guest: it finds the
    /// invoice a scanned reference names, makes one from a wmk link if none exists, and marks it
    /// paid only if it is still in state 0. A missing or unreadable amount counts as 0.
    /// </summary>
    public class WebMoney : HttpService
    {
        public class Invoice
        {
            public string InvoiceId;
            public string OrderId;
            public decimal Amount;
            public int State;
            public string Ptype;
            public string Token;
            public decimal Refunded;
        }

        public readonly List<Invoice> Invoices = new List<Invoice>();
        private int lastId = 5000;

        /// <summary>The sign a request must carry: lower-case hex SHA-256 of the ASCII text of the signed fields and the secret key.</summary>
        public static string Sign(string secretKey, params string[] fields)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.ASCII.GetBytes(string.Concat(fields) + secretKey)).Select(b => b.ToString("x2")));
        }

        protected override Reply Handle(string method, string path, NameValueCollection query, NameValueCollection headers, string body)
        {
            if (method != "POST") return Reply.NotFound();
            var request = XElement.Parse(body);
            if (request.Name != "w3s.request") return Answer("-1", "Неверный запрос");
            string Value(string element) => request.Descendants(element).FirstOrDefault()?.Value.Trim();
            var reqn = Value("reqn");
            switch (path.Trim('/'))
            {
                case "generate_qr_code":
                {
                    if (!Signed(request, Value("posid"), Value("orderid"), Value("ptype"), reqn)) return BadSign();
                    var invoice = Add(Value("orderid"), Amount(Value("amount")), Value("ptype"), null);
                    return Answer("0", "", reqn, new XElement("generate_qr_code", new XElement("qr", Prefix + "pay/" + invoice.OrderId), new XElement("orderid", invoice.OrderId)));
                }
                case "get_outinvoices":
                {
                    if (!Signed(request, Value("posid"), reqn)) return BadSign();
                    var invoice = Find(Value("orderid"));
                    return Answer("0", "", reqn, new XElement("invoices",
                        new XElement("invoiceid", invoice?.InvoiceId), new XElement("state", invoice?.State ?? -1), new XElement("orderid", Value("orderid")),
                        new XElement("wmid", Value("wmid")), new XElement("amount", (invoice?.State == 2 ? invoice.Amount : 0).ToString(CultureInfo.InvariantCulture))));
                }
                case "token_payment":
                {
                    if (!Signed(request, Value("pos_id"), Value("token"))) return BadSign();
                    var invoice = Add("T" + (lastId + 1), Amount(Value("amount")), "token", Value("token"));
                    return Answer("0", "", reqn, new XElement("token_payment", new XElement("invoice_id", invoice.InvoiceId), new XElement("order_id", invoice.OrderId)));
                }
                case "cancel_order":
                {
                    if (!Signed(request, Value("posid"), Value("orderid"), reqn)) return BadSign();
                    var invoice = Find(Value("orderid"));
                    if (invoice == null) return Answer("1", "UnknownOrder", reqn);
                    if (invoice.State != 0) return Answer("2", "Счет нельзя отменить", reqn);
                    invoice.State = 3;
                    return Answer("0", "", reqn);
                }
                case "refund_order":
                {
                    if (!Signed(request, Value("posid"), Value("orderid"), reqn)) return BadSign();
                    var invoice = Find(Value("orderid"));
                    var amount = Amount(Value("amount"));
                    if (invoice == null || invoice.State != 2) return Answer("1", "Счет не оплачен", reqn);
                    if (amount <= 0 || invoice.Refunded + amount > invoice.Amount) return Answer("3", "Неверная сумма возврата", reqn);
                    invoice.Refunded += amount;
                    if (invoice.Refunded == invoice.Amount) invoice.State = 3;
                    return Answer("0", "", reqn);
                }
                default:
                    return Reply.NotFound();
            }
        }

        private bool Signed(XElement request, params string[] fields) =>
            request.Element("sign")?.Value == Sign(Setting("SecretKey"), fields);

        private static decimal Amount(string text) =>
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0;

        private Invoice Add(string orderId, decimal amount, string ptype, string token)
        {
            var invoice = new Invoice { InvoiceId = (++lastId).ToString(), OrderId = orderId, Amount = amount, Ptype = ptype, Token = token };
            lock (Invoices) Invoices.Add(invoice);
            return invoice;
        }

        private Invoice Find(string orderId)
        {
            lock (Invoices) return Invoices.LastOrDefault(i => i.OrderId == orderId);
        }

        private static Reply BadSign() => Answer("-4", "Неверная подпись");

        private static Reply Answer(string retval, string retdesc, string reqn = null, XElement content = null) => new Reply
        {
            ContentType = "text/xml; charset=utf-8",
            Body = new XElement("w3s.response", new XElement("retval", retval), new XElement("retdesc", retdesc), new XElement("reqn", reqn), content).ToString()
        };

        /// <summary>
        /// The guest pays what the scanned code names: the service's QR (…/pay/ORDERID), a wmk:pay-at-pos link
        /// (order_id and sum s; the invoice is made then), an order id, or a customer code given to token_payment.
        /// </summary>
        public override string GuestPays(string reference)
        {
            Invoice invoice;
            reference = System.Net.WebUtility.HtmlDecode(reference);
            if (reference.StartsWith("wmk:"))
            {
                var link = reference.Substring(reference.IndexOf('?') + 1).Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
                if (link["p"] != Setting("pos_id")) throw new InvalidOperationException("Link of another point of sale: " + link["p"]);
                invoice = Find(link["order_id"]) ?? Add(link["order_id"], Amount(link["s"]), "default", null);
            }
            else
            {
                var orderId = reference.Contains("/pay/") ? reference.Substring(reference.LastIndexOf('/') + 1) : reference;
                lock (Invoices) invoice = Find(orderId) ?? Invoices.LastOrDefault(i => i.Token == reference);
            }
            if (invoice == null || invoice.State != 0)
                throw new InvalidOperationException("No invoice waiting for " + reference);
            invoice.State = 2;
            return $"invoice {invoice.InvoiceId} (order {invoice.OrderId}) of {invoice.Amount} paid";
        }
    }
}
