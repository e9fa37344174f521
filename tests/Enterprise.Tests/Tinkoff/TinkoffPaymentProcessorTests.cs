/*
 * Tests the plug-in's payment processor in the shared test host: when Front may pay silently, what
 * sum an added payment takes, and what a return does at the bank. Tests switch Front's screen and
 * add or return payments as the cashier, then read the bank service's payments.
 */
using System;
using System.Linq;
using FrontHost;
using Resto.Front.Api.Exceptions;
using Xunit;
using static Enterprise.Tests.Tinkoff.TinkoffTestData;

namespace Enterprise.Tests.Tinkoff
{
    public class TinkoffPaymentProcessorTests
    {
        /// <summary>
        /// Asks for the order's full sum, as Front would before a silent payment.
        /// </summary>
        private static bool CanPaySilently(Order order) =>
            Processor.CanPaySilently(order.ResultSum, order.Id, Cashier.FindPaymentType("TinkoffSbp").Id, new PaymentDataContext());

        [Fact]
        public void PayingSilentlyIsOfferedOnlyForAnOrderWithAQrAndOffThePayScreen()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100");
            Cashier.SwitchScreen("main");
            // With no bill printed, the order has no QR, so the answer is false.
            Assert.False(CanPaySilently(order));

            Cashier.PrintBill(order);
            Assert.True(CanPaySilently(order));
            Cashier.SwitchScreen("pay", order);
            Assert.False(CanPaySilently(order));
            // Goes back to the main screen so that later tests on the shared host do not start on
            // the pay screen.
            Cashier.SwitchScreen("main");
        }

        [Fact]
        public void TheAddedPaymentTakesTheQrsSumOrTheOrdersAndASecondOneIsRefused()
        {
            TestHost.Start();
            var withQr = Cashier.CreateOrder("Tea:1000");
            Cashier.AddPayment(withQr, "Cash", 300);
            Cashier.PrintBill(withQr);
            var without = Cashier.CreateOrder("Tea:1000");

            // 1000 - 300 in cash = 700, the QR's sum, not the 1000 entered.
            Assert.Equal(700m, Cashier.AddPayment(withQr, "TinkoffSbp", 1000).Sum);
            // With no QR, the payment takes the order's 1000 rather than the 50 entered.
            Assert.Equal(1000m, Cashier.AddPayment(without, "TinkoffSbp", 50).Sum);
            Assert.Throws<PaymentActionCancelledException>(() => Cashier.AddPayment(without, "TinkoffSbp"));
            // The refused second payment leaves only the first item on the order.
            Assert.Single(without.PaymentItems);
        }

        [Fact]
        public void ReturningOrEmergencyCancellingThePaymentCancelsItAtTheBank()
        {
            TestHost.Start();
            var returned = Cashier.CreateOrder("Tea:100");
            var emergency = Cashier.CreateOrder("Tea:200");
            foreach (var order in new[] { returned, emergency })
            {
                Cashier.PrintBill(order);
                Cashier.AddPayment(order, "TinkoffSbp");
            }

            Cashier.ReturnPayment(returned, "TinkoffSbp");
            Cashier.ReturnPayment(emergency, "TinkoffSbp", emergency: true);

            Assert.Equal("CANCELED", Payments(returned).Single().Status);
            Assert.Equal("CANCELED", Payments(emergency).Single().Status);
            Cashier.AddPayment(returned, "TinkoffSbp");
            // Once the payment is cancelled, returning the re-added one fails with the bank's
            // message.
            Assert.Equal("Data not found", Assert.Throws<PaymentActionFailedException>(() => Cashier.ReturnPayment(returned, "TinkoffSbp")).Message);
        }
    }
}
