// Replacement of the customer-screen HTTP service (customer_qr_url): POST api/qr/show and api/qr/hide.
// It keeps what is shown, as the screen would display it.
using System.Collections.Generic;
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class CustomerScreen : HttpService
    {
        /// <summary>The JSON last shown, or null when the screen is hidden.</summary>
        public JObject Shown { get; private set; }
        /// <summary>Every show and hide request, in order.</summary>
        public readonly List<JObject> Requests = new List<JObject>();

        protected override Reply Handle(string method, string path, NameValueCollection query, NameValueCollection headers, string body)
        {
            if (method != "POST") return Reply.NotFound();
            var json = string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
            lock (Requests) Requests.Add(json);
            switch (path.TrimEnd('/'))
            {
                case "api/qr/show":
                    Shown = json;
                    return Reply.Json(new { success = true });
                case "api/qr/hide":
                    Shown = null;
                    return Reply.Json(new { success = true });
                default:
                    return Reply.NotFound();
            }
        }
    }
}
