/*
 * Tests of the bank SBP plug-in's bill path in the shared test host. Printing a bill makes the
 * plug-in register a payment with the host's bank service, in hundredths of the sum, and put that
 * payment's QR link in the bill. Tests read the bank service's payments and the plug-in's stored
 * records, make the guest pay, and wait for the timer to close the order. One test calls the
 * plug-in's private token method through reflection. Another starts its own FrontHost process
 * under the C locale.
 */
using System;
using System.Linq;
using System.Reflection;
using FrontHost;
using Resto.Front.Api.Data.Orders;
using Services;
using Xunit;
using static Enterprise.Tests.Tinkoff.TinkoffTestData;

namespace Enterprise.Tests.Tinkoff
{
    /// <summary>
    /// All tests use the one started host, so each creates its own orders and filters the bank's
    /// payments by order id.
    /// </summary>
    public class TinkoffBillTests
    {
        [Fact]
        public void BillFooterCarriesTheBankQrAndTheTimerPaysTheOrderOnceTheGuestPays()
        {
            TestHost.Start();
            var bank = Host.Services.Get<TinkoffBank>();
            // Fields are name, price, amount and tax rate: 100 + 2 × 250.50 = 601.
            var order = Cashier.CreateOrder("Tea:100", "Cake:250.50:2:20");

            var bill = Cashier.PrintBill(order);

            var payment = bank.Payments.Single(p => p.OrderId == order.Id.ToString());
            // 601 in hundredths is 60100.
            Assert.Equal(60100, payment.Amount);
            Assert.Contains(bill.Descendants("qrcode"), q => q.Value.EndsWith("qr/" + payment.PaymentId));
            bank.GuestPays(payment.PaymentId);
            TestHost.WaitUntil(() => order.Status == OrderStatus.Closed);
            Assert.Equal(601m, order.PaymentItems.Single(p => p.Type.Name == "TinkoffSbp").Sum);
        }

        [Fact]
        public void ASecondBillWithTheSameSumReusesThePaymentAndAChangedSumMakesANewOne()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");

            // Keeps the first bill's QR, the one that links to the order's first payment.
            var first = Cashier.PrintBill(order).Descendants("qrcode").Single(q => q.Value.EndsWith("qr/" + Payments(order)[0].PaymentId));
            var second = Cashier.PrintBill(order).Descendants("qrcode");
            // Printing again with an unchanged sum registers no new payment and repeats the same
            // link.
            Assert.Single(Payments(order));
            Assert.Contains(second, q => q.Value == first.Value);

            // The order grows to 150, so the next bill needs a new payment.
            order.ProductItems.Add(new ProductItem { Product = new Product { Name = "Cake" }, Price = 50, Amount = 1 });
            Cashier.PrintBill(order);
            Assert.Equal(new long[] { 10000, 15000 }, Payments(order).Select(p => p.Amount));
            // The first record is cancelled (2) and the new one is NEW (0), in the order they were
            // stored.
            Assert.Equal(new[] { 2, 0 }, Records(order).Select(r => (int)r["status"]));
        }

        [Fact]
        public void TheQrCoversWhatIsLeftToPayWithEachItemsTaxAndItsShareScaledToThatSum()
        {
            TestHost.Start();
            // The order totals 100 + 200 + 501 + 100 + 50 = 951. After 300.33 in cash, 650.67 is
            // left, which is 65067 hundredths.
            var order = Cashier.CreateOrder("Tea:100:1:0", "Soup:200:1:10", "Cake:250.50:2:20", "Wine:100:1:18", "Bread:50");
            Cashier.AddPayment(order, "Cash", 300.33m);

            Cashier.PrintBill(order);

            var payment = Payments(order).Single();
            Assert.Equal(65067, payment.Amount);
            // The 18% rate and the item with no rate both give tax code 0.
            Assert.Equal(new[] { 1, 2, 6, 0, 0 }, payment.Receipt["Items"].Select(i => (int)i["Tax"])); // vat0, vat10, vat20
            // The expected values fit each price scaled by 650.67/951 and truncated: Tea 68.419
            // gives 6841, Bread 34.209 gives 3420. The last item also takes the 4 left over, which
            // brings the total back to 65067.
            Assert.Equal(new[] { 6841, 13683, 34278, 6841, 3424 }, payment.Receipt["Items"].Select(i => (int)i["Amount"]));

            var paid = Cashier.CreateOrder("Tea:100");
            Cashier.AddPayment(paid, "Cash");
            Cashier.PrintBill(paid);
            // A fully paid order gets no bank payment when its bill is printed.
            Assert.Empty(Payments(paid));
        }

        [Fact]
        public void TheTokenIsTheSha256OfTheMarkedValuesAndThePasswordInTheOrderOfTheirNames()
        {
            TestHost.Start();
            // The plug-in's assembly is reached through its processor's type.
            var plugin = Processor.GetType().Assembly;
            string Token(string request, params (string name, object value)[] values)
            {
                // Builds the named request type by reflection and sets the given properties on it.
                var r = Activator.CreateInstance(plugin.GetType("Resto.Front.Api.TinkoffSBPPlugin." + request));
                foreach (var (name, value) in values) r.GetType().GetProperty(name).SetValue(r, value);
                // GenerateToken is private and static, so it is invoked through reflection with
                // the request as its only argument.
                return (string)plugin.GetType("Resto.Front.Api.TinkoffSBPPlugin.Tinkoff")
                    .GetMethod("GenerateToken", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { r });
            }

            // Fixed digests for these exact inputs. Any change to the token's field order or
            // password changes them.
            Assert.Equal("a22470c73b980c9b7cdbede0c4e26c003c7eb4e3da68fde4234b4ee072673ac1",
                Token("InitRequest", ("TerminalKey", "TestTerminal"), ("Amount", 12345), ("OrderId", "11111111-2222-3333-4444-555555555555")));
            Assert.Equal("ddfcff610a02b08c12b06ecf9c1829774eda994ea0cb91e4968186deafa17647",
                Token("StateRequest", ("TerminalKey", "TestTerminal"), ("PaymentId", "123")));
        }

        [Fact]
        public void OnAMachineWhoseCodePageIsNotUtf8ACyrillicPasswordStillGivesTheBankTheTokenItExpects()
        {
            // LC_ALL=C: Mono's default encoding is then US-ASCII, as a Russian Windows' is its ANSI code page.
            var locale = Environment.GetEnvironmentVariable("LC_ALL");
            // Set before the process starts so that FrontHost inherits it. The finally block
            // restores it for the processes started later.
            Environment.SetEnvironmentVariable("LC_ALL", "C");
            FrontProcess process;
            try
            {
                // The plug-in and the bank service get the same Cyrillic password, so both must
                // hash its bytes the same way.
                process = new FrontProcess("tinkoff-ascii", Section, "plugins=Resto.Front.Api.TinkoffSBPPlugin", "service:TinkoffBank=http://127.0.0.1:28158/v2/",
                    "server=http://127.0.0.1:28158/v2/", "password=пароль", "TinkoffBank.password=пароль");
            }
            finally
            {
                Environment.SetEnvironmentVariable("LC_ALL", locale);
            }
            using (var front = process)
            {
                front.Command("order Tea:100");

                // The test takes payment 1001's QR on the bill as the sign that the bank accepted
                // the plug-in's token.
                Assert.Contains("<qrcode size=\"small\">http://127.0.0.1:28158/v2/qr/1001</qrcode>", front.Command("bill 1"));
            }
        }
    }
}
