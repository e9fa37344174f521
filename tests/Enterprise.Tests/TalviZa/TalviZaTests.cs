/*
 * Tests for the Alronor QR payment plug-in, run in the shared test host. The cashier creates
 * orders and prints bills. The host's Alronor service records the checks the plug-in's timer
 * polls, and lets a test make the guest pay or cancel a check. The tests then wait for the timer
 * to act on the order or on the order's record in data.json. The helpers find the QR doc on a
 * printed bill, wait for the polled check, read the last stored record, and build an order that
 * grew after its QR was billed. Every test calls TestHost.Start, so all tests share one host, and
 * each keeps to its own orders by their ids.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FrontHost;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Services;
using Xunit;

namespace Enterprise.Tests.TalviZa
{
    /// <summary>006 (Alronor) under the test host: merchant M1, tips on, HTTP customer screen, QR on the bill, returns refused.</summary>
    public class TalviZaTests
    {
        /// <summary>
        /// Looked up from the host on each use rather than held in a field.
        /// </summary>
        private static Alronor Service => Host.Services.Get<Alronor>();

        /// <summary>
        /// Single fails the test when a bill has no QR doc or has two. The ?. and == true make a
        /// doc without a qrcode a non-match instead of a null.
        /// </summary>
        private static XElement QrDoc(XElement bill) => bill.Elements("doc").Single(d => d.Element("qrcode")?.Value.StartsWith("i1k0_") == true);

        /// <summary>The check the plug-in's timer asked the service about for this order.</summary>
        private static Alronor.Check PolledCheck(Order order)
        {
            // Checks is filled from the service's threads, so both reads lock it. The wait proves
            // the timer has polled at least once, within the default 20 s.
            TestHost.WaitUntil(() => { lock (Service.Checks) return Service.Checks.Any(c => c.CheckId == order.Id.ToString()); });
            // Last takes the latest matching entry, so the newest poll wins when the timer has
            // asked more than once.
            lock (Service.Checks) return Service.Checks.Last(c => c.CheckId == order.Id.ToString());
        }

        /// <summary>
        /// An order billed at 100 that grows by 50 before the guest pays its QR: the timer cannot close it, so the
        /// record goes back to NEW with the paid state.
        /// </summary>
        private static (Order order, Alronor.Check check) QrPaidForAnOrderThatGrewSince()
        {
            // The QR and the polled check are both for 100.
            var order = Cashier.CreateOrder("Tea:100");
            Cashier.PrintBill(order);
            var check = PolledCheck(order);
            // Adding under Host.Operations.Sync keeps the change from racing the plug-in reading
            // the order. The order is now 150 while the check stays at 100.
            lock (Host.Operations.Sync) order.ProductItems.Add(new ProductItem { Product = new Product { Name = "Cake" }, Price = 50, Amount = 1 });
            Service.GuestPays(check.CheckId);
            // Status 0 with an object in state means the payment was stored but closing failed:
            // 100 does not cover 150. The first Record call's ?. turns a missing record into null,
            // which never equals 0.
            TestHost.WaitUntil(() => (int?)Record(order)?["status"] == 0 && Record(order)["state"].Type == JTokenType.Object); // NEW: closing failed
            return (order, check);
        }

        /// <summary>The plug-in's record of the order in its data.json.</summary>
        private static JObject Record(Order order) =>
            TestHost.ReadRecords(Path.Combine(Host.DataFolder, "Resto.Front.Api.TalviZa", "data.json")).Cast<JObject>().LastOrDefault(r => (Guid)r["orderId"] == order.Id);

        [Fact]
        public void BillFooterCarriesTheQrBuiltFromTheSettingsAndTheCustomerScreenShowsIt()
        {
            TestHost.Start();
            // 100 + 250.50 = 350.50, the sum the QR must carry.
            var order = Cashier.CreateOrder("Tea:100", "Cake:250.50");

            var doc = QrDoc(Cashier.PrintBill(order));

            // The sum has two decimals and a dot, followed by the order id and 1. The doubled
            // braces in the interpolated string give the regex quantifier {13}.
            Assert.Matches($@"^i1k0_M1;350\.50;{order.Id};1;\d{{13}}$", doc.Element("qrcode").Value);
            Assert.Equal("small", (string)doc.Element("qrcode").Attribute("size"));
            Assert.Equal(new[] { "QR для оплаты счёта", "ALRONOR" }, doc.Elements("f0").Select(f => f.Element("center").Value));
            // The CustomerScreen service keeps the last payload posted to it.
            var shown = Host.Services.Get<CustomerScreen>().Shown;
            Assert.Equal("SampleQR", (string)shown["type"]);
            Assert.Equal(350.50m, (decimal)shown["payload"]["sum"]);
            // Strips the data-URI prefix, decodes the base64, and checks that the first four bytes
            // are the GIF signature.
            Assert.StartsWith("GIF8", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(((string)shown["payload"]["img"]).Substring("data:image/gif;base64,".Length)), 0, 4));
        }

        [Fact]
        public void QrIsForWhatIsLeftToPayWithADotOnACommaCultureTerminalAndThePaymentItemTakesItOnce()
        {
            TestHost.Start();
            // 1500 + 500 = 2000; after the 500 in cash, 1500 is left.
            var order = Cashier.CreateOrder("Tea:1500", "Cake:500");
            Cashier.AddPayment(order, "Cash", 500);
            var culture = CultureInfo.CurrentCulture;
            // ru-RU writes decimals with a comma. The finally block restores the culture even if
            // printing throws, so later tests on this thread keep the original culture.
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            string qr;
            try
            {
                qr = QrDoc(Cashier.PrintBill(order)).Element("qrcode").Value;
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // The QR carries 1500.00, what is left to pay, with a dot despite the comma culture.
            Assert.Matches($@"^i1k0_M1;1500\.00;{order.Id};", qr);
            Assert.Equal(1500m, PolledCheck(order).Sum);
            // The 100 entered is ignored: the payment item takes the QR's 1500.
            Assert.Equal(1500m, Cashier.AddPayment(order, "Alronor", 100).Sum);
            // A second Alronor payment on the same order is cancelled.
            Assert.Throws<PaymentActionCancelledException>(() => Cashier.AddPayment(order, "Alronor", 100));
        }

        [Fact]
        public void TimerPaysAndClosesTheOrderOnceTheGuestPays()
        {
            TestHost.Start();
            // The third field is the amount: 100 + 2 × 250.50 = 601.
            var order = Cashier.CreateOrder("Tea:100", "Cake:250.50:2");
            Cashier.PrintBill(order);

            Service.GuestPays(PolledCheck(order).CheckId);

            TestHost.WaitUntil(() => order.Status == OrderStatus.Closed);
            var item = order.PaymentItems.Single(p => p.Type.Name == "Alronor");
            Assert.Equal(601m, item.Sum);
            Assert.True(item.IsProcessed);
            // The timer also posts a notification naming the order's number.
            Assert.Contains($"notification [Alronor] Заказ {order.Number} оплачен", Host.Operations.Messages);
        }

        [Fact]
        public void TimerCancelsTheRecordWhenTheGuestCancels()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");
            Cashier.PrintBill(order);

            Service.GuestCancels(PolledCheck(order).CheckId);

            TestHost.WaitUntil(() => (int?)Record(order)?["status"] == 2); // CANCELED
            // Only the record is cancelled; the order itself stays at Bill.
            Assert.Equal(OrderStatus.Bill, order.Status);
        }

        [Fact]
        public void CancellingTheBillRefundsAQrPaidForAnOrderThatGrewSince()
        {
            TestHost.Start();
            var (order, check) = QrPaidForAnOrderThatGrewSince();

            // The QR paid 100 against a 150 order, so cancelling the bill must give that 100 back.
            Cashier.CancelBill(order);

            // The refund goes to the check's transaction and carries the paid 100, not the order's
            // 150.
            Assert.Contains(Service.Refunds, r => r.CheckId == order.Id.ToString() && r.TransactionId == check.TransactionId && r.Sum == 100m);
            TestHost.WaitUntil(() => (int?)Record(order)?["status"] == 2); // CANCELED
        }

        [Fact]
        public void ABillPrintedAgainKeepsAQrPaidForAnOrderThatGrewSinceAndTheTimerClosesTheOrderOnceItIsCovered()
        {
            TestHost.Start();
            var (order, _) = QrPaidForAnOrderThatGrewSince();

            // The reprinted bill has no new QR, because the record already holds a paid one.
            Assert.DoesNotContain(Cashier.PrintBill(order).Elements("doc"), d => d.Element("qrcode")?.Value.StartsWith("i1k0_") == true);
            // 100 paid by QR plus 50 cash covers the 150, so the timer can now close the order.
            Cashier.AddPayment(order, "Cash", 50);

            TestHost.WaitUntil(() => order.Status == OrderStatus.Closed);
            Assert.DoesNotContain(Service.Refunds, r => r.CheckId == order.Id.ToString());
        }

        [Fact]
        public void OnThePayScreenThePaymentIsNotSilentAndPaySilentlyNeedsAPaidQr()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");
            Cashier.PrintBill(order);
            var type = Cashier.FindPaymentType("Alronor");
            // Asks the plug-in's processor directly, as Front would before offering a silent
            // payment.
            var processor = Host.Operations.ProcessorOf(type);

            Cashier.SwitchScreen("pay", order);
            // CanPaySilently returns false while the pay screen shows this order.
            Assert.False(processor.CanPaySilently(100, order.Id, type.Id, new PaymentDataContext()));
            Cashier.SwitchScreen("order");
            // On the order screen the same call returns true.
            Assert.True(processor.CanPaySilently(100, order.Id, type.Id, new PaymentDataContext()));
            Cashier.AddPayment(order, "Alronor");
            // The guest never paid the QR, so a silent payment fails.
            Assert.Throws<PaymentActionFailedException>(() => Cashier.PaySilently(order, "Alronor"));
        }

        [Fact]
        public void ReturnIsRefusedWhileReturnsAreNotAllowed()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");
            // Adding the payment succeeds; only the return below is refused.
            Cashier.AddPayment(order, "Alronor");

            Assert.Throws<PaymentActionFailedException>(() => Cashier.ReturnPayment(order, "Alronor"));
        }
    }
}
