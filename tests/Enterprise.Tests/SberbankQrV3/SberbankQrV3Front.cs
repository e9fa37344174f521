using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Enterprise.Tests.SberbankQrV3
{
    /// <summary>
    /// A FrontHost process running 007 alone (007 and 008 both register SbpPluginOperations) with its bank replacement
    /// at the port given, and what its log and data.json show of 007's jobs.
    /// </summary>
    public sealed class SberbankQrV3Front : IDisposable
    {
        public readonly FrontProcess Process;
        public readonly string Bank;

        public SberbankQrV3Front(string name, int port, params string[] settings)
        {
            Bank = $"http://127.0.0.1:{port}/";
            var given = new[]
            {
                "plugins=Resto.Front.Api.SberbankQrV3Plugin", "service:SberbankQrV3Bank=" + Bank, "server=" + Bank,
                "certificate_path=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SberbankQrV3", "client.p12")
            };
            Process = new FrontProcess(name, "Resto.Front.Api.SberbankQrV3Plugin.Properties.Settings", given.Concat(settings).ToArray());
        }

        public string Command(string line) => Process.Command(line);

        /// <summary>Creates an order; returns its number.</summary>
        public string Order(string items) => Command("order " + items).Split(' ')[1];

        /// <summary>Calls one of 007's external operations; returns its result (or FrontHost's error line).</summary>
        public string Op(string operation, string argument) => Regex.Replace(Command($"op SbpPluginOperations {operation} {argument}"), "^result: ?", "");

        /// <summary>The bank's links (the codes) in what FrontHost answered.</summary>
        public string[] Links(string text) => Regex.Matches(text, Regex.Escape(Bank) + @"qr/\w+").Cast<Match>().Select(m => m.Value).ToArray();

        /// <summary>An order of 100 the guest paid by SberPay (SmartGetSbpPaymentUrl's link) or SBP (GetSbpPaymentUrl's) and the timer closed.</summary>
        public (string number, string link) PaidOrder(bool sbp)
        {
            var number = Order("Tea:100");
            var link = Op("SmartGetSbpPaymentUrl", number);
            if (sbp) link = Op("GetSbpPaymentUrl", number);
            Command("guestpays SberbankQrV3Bank " + link);
            TestHost.WaitUntil(() => Command("orders").Contains($"order {number} Closed"));
            return (number, link);
        }

        private IEnumerable<JObject> Json(string pattern, RegexOptions options = RegexOptions.None)
        {
            foreach (Match match in Regex.Matches(Process.Log(), pattern, options))
            {
                JObject json = null;
                try { json = JObject.Parse(match.Groups[1].Value); }
                catch (JsonException) { } // a line being written
                if (json != null) yield return json;
            }
        }

        /// <summary>The state the bank last gave for the order of a link.</summary>
        public string State(string link) =>
            (string)Json(@"SberbankQrV3Bank -> 200 (\{.*\})").Last(a => (string)a["order_id"] == link.Split('/').Last())["order_state"];

        /// <summary>The bodies of the creation requests the bank got, in order.</summary>
        public JObject[] Creations() => Json(@"SberbankQrV3Bank <- POST prod/qr/order/v3/creation (\{.*?\n\})", RegexOptions.Singleline).ToArray();

        /// <summary>The link the bank answered the last creation request with.</summary>
        public string LastCreated()
        {
            var rqUid = (string)Creations().Last()["rq_uid"];
            return (string)Json(@"SberbankQrV3Bank -> 200 (\{.*\})").Last(a => (string)a["rq_uid"] == rqUid)["order_form_url"];
        }

        /// <summary>How many tokens were asked for the scope (create, status, revoke, cancel).</summary>
        public int TokenRequests(string scope) => Regex.Matches(Process.Log(), @"SberbankQrV3Bank <- POST prod/tokens/v3/oauth .*order\." + scope).Count;

        /// <summary>007's data.json as last saved (status 0 NEW, 1 PAID, 2 CANCELED).</summary>
        public JArray Records() =>
            TestHost.ReadRecords(Path.Combine(Process.Folder, "test-data", "Resto.Front.Api.SberbankQrV3Plugin", "data.json"));

        public void Dispose() => Process.Dispose();
    }
}
