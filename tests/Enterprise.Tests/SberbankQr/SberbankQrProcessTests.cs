/*
 * Runs 002 in a FrontHost process of its own for settings read once per process, against a bank
 * replacement on a local port, and drives it with console commands. The display tests compare the
 * exact bytes a serial display receives. The refund and overlap tests read the FrontHost log for
 * the bank calls made. The operation tests share one process through a class fixture and call the
 * external operations by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Enterprise.Tests.SberbankQr
{
    /// <summary>002 with settings read once per process (display type, poll interval): a FrontHost process each.</summary>
    public class SberbankQrProcessTests
    {
        /// <summary>FrontHost loading 002 alone, its bank replacement at the port given.</summary>
        internal static FrontProcess Front(string name, int port, params string[] settings)
        {
            // Every bank address below is built on this base, so all of 002's calls go to the
            // replacement at this port.
            var bank = $"http://127.0.0.1:{port}/";
            // The settings a test gives are appended after these, adding display or timer
            // settings.
            return new FrontProcess("sberbank-" + name, "Resto.Front.Api.SberbankQrPlugin.Properties.Settings", new[]
            {
                "plugins=Resto.Front.Api.SberbankQrPlugin", "service:SberbankQrV1Bank=" + bank,
                "server_scope=" + bank + "prod/tokens/v2/oauth", "token_payload_url=" + bank + "prod/tokens/v2/oauth",
                "order_creation_url=" + bank + "ru/prod/order/v1/creation", "order_status_url=" + bank + "ru/prod/order/v1/status",
                "order_revocation_url=" + bank + "ru/prod/order/v1/revocation", "order_cancel_url=" + bank + "ru/prod/order/v1/cancel",
                "certificate_path=" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SberbankQrV3", "client.p12")
            }.Concat(settings).ToArray());
        }

        /// <summary>The first link of the bank's QR in what FrontHost printed or answered.</summary>
        internal static string Qr(string text) => Regex.Match(text, @"(http://127\.0\.0\.1:\d+/qr/\w+)").Groups[1].Value;

        // 1 Display, 3 Mertech, 4 Qr3 on a serial port.
        [Theory]
        [InlineData(1)]
        [InlineData(3)]
        [InlineData(4)]
        public void TheDisplayShowsTheBillsQrUntilTheCashChequeClearsIt(int type)
        {
            // Ports 28112, 28132 and 28142 for types 1, 3 and 4, apart from the ports of the other
            // processes.
            using (var device = new SerialDevice(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "sberbank-device" + type)))
            using (var front = Front("display" + type, 28102 + 10 * type, "qr_display_type=" + type, "qr_display_com=" + device.Port))
            {
                front.Command("order Tea:100");
                // The bill first clears the display and then shows the link it printed, expected
                // as one run of bytes.
                var shown = SerialDevice.ClearFrame(type).Concat(SerialDevice.ShowFrame(type, Qr(front.Command("bill 1")))).ToArray();

                // The display is written in the background, so the test waits up to 10 s for the
                // exact bytes instead of reading once.
                TestHost.WaitUntil(() => device.Received.SequenceEqual(shown), 10);
                front.Command("cash 1");

                // Paying in cash sends one more clear frame after the QR.
                TestHost.WaitUntil(() => device.Received.SequenceEqual(shown.Concat(SerialDevice.ClearFrame(type))), 10);
            }
        }

        [Fact]
        public void AQrPaidAfterTheLastPollIsRefundedWhenTheCashChequeFindsItNotRevoked()
        {
            // The timer polls once, at the start: nothing marks the QR paid before the cash cheque.
            using (var front = Front("refund", 28162, "interval=01:00:00"))
            {
                front.Command("order Tea:100");
                // The guest pays through the replacement's link, but with no poll before the cash
                // cheque, the plug-in still holds the QR as unpaid.
                front.Command("guestpays SberbankQrV1Bank " + Qr(front.Command("bill 1")));

                front.Command("cash 1");

                var log = front.Log();
                var revoke = log.IndexOf("<- POST ru/prod/order/v1/revocation");
                // Searched only after the revocation, so a cancel counts only if it comes later.
                var refund = log.IndexOf("<- POST ru/prod/order/v1/cancel", revoke + 1);
                Assert.True(revoke > 0 && refund > revoke, "revocation, then refund");
                // 100 in the order becomes 10000 in the request, the sum in hundredths.
                Assert.Contains("\"cancel_operation_sum\": 10000", log.Substring(refund));
            }
        }
    }

    /// <summary>002's timer ticking faster than the bank answers a status call.</summary>
    public class SberbankQrOverlapTests
    {
        [Fact]
        public void AQrPaidWhileTicksOverlapPaysTheOrderOnceAndIsNotRefunded()
        {
            // Ticks every 200 ms while each status answer takes 500 ms, so a new tick starts
            // before the previous one's call returns.
            using (var front = SberbankQrProcessTests.Front("overlap", 28172, "interval=00:00:00.200", "SberbankQrV1Bank.status_delay=500"))
            {
                front.Command("order Tea:100");
                front.Command("guestpays SberbankQrV1Bank " + SberbankQrProcessTests.Qr(front.Command("bill 1")));

                // Waits until some tick has found the payment and closed the order.
                TestHost.WaitUntil(() => front.Command("orders").Contains("order 1 Closed"));
                // Leaves time for the ticks still waiting on the bank to return and act on the
                // same paid QR.
                System.Threading.Thread.Sleep(1000);

                // Exactly one paid message: no later tick may pay the order again.
                Assert.Single(Regex.Matches(front.Command("messages"), "Order 1 was paid"));
                Assert.DoesNotContain("<- POST ru/prod/order/v1/cancel", front.Log());
            }
        }
    }

    /// <summary>002's external operations (SbpPluginOperations, which 008 also registers), with 002 alone.</summary>
    public class SberbankQrOperationTests : IClassFixture<SberbankQrOperationTests.Front>
    {
        public sealed class Front : IDisposable
        {
            /// <summary>
            /// One process for every test of the class, made before the first and disposed after
            /// the last, so orders pile up across tests.
            /// </summary>
            public readonly FrontProcess Process = SberbankQrProcessTests.Front("operations", 28102);

            public void Dispose() => Process.Dispose();
        }

        private readonly FrontProcess front;

        public SberbankQrOperationTests(Front fixture)
        {
            front = fixture.Process;
        }

        /// <summary>Creates an order; returns its number and id.</summary>
        private (string number, string id) Order(string item)
        {
            // The answer's second word is the order number and its third the id in parentheses.
            var words = front.Command("order " + item).Split(' ');
            return (words[1], words[2].Trim('(', ')'));
        }

        /// <summary>
        /// Strips "result:" and one optional space, so the bare value is compared.
        /// </summary>
        private string Op(string operation, string argument) => Regex.Replace(front.Command($"op SbpPluginOperations {operation} {argument}"), "^result: ?", "");

        [Fact]
        public void OperationsMakeAndGiveTheQrLinkAndTakeTheCancel()
        {
            var (n, _) = Order("Tea:100");

            var made = Op("SmartGetSbpPaymentUrl", n);

            // The whole answer is a single link, just as Qr extracts it.
            Assert.Equal(made, SberbankQrProcessTests.Qr(made));
            // Asking again returns the link already made.
            Assert.Equal(made, Op("GetSbpPaymentUrl", n));
            // With "-" as its argument, the cancel gives an empty result.
            Assert.Equal("", Op("CancelSBPPayment", "-"));
            // Tea's 100 is sent to the bank as 10000.
            Assert.Contains("\"order_sum\": 10000", front.Log());
        }

        [Fact]
        public void PrepaymentLinkIsBookedAsAPrepaymentOnceTheBankSaysPaid()
        {
            var (n, id) = Order("Pie:100");

            // The prepayment takes the order id and a sum as JSON: 40 of the order's 100 here.
            var url = Op("GetSbpPrepaymentPaymentUrl", "{\"orderId\":\"" + id + "\",\"sum\":40}");
            front.Command("guestpays SberbankQrV1Bank " + url);

            // The line waited for shows the order still New at 100, with the 40 booked as a
            // processed prepayment.
            TestHost.WaitUntil(() => front.Command("orders").Contains($"order {n} New sum 100 payments: SberbankQR 40 processed prepay"));
        }
    }
}
