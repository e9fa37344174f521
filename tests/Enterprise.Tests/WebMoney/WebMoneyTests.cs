/*
 * Runs the WebMoney plug-in under the test host through the Cashier helpers and checks each
 * request three ways: the service's invoice list, the plug-in's data.json records, and what was
 * printed or logged. Every test starts the host first. Prompts from the plug-in take their replies
 * from the queue that Answer fills, so the replies are queued before the action that asks.
 * Service.GuestPays stands in for the guest paying a bill's QR. The last three tests call the
 * protocol's signing, checksum and QR-text helpers directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using FrontHost;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Exceptions;
using Xunit;
using WebMoneyProtocol = Resto.Front.Api.WebMoneyPlugin.WebMoney;
using WebMoneyService = Services.WebMoney;

namespace Enterprise.Tests.WebMoney
{
    /// <summary>
    /// 005 under the test host: fz_54 off, the bill's QR from the service (PtypeDefault "wm") on the bill and the report
    /// printer; PTypes "wm" and "default" (the local wmk: link). Its display is off here (the shared customer screen
    /// belongs to the other parts' tests); the fz_54 process shows it. Under Mono WebMoney.CheckPayment does not run
    /// (its closure holds the WPF CardWindow), so no request becomes Paid.
    /// </summary>
    public class WebMoneyTests
    {
        /// <summary>
        /// Looked up from the host on each access rather than cached, so it follows whichever host
        /// TestHost.Start set up.
        /// </summary>
        private static WebMoneyService Service => Host.Services.Get<WebMoneyService>();

        /// <summary>
        /// Single throws when a bill has no service QR or more than one, so either case fails the
        /// test here rather than in a later assert.
        /// </summary>
        private static string Qr(XElement bill) =>
            bill.Elements("doc").Select(d => d.Element("qrcode")?.Value).Single(q => q != null && q.StartsWith(Service.Prefix + "pay/"));

        private static WebMoneyService.Invoice Invoice(string qr)
        {
            // Matches the QR's last path segment to an invoice's OrderId, and Last takes the
            // newest when an order has several invoices. The list is read under its own lock
            // because the service shares it.
            lock (Service.Invoices) return Service.Invoices.Last(i => qr.EndsWith("/" + i.OrderId));
        }

        /// <summary>The plug-in's requests of the order in its data.json, oldest first.</summary>
        private static JObject[] Records(Order order) =>
            TestHost.ReadRecords(Path.Combine(Host.DataFolder, "Resto.Front.Api.WebMoneyPlugin", "data.json")).Cast<JObject>().Where(r => (Guid)r["orderId"] == order.Id).ToArray();

        private static void Answer(params string[] answers)
        {
            // The lock keeps a batch of answers together and in order; each prompt consumes the
            // next one.
            lock (ViewManager.Answers)
                foreach (var answer in answers) ViewManager.Answers.Enqueue(answer);
        }

        /// <summary>
        /// Tea 100 plus two Cakes at 250.50 gives 601. After 300 in cash the QR asks for 301.
        /// </summary>
        [Theory]
        [InlineData(0, 601)]
        [InlineData(300, 301)] // part paid in cash: the QR asks for the rest
        public void BillCarriesTheServiceQrForWhatIsLeftToPayAndTheReportPrinterPrintsIt(int cash, int amount)
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100", "Cake:250.50:2");
            if (cash > 0) Cashier.AddPayment(order, "Cash", cash);

            var qr = Qr(Cashier.PrintBill(order));

            var invoice = Invoice(qr);
            // The invoice number is 11 or 12 digits followed by the order number; the records
            // store this same string.
            Assert.Matches($@"^\d{{11,12}}{order.Number}$", invoice.OrderId);
            Assert.Equal(amount, invoice.Amount);
            Assert.Equal("wm", invoice.Ptype);
            // A fresh invoice has state 0, and its record has status 0.
            Assert.Equal(0, invoice.State);
            Assert.Contains(Host.Operations.ReportPrinter.Printed, d => d.Element("qrcode")?.Value == qr);
            var record = Records(order).Single();
            Assert.Equal(0, (int)record["status"]);
            Assert.Equal(invoice.OrderId, (string)record["number"]);
            Assert.Equal(qr, (string)record["qr"]);
            Assert.Equal(amount, (decimal)record["sum"]);
        }

        [Fact]
        public void CancelledBillCancelsTheUnpaidInvoiceAndRefundsThePaidOneWhichStorageMarksRejectedAndReturned()
        {
            TestHost.Start();
            var unpaid = Cashier.CreateOrder("Tea:100");
            var unpaidQr = Qr(Cashier.PrintBill(unpaid));
            var paid = Cashier.CreateOrder("Tea:200");
            var paidQr = Qr(Cashier.PrintBill(paid));
            Service.GuestPays(paidQr);

            Cashier.CancelBill(unpaid);
            Cashier.CancelBill(paid);

            // On the service side both cancelled invoices end in state 3; only the paid one shows
            // a refund of its 200.
            Assert.Equal(3, Invoice(unpaidQr).State);
            Assert.Equal(0m, Invoice(unpaidQr).Refunded);
            Assert.Equal(200m, Invoice(paidQr).Refunded);
            // The states are saved only when the next request is written, so without this the
            // unpaid order's record would still read 0.
            Cashier.PrintBill(unpaid); // the next request saves the states
            // Statuses in order: the cancelled request is saved as 2 and the new one is 0. The
            // paid order's refunded request is saved as 3.
            Assert.Equal(new[] { 2, 0 }, Records(unpaid).Select(r => (int)r["status"]));
            Assert.Equal(3, (int)Records(paid).Single()["status"]);
        }

        [Fact]
        public void CashChequeOfAnOrderPaidOtherwiseCancelsItsOpenInvoice()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");
            var qr = Qr(Cashier.PrintBill(order));

            Cashier.CloseWithCash(order);

            // Closing with cash alone is enough to cancel the open invoice, with no bill cancel.
            Assert.Equal(3, Invoice(qr).State);
            Assert.Equal(2, (int)Records(order).Single()["status"]);
        }

        [Fact]
        public void PaymentScreenChecksThePaidInvoiceUpToWebMoneyCheckPaymentWhichNeedsWpf()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");
            Service.GuestPays(Qr(Cashier.PrintBill(order)));

            Cashier.SwitchScreen("pay", order);

            string[] log;
            // The log is copied under its lock before searching, since the host may still be
            // writing lines.
            lock (Host.Log.Lines) log = Host.Log.Lines.ToArray();
            Assert.Contains(log, l => l.Contains("[WebMoneyPlugin:CheckWebMoneyPayment] Error on check WebMoney payment (Order #" + order.Number + " ")
                && l.Contains("TypeLoadException") && l.Contains("CardWindow"));
            // The check ended in the logged error, so no payment item was added.
            Assert.Empty(order.PaymentItems);
        }

        [Fact]
        public void CollectDataPrintsANewQrOfTheChosenTypeOrTakesTheClientCodeLaterOrChecksThePayment()
        {
            TestHost.Start();
            // 100 times 1.5 gives 150, which the link carries as s=150.
            var order = Cashier.CreateOrder("Tea:100.00:1.5");

            Answer("1", "1"); // a new QR, of type "default": the local wmk: link
            // Printing the new QR does not add a payment; the add fails and asks for the order to
            // be processed and checked again.
            var failed = Assert.Throws<PaymentActionFailedException>(() => Cashier.AddPayment(order, "WebMoney"));
            Assert.Equal("Проведите заказ и проверьте оплату снова", failed.Message);
            // This link goes to the receipt printer, not to the bill's service QR.
            var link = Host.Operations.ReceiptPrinter.Printed.Last().Value;
            Assert.Matches($@"^wmk:pay-at-pos\?a=7&p=101&order_id=\d{{11,12}}{order.Number}&s=150&c=\d+$", link);
            Assert.Equal("default", (string)Records(order).Last()["type"]);

            Answer("2"); // the client's code, read in Pay
            Assert.Equal(150m, Cashier.AddPayment(order, "WebMoney").Sum);
            Assert.Contains("notification [Webmoney] Выберите сумму к оплате и нажмите оплатить", Host.Operations.Messages);
            Assert.Equal("client", (string)Records(order).Last()["type"]);

            // All three queued answers are used up by now, so the next prompt finds none and the
            // add fails with the cancellation message.
            Assert.Equal("Действие отменено", Assert.Throws<PaymentActionFailedException>(() => Cashier.AddPayment(order, "WebMoney")).Message);
            Answer("0"); // check the payment: WebMoney.CheckPayment, which Mono cannot load
            Assert.Throws<TypeLoadException>(() => Cashier.AddPayment(order, "WebMoney"));
        }

        [Fact]
        public void DeletingThePaymentOffTheOrderScreenCancelsTheInvoiceAndForgetsItsQr()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");
            Cashier.SwitchScreen("pay", order);
            // This option takes the client's code, as in the previous test, so the payment is
            // added without a QR.
            Answer("2");
            Cashier.AddPayment(order, "WebMoney");
            var qr = Qr(Cashier.PrintBill(order));

            Cashier.DeletePayment(order, "WebMoney");

            // The cancel is polled for up to 10 rather than asserted at once, because it lands
            // after DeletePayment returns.
            TestHost.WaitUntil(() => Invoice(qr).State == 3, 10);
            TestHost.WaitUntil(() => Records(order).LastOrDefault()?["qr"].Type == JTokenType.Null, 10);
            // The last record ends with status 2 and its qr set to null.
            Assert.Equal(2, (int)Records(order).Last()["status"]);
        }

        [Fact]
        public void ReturnAndEmergencyCancelAreRefusedWithoutAPaidRequest()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");
            var qr = Qr(Cashier.PrintBill(order));
            // GuestPays marks the invoice paid, yet under Mono no request becomes Paid, so both a
            // return and an emergency cancel are refused.
            Service.GuestPays(qr);
            Answer("2");
            Cashier.AddPayment(order, "WebMoney");

            Assert.Equal("Невозможно совершить возврат", Assert.Throws<PaymentActionFailedException>(() => Cashier.ReturnPayment(order, "WebMoney")).Message);
            Assert.Equal("Невозможно совершить возврат", Assert.Throws<PaymentActionFailedException>(() => Cashier.ReturnPayment(order, "WebMoney", true, false)).Message);
            // Neither refusal reached the service, so no money was refunded.
            Assert.Equal(0m, Invoice(qr).Refunded);
        }

        [Fact]
        public void SignIsTheLowerHexSha256OfTheAsciiTextAndTheKey()
        {
            TestHost.Start();
            string Sha256(string text)
            {
                using (var sha = SHA256.Create())
                    return string.Concat(sha.ComputeHash(Encoding.ASCII.GetBytes(text)).Select(b => b.ToString("x2")));
            }

            Assert.Equal(Sha256("1011812202612301" + "wm-secret"), WebMoneyProtocol.Sign("1011812202612301"));
            // Encoding.ASCII turns each of the four Cyrillic letters into '?', so the signature is
            // the same as for "????".
            Assert.Equal(Sha256("????" + "wm-secret"), WebMoneyProtocol.Sign("счёт"));
            // 200 plus 100 is 300, and 300 minus 256 leaves 44.
            Assert.Equal(44, WebMoneyProtocol.ComputeAdditionChecksum(new byte[] { 200, 100 }));
        }

        [Fact]
        public void SumTextDropsWholeKopecksOnly()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:1");
            // Builds a default QR and keeps only its s= parameter.
            string Sum(decimal amount) => WebMoneyProtocol.GetQrCode(order.Id, amount, "default", "1").Split('&').Single(p => p.StartsWith("s="));

            // Zero kopecks are dropped whatever the scale: 150.00 and 150.000 both give 150, while
            // 12.5 keeps two places as 12.50.
            Assert.Equal("s=150", Sum(150.00m));
            Assert.Equal("s=150", Sum(150.000m));
            Assert.Equal("s=12.50", Sum(12.5m));
            Assert.Equal("s=1000.05", Sum(1000.05m));
        }
    }
}
