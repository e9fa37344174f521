/*
 * Runs 002 inside the in-process test host and checks what its fake bank, SberbankQrV1Bank,
 * recorded. Each test starts TestHost, builds an order through Cashier, and prints a bill or adds
 * payments. QrOf takes the single qrcode in a printed document that starts with the bank's prefix,
 * and BankOrder maps that link to the one bank order whose id ends it. Bank sums are in kopecks,
 * so an order of 600.50 becomes 60050. The shared collections (Orders, Printed, Requests,
 * Messages) are read while holding a lock on the collection object.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FrontHost;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Services;
using Xunit;

namespace Enterprise.Tests.SberbankQr
{
    /// <summary>
    /// 002 (bank QR order API v1) under the test host: QR on the bill and the report printer, HTTP customer screen.
    /// 002 starts before 008, so that 008 answers the SbpPluginOperations both register (002's: SberbankQrOperationTests).
    /// </summary>
    public class SberbankQrTests
    {
        /// <summary>
        /// Expression-bodied, so the bank is looked up from Host.Services on every access and never
        /// cached across tests.
        /// </summary>
        private static SberbankQrV1Bank Bank => Host.Services.Get<SberbankQrV1Bank>();

        /// <summary>The bank order whose link ends the given url.</summary>
        private static SberbankQrV1Bank.Order BankOrder(string url)
        {
            // Single throws if zero or several orders match. The slash before the id stops id "12"
            // from matching a url that ends in "/112".
            lock (Bank.Orders) return Bank.Orders.Single(o => url.EndsWith("/" + o.OrderId));
        }

        /// <summary>The bank order of the QR 002 put in a printed document.</summary>
        private static SberbankQrV1Bank.Order QrOf(XElement document) =>
            BankOrder(document.Descendants("qrcode").Select(q => q.Value).Single(v => v.StartsWith(Bank.Prefix)));

        [Fact]
        public void BillCarriesTheBankQrAfterItsFooterOnTheReportPrinterAndOnTheCustomerScreen()
        {
            TestHost.Start();
            // One Tea at 100 plus two Cakes at 250.25 gives 100 + 500.50 = 600.50, which the bank
            // receives as 60050 kopecks with positions 10000 and 50050.
            var order = Cashier.CreateOrder("Tea:100", "Cake:250.25:2");

            var qr = QrOf(Cashier.PrintBill(order));

            Assert.Equal(60050, qr.Sum);
            Assert.Equal(new[] { 10000, 50050 }, qr.Request["order_params_type"].Select(p => (int)p["position_sum"]));
            Assert.Equal("CREATED", qr.State);
            lock (Host.Operations.ReportPrinter.Printed)
                Assert.Contains(Host.Operations.ReportPrinter.Printed, d => d.Descendants("qrcode").Any(q => q.Value == Bank.Prefix + "qr/" + qr.OrderId));
            var screen = Host.Services.Get<CustomerScreen>();
            lock (screen.Requests)
                Assert.Contains(screen.Requests, r => (string)r["type"] == "SberbankQR" && (decimal?)r["data"]["sum"] == 600.50m);
        }

        [Fact]
        public void QrIsForTheQrPaymentAlreadyOnTheOrderElseForWhatOtherPaymentsLeave()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");
            Cashier.AddPayment(order, "Cash", 30);
            // With 30 in cash on an order of 100, the first bill's QR asks for the remaining 70,
            // that is 7000 kopecks.
            var first = QrOf(Cashier.PrintBill(order));
            Cashier.AddPayment(order, "SberbankQR", 50);

            // Once a SberbankQR payment of 50 is on the order, the new bill's QR is for that
            // payment (5000) and the earlier QR ends up REVOKED.
            var second = QrOf(Cashier.PrintBill(order));

            Assert.Equal(7000, first.Sum);
            Assert.Equal("REVOKED", first.State);
            Assert.Equal(5000, second.Sum);
        }

        [Fact]
        public void TimerPaysTheOrderOnceTheBankSaysPaid()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Soup:300");
            var qr = QrOf(Cashier.PrintBill(order));

            // The bank marks the order paid; nothing on the terminal side is called, so the
            // closing below has to come from the host's own polling.
            Bank.GuestPays(qr.OrderId);

            TestHost.WaitUntil(() => order.Status == OrderStatus.Closed);
            // The order closes with one processed SberbankQR payment of the full 300.
            Assert.Equal(300m, order.PaymentItems.Single(p => p.Type.Name == "SberbankQR" && p.IsProcessed).Sum);
            lock (Host.Operations.Messages)
                Assert.Contains($"notification [Sberbank] Order {order.Number} was paid", Host.Operations.Messages);
        }

        [Fact]
        public void ClosingWithCashRevokesTheQrTheOrderDidNotUse()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");
            var qr = QrOf(Cashier.PrintBill(order));

            Cashier.CloseWithCash(order);

            // The QR printed on the bill was never paid, so closing with cash leaves it REVOKED at
            // the bank.
            Assert.Equal("REVOKED", qr.State);
        }

        [Fact]
        public void CafeSessionOpeningEmptiesTheStore()
        {
            TestHost.Start();
            Cashier.PrintBill(Cashier.CreateOrder("Tea:100"));
            var file = Path.Combine(Host.DataFolder, "Resto.Front.Api.SberbankQrPlugin", "data.json");
            // After a bill the plugin's store holds at least one record, so the file is no longer
            // the empty JSON array.
            Assert.NotEqual("[]", File.ReadAllText(file));

            Cashier.OpenCafeSession();

            Assert.Equal("[]", File.ReadAllText(file));
        }

        [Fact]
        public void PayingWithTheCodeTheGuestShowsChargesItOnceAndReturningThePaymentRefundsIt()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Soup:300");
            // The queued answer is what the next prompt returns, standing for the code the guest
            // shows.
            lock (ViewManager.Answers) ViewManager.Answers.Enqueue("guest-code-1");
            Cashier.AddPayment(order, "SberbankQR");
            // A second SberbankQR payment is refused with PaymentActionCancelledException while
            // the first one is on the order.
            Assert.Throws<PaymentActionCancelledException>(() => Cashier.AddPayment(order, "SberbankQR", 100));

            Cashier.Pay(order);
            SberbankQrV1Bank.Order paid;
            // The charge is found by its pay_load, which carries the guest's code; Single proves
            // the code was charged exactly once, for 300 = 30000 kopecks.
            lock (Bank.Orders) paid = Bank.Orders.Single(o => (string)o.Request["pay_load"] == "guest-code-1");
            Assert.Equal(30000, paid.Sum);
            Assert.Equal(OrderStatus.Closed, order.Status);
            Cashier.ReturnPayment(order, "SberbankQR");

            Assert.Equal("REFUNDED", paid.State);
        }
    }
}
