/*
 * Runs its tests against one FrontHost process, shared through an xUnit class fixture and started
 * with fz_54 on and the HTTP customer screen. Tests drive the process with text commands and check
 * its replies and its log. Each order gets its QR from the plug-in's SmartGetSbpPaymentUrl
 * operation.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Enterprise.Tests.Tinkoff.TinkoffTestData;

namespace Enterprise.Tests.Tinkoff
{
    /// <summary>fz_54 on (read once per process), the QR on the HTTP customer screen: a FrontHost process of its own.</summary>
    public class TinkoffFz54Tests : IClassFixture<TinkoffFz54Tests.Front>
    {
        public sealed class Front : IDisposable
        {
            /// <summary>
            /// Started once for the class; Dispose ends the process after the last test.
            /// </summary>
            public readonly FrontProcess Process = new FrontProcess("tinkoff-fz54", Section, "plugins=Resto.Front.Api.TinkoffSBPPlugin", "fz_54=True", "qr_display_type=2",
                "service:TinkoffBank=http://127.0.0.1:28108/v2/", "server=http://127.0.0.1:28108/v2/",
                "service:CustomerScreen=http://127.0.0.1:29151/", "customer_qr_url=http://127.0.0.1:29151");

            public void Dispose() => Process.Dispose();
        }

        private readonly FrontProcess front;

        public TinkoffFz54Tests(Front fixture)
        {
            front = fixture.Process;
        }

        /// <summary>Creates an order and has its QR made (SmartGetSbpPaymentUrl); returns its number and the QR.</summary>
        private (string number, string qr) OrderWithQr(string item)
        {
            // The second word of the reply is the order number.
            var number = front.Command("order " + item).Split(' ')[1];
            // The reply starts with "result: ", followed by the QR link.
            return (number, front.Command($"op SbpPluginOperations SmartGetSbpPaymentUrl {number}").Substring("result: ".Length));
        }

        [Fact]
        public void ThePaidOrdersCashChequeCarriesTheQrThatTheScreenShowsUntilTheOrderCloses()
        {
            var (n, qr) = OrderWithQr("Tea:100");
            // With fz_54 on, the QR is not printed on the bill.
            Assert.DoesNotContain(qr, front.Command("bill " + n));
            front.Command($"addpay {n} TinkoffSbp");

            front.Command($"guestpays TinkoffBank {n}");

            TestHost.WaitUntil(() => front.Command("orders").Contains($"order {n} Closed"));
            Assert.Contains(qr + "</qrcode>", front.Command("printed"));
            string Screen() => string.Join(" ", Regex.Matches(front.Log(), @"CustomerScreen <- POST api/qr/(\w+)").Cast<Match>().Select(m => m.Groups[1].Value));
            // The screen is shown twice and then hidden once the order closes.
            TestHost.WaitUntil(() => Screen().EndsWith("show show hide"), 5);
            Assert.Contains("\"qr\":\"data:image/gif;base64,", front.Log());
        }

        [Fact]
        public void DeletingTheOrderCancelsItsPaymentAtTheBank()
        {
            var (n, qr) = OrderWithQr("Cake:250");

            front.Command("delete " + n);

            // The payment id is the last path segment of the QR link.
            Assert.Contains("TinkoffBank <- POST Cancel {\"PaymentId\":\"" + qr.Split('/').Last() + "\"", front.Log());
        }
    }
}
