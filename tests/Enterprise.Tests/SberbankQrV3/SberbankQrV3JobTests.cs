/*
 * Tests 007 with both payment systems on through one shared FrontHost process (port 28107), whose
 * customer screen service and customer_qr_url point at the same local port. Because the process
 * and its log are shared, each test makes fresh orders and compares log counts before and after.
 * Tests that need other settings (SberPay alone, a fast timer with a slow bank) start their own
 * process on a separate port and dispose it with using. Paying is simulated with "guestpays", and
 * closing by the plugin's timer is awaited with TestHost.WaitUntil on the "orders" listing.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Enterprise.Tests.SberbankQrV3
{
    /// <summary>007's jobs with both payment systems on, fz_54 off, the QR on the HTTP customer screen.</summary>
    public class SberbankQrV3JobTests : IClassFixture<SberbankQrV3JobTests.Front>
    {
        public sealed class Front : System.IDisposable
        {
            public readonly SberbankQrV3Front Process = new SberbankQrV3Front("sberbank-qr-v3", 28107,
                "service:CustomerScreen=http://127.0.0.1:29157/", "customer_qr_url=http://127.0.0.1:29157");

            public void Dispose() => Process.Dispose();
        }

        private readonly SberbankQrV3Front front;

        public SberbankQrV3JobTests(Front fixture)
        {
            front = fixture.Process;
        }

        /// <summary>
        /// Counts show requests in the shared log whose JSON sum text begins with the given value.
        /// </summary>
        private int Shown(string sum) => Regex.Matches(front.Process.Log(), @"CustomerScreen <- POST api/qr/show \{""type"":""SampleQR"",""value"":\{""text"":""СБП"",""sum"":" + sum).Count;

        [Fact]
        public void BillCarriesAnSbpAndASberPayCodeForTheSumInKopecksAndTheCustomerScreenShowsThem()
        {
            var shown = Shown("601.00");

            // One Tea at 100 plus two Cakes at 250.50 gives 601.00, so both creations ask 60100
            // kopecks, with positions 10000 (count 1) and 50100 (count 2).
            var bill = front.Command("bill " + front.Order("Tea:100 Cake:250.50:2"));

            var links = front.Links(bill);
            Assert.Equal(2, links.Length);
            // The bill's two codes are the last two creations; reversing, taking two and reversing
            // back keeps them in request order, SBP (with sbp_member_id) first, then SberPay
            // (without it).
            var created = front.Creations().Reverse().Take(2).Reverse().ToArray();
            Assert.Equal(new[] { "24601234", "1000000001" }, created.Select(c => (string)c["id_qr"]));
            Assert.Equal(new[] { "100000000111", null }, created.Select(c => (string)c["sbp_member_id"]));
            Assert.All(created, c => Assert.Equal(60100, (int)c["order_sum"]));
            Assert.Equal(new[] { 10000, 50100 }, created[0]["order_params_type"].Select(p => (int)p["position_sum"]));
            Assert.Equal(new[] { 1, 2 }, created[0]["order_params_type"].Select(p => (int)p["position_count"]));
            // One show request per code, so two more for 601.00.
            Assert.Equal(shown + 2, Shown("601.00"));
        }

        [Fact]
        public void SmartUrlHandsOutTheSberPayCodeAndOnceTheGuestPaysTheTimerClosesTheOrder()
        {
            var n = front.Order("Tea:100");
            var link = front.Op("SmartGetSbpPaymentUrl", n);
            front.Command($"addpay {n} Sberbank_PayQR");
            // Before the guest pays, a silent pay with the PayQR type is refused with "Order not
            // paid".
            Assert.Contains("Order not paid", front.Command($"paysilent {n} Sberbank_PayQR"));

            front.Command("guestpays SberbankQrV3Bank " + link);

            TestHost.WaitUntil(() => front.Command("orders").Contains($"order {n} Closed sum 100 payments: Sberbank PayQR 100 processed"));
        }

        [Fact]
        public void PaymentUrlPrefersTheSbpCodeWhichTheTimerPaysWithTheSbpType()
        {
            var n = front.Order("Tea:100");
            var sberPay = front.Op("SmartGetSbpPaymentUrl", n);

            // GetSbpPaymentUrl hands out a link different from SmartGetSbpPaymentUrl's, and paying
            // it closes the order with the Sberbank QR V3 type.
            var sbp = front.Op("GetSbpPaymentUrl", n);

            Assert.NotEqual(sberPay, sbp);
            front.Command("guestpays SberbankQrV3Bank " + sbp);
            TestHost.WaitUntil(() => front.Command("orders").Contains($"order {n} Closed sum 100 payments: Sberbank QR V3 100 processed"));
        }

        /// <summary>
        /// Both systems on: the SBP link, placeholder and prepayment, SberPay's prepayment when the guest pays the SberPay
        /// code (the customer screen shows it last), also when the cashier deleted the placeholder; SberPay alone (a
        /// process of its own): SberPay's.
        /// </summary>
        [Theory]
        [InlineData(true, false, false, "Sberbank QR V3")]
        [InlineData(true, true, false, "Sberbank PayQR")]
        [InlineData(true, false, true, "Sberbank QR V3")]
        [InlineData(false, false, false, "Sberbank PayQR")]
        public void PrepaymentUrlIsBookedAsAPrepaymentOfItsOwnSystemOnceTheGuestPays(bool sbp, bool sberPayCode, bool placeholderDeleted, string type)
        {
            // For the SberPay-alone case a process with SBPQR=False is started; otherwise
            // sberPayAlone is null, and using skips disposal of a null.
            using (var sberPayAlone = sbp ? null : new SberbankQrV3Front("sberbank-qr-v3-sberpay", 28127, "SBPQR=False"))
            {
                var front = sberPayAlone ?? this.front;
                var answer = front.Command("order Tea:100 Cake:250.50:2");
                // The third word of the answer, stripped of parentheses, is the order id used in
                // the JSON argument; the second word is the number that the other commands take.
                var id = answer.Split(' ')[2].Trim('(', ')');

                // A prepayment of 50 creates a bank order of 5000 kopecks.
                var link = front.Op("GetSbpPrepaymentPaymentUrl", "{\"orderId\":\"" + id + "\",\"sum\":50}");

                Assert.Equal(5000, (int)front.Creations().Last()["order_sum"]);
                // In the SberPay case, the link paid is the one the bank returned for the last
                // creation, not the one the operation answered.
                if (sberPayCode) link = front.LastCreated();
                if (placeholderDeleted) front.Command($"delpay {answer.Split(' ')[1]} Sberbank_QR_V3");
                front.Command("guestpays SberbankQrV3Bank " + link);
                // The order stays New at 601.00 with a processed 50 prepayment of the expected
                // type; Multiline with \r?$ matches one whole line of the listing.
                TestHost.WaitUntil(() => Regex.IsMatch(front.Command("orders"), $"^order {answer.Split(' ')[1]} New sum 601.00 payments: {type} 50 processed prepay\r?$", RegexOptions.Multiline));
            }
        }

        /// <summary>The timer ticking faster than the bank answers a status call (a process of its own).</summary>
        [Fact]
        public void ACodePaidWhileTicksOverlapPaysTheOrderOnce()
        {
            // Ticks every 200 ms against a status call delayed 500 ms, so several ticks are in
            // flight when the bank reports the code paid.
            using (var front = new SberbankQrV3Front("sberbank-qr-v3-overlap", 28137, "interval=00:00:00.200", "SberbankQrV3Bank.status_delay=500"))
            {
                var n = front.Order("Tea:100");
                front.Command("guestpays SberbankQrV3Bank " + front.Op("SmartGetSbpPaymentUrl", n));

                TestHost.WaitUntil(() => front.Command("orders").Contains($"order {n} Closed"));
                // The wait lets any later ticks finish, so a second "was paid" message would have
                // time to appear before the count.
                Thread.Sleep(1000);

                Assert.Single(Regex.Matches(front.Command("messages"), $"Order {n} was paid"));
            }
        }

        [Fact]
        public void TimerCancelsTheRecordsOfCodesTheBankRevoked()
        {
            var n = front.Order("Tea:100");
            var links = new[] { front.Op("SmartGetSbpPaymentUrl", n), front.Op("GetSbpPaymentUrl", n) };

            foreach (var link in links) front.Command("guestcancels SberbankQrV3Bank " + link);

            // Both records must reach status 2, each found by its order_form_url.
            TestHost.WaitUntil(() => links.All(l => front.Records().Any(r => (string)r["response"]["order_form_url"] == l && (int)r["status"] == 2)));
        }

        /// <summary>The guest pays while the order is open on the terminal (locked): the timer pays it once the cashier leaves it.</summary>
        [Fact]
        public void ACodePaidWhileTheOrderIsOpenOnTheTerminalIsPaidOnceTheCashierLeavesIt()
        {
            var n = front.Order("Tea:100");
            var link = front.Op("SmartGetSbpPaymentUrl", n);
            // Opening the order screen locks the order, so the timer can only warn until the
            // cashier leaves it.
            front.Command("screen order " + n);
            try
            {
                front.Command("guestpays SberbankQrV3Bank " + link);
                TestHost.WaitUntil(() => front.Command("messages").Contains("warning [SberbankQR] Заказ заблокирован"));
            }
            finally
            {
                // Runs even if the wait fails, so the shared process is not left on the order
                // screen for later tests.
                front.Command("screen main");
            }

            TestHost.WaitUntil(() => front.Command("orders").Contains($"order {n} Closed sum 100 payments: Sberbank PayQR 100 processed"));
        }

        [Fact]
        public void CancelSbpPaymentAnswersEmpty()
        {
            // The answer is empty whatever argument is given.
            Assert.Equal("", front.Op("CancelSBPPayment", "x"));
        }

        [Fact]
        public void StornoOfAPaidOrderRefundsItAtTheBank()
        {
            var (n, link) = front.PaidOrder(sbp: false);

            Assert.Equal("storned", front.Command("storno " + n));

            Assert.Equal("REFUNDED", front.State(link));
        }

        [Fact]
        public void CancellingTheBillRevokesItsCodes()
        {
            var n = front.Order("Tea:100");
            var links = front.Links(front.Command("bill " + n));

            front.Command("cancelbill " + n);

            Assert.Equal(new[] { "REVOKED", "REVOKED" }, links.Select(front.State));
        }

        /// <summary>The guest paid the bill's SberPay code before the timer saw it: the refund cancelling the bill asks for is refused, so the timer pays the order with it.</summary>
        [Fact]
        public void CancellingTheBillAfterTheGuestPaidKeepsThePaidCodeForTheTimer()
        {
            var n = front.Order("Tea:100");
            // The SberPay code is the bill's second, and so its last, link.
            var link = front.Links(front.Command("bill " + n)).Last();
            front.Command("guestpays SberbankQrV3Bank " + link);

            front.Command("cancelbill " + n);

            TestHost.WaitUntil(() => front.Command("orders").Contains($"order {n} Closed sum 100 payments: Sberbank PayQR 100 processed"));
        }

        /// <summary>The order is closed with the SberPay payment: its SBP code, which it did not use, is revoked.</summary>
        [Fact]
        public void ClosingWithTheSberPayPaymentRevokesTheSbpCode()
        {
            var n = front.Order("Tea:100");
            front.Op("SmartGetSbpPaymentUrl", n);
            var sbp = front.Op("GetSbpPaymentUrl", n);
            front.Command($"addpay {n} Sberbank_PayQR");

            // The order closes with the PayQR payment, so its unused SBP code is revoked.
            front.Command("close " + n);

            Assert.Equal("REVOKED", front.State(sbp));
        }

        [Fact]
        public void ReturnPaymentRefundsTheSbpPayment()
        {
            var (n, link) = front.PaidOrder(sbp: true);

            Assert.Equal("returned", front.Command($"return {n} Sberbank_QR_V3"));

            Assert.Equal("REFUNDED", front.State(link));
        }

        [Fact]
        public void ReturnPaymentSilentlyRefundsTheSberPayPayment()
        {
            var (n, link) = front.PaidOrder(sbp: false);

            Assert.Equal("returned", front.Command($"return {n} Sberbank_PayQR silent"));

            Assert.Equal("REFUNDED", front.State(link));
        }

        [Fact]
        public void PaidCodeIsTakenSilentlyExceptOnThePayScreenWherePayOpensItsWaitWindow()
        {
            var (n, _) = front.PaidOrder(sbp: false);
            // A PayQR payment of 1 is added to the order the timer already closed.
            front.Command($"addpay {n} Sberbank_PayQR 1");
            try
            {
                front.Command($"screen pay {n}");
                // CanPaySilently refuses on the pay screen, so Pay runs: its WPF wait window does not load under Mono.
                Assert.Contains("WaitWindow", front.Command("pay " + n));
            }
            finally
            {
                front.Command("screen main");
            }

            // Back on the main screen the payment goes through silently and pay answers a cheque.
            Assert.StartsWith("<cheque", front.Command("pay " + n));
        }

        [Fact]
        public void OrderEditScreenHidesTheCustomerScreen()
        {
            // Hide requests already in the shared log are counted first; opening the order screen
            // must add exactly one.
            var hides = Regex.Matches(front.Process.Log(), "CustomerScreen <- POST api/qr/hide").Count;

            front.Command("screen order " + front.Order("Tea:100"));

            Assert.Equal(hides + 1, Regex.Matches(front.Process.Log(), "CustomerScreen <- POST api/qr/hide").Count);
        }

        [Fact]
        public void OpeningTheCafeSessionEmptiesDataJson()
        {
            front.Op("SmartGetSbpPaymentUrl", front.Order("Tea:100"));
            Assert.NotEmpty(front.Records());

            front.Command("session");

            // The raw file text must be exactly the empty array.
            Assert.Equal("[]", System.IO.File.ReadAllText(System.IO.Path.Combine(front.Process.Folder, "test-data", "Resto.Front.Api.SberbankQrV3Plugin", "data.json")));
        }

        [Fact]
        public void ANewCodeForTheOrderRevokesTheOldOnesAndLookupsGiveTheNewest()
        {
            var n = front.Order("Tea:100");
            var old = new[] { front.Op("SmartGetSbpPaymentUrl", n), front.Op("GetSbpPaymentUrl", n) };

            // A new SberPay code for the same order revokes both earlier codes.
            var sberPay = front.Op("SmartGetSbpPaymentUrl", n);

            Assert.All(old, l => Assert.Equal("REVOKED", front.State(l)));
            Assert.DoesNotContain(sberPay, old);
            // Lookups now give new links, distinct from the old ones and from each other.
            var sbp = front.Op("GetSbpPaymentUrl", n);
            Assert.DoesNotContain(sbp, old);
            Assert.NotEqual(sberPay, sbp);
        }

        [Fact]
        public void ATokenServesEveryCallOfItsScopeUntilItsLifetimeHasPassed()
        {
            var before = front.TokenRequests("create");
            Assert.Equal(2, front.Links(front.Command("bill " + front.Order("Tea:100"))).Length);
            var first = front.TokenRequests("create") - before;
            Thread.Sleep(2500); // the bank's tokens live 7 s; 007 keeps one 5 s less

            Assert.Equal(2, front.Links(front.Command("bill " + front.Order("Tea:100"))).Length);

            // The bill's two codes share one create token, so the first bill asks for 0 or 1
            // depending on whether a live token was left by earlier tests; after the sleep, the
            // second bill must ask for exactly one new token.
            Assert.InRange(first, 0, 1);
            Assert.Equal(before + first + 1, front.TokenRequests("create"));
        }
    }
}
