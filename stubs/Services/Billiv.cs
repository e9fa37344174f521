// Replacement of the Billiv digital-receipt API used by 004 (setting BillivUrl): POST register_merchant and
// POST get_qrcode?location_id=&merchant_id=, each checked against the X-API-Key header. It keeps the registered
// merchants with their locations, keeps each ticket of a registered location as a receipt, answers with the
// receipt's link, and serves the receipt at that link (GET receipts/ID).
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class Billiv : HttpService
    {
        public class Receipt
        {
            public string Id;
            public string MerchantId;
            public string LocationId;
            public JObject Ticket;
            public string Url;
        }

        /// <summary>The registered merchants by id, as register_merchant sent them.</summary>
        public readonly Dictionary<string, JObject> Merchants = new Dictionary<string, JObject>();
        public readonly List<Receipt> Receipts = new List<Receipt>();

        protected override Reply Handle(string method, string path, NameValueCollection query, NameValueCollection headers, string body)
        {
            if (method == "GET" && path.StartsWith("receipts/"))
            {
                var receipt = Receipts.FirstOrDefault(r => "receipts/" + r.Id == path);
                return receipt == null ? Reply.NotFound() : new Reply { Body = receipt.Ticket.ToString() };
            }
            if (method != "POST") return Reply.NotFound();
            if (headers["X-API-Key"] != Setting("apiKey"))
                return Reply.Json(new { error = "invalid API key" }, 401);
            var request = JObject.Parse(body);
            switch (path)
            {
                case "register_merchant":
                    var merchantId = (string)request["merchant"]?["id"];
                    if (string.IsNullOrEmpty(merchantId) || !(request["locations"] is JArray))
                        return Reply.Json(new { error = "merchant id and locations are required" }, 400);
                    Merchants[merchantId] = request;
                    return Reply.Json(new { status = "registered", merchant_id = merchantId });
                case "get_qrcode":
                    if (!Merchants.TryGetValue(query["merchant_id"] ?? "", out var merchant)
                        || !merchant["locations"].Any(l => (string)l["id"] == query["location_id"]))
                        return Reply.Json(new { error = "unknown merchant or location" }, 404);
                    if (string.IsNullOrEmpty((string)request["number"]) || !(request["items"] is JArray))
                        return Reply.Json(new { error = "ticket number and items are required" }, 400);
                    var id = (Receipts.Count + 1).ToString();
                    var added = new Receipt { Id = id, MerchantId = query["merchant_id"], LocationId = query["location_id"], Ticket = request, Url = Prefix + "receipts/" + id };
                    Receipts.Add(added);
                    return Reply.Json(new { url = added.Url });
                default:
                    return Reply.NotFound();
            }
        }
    }
}
