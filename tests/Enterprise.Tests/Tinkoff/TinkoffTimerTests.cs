/*
 * Tests what the plug-in's timer does with a bank payment that ends: a rejected or cancelled
 * payment ends its record, and a paid prepayment payment is booked on the order. Tests change the
 * payment in the bank service, then poll the stored records or the order until the timer acts.
 */
using System.Linq;
using FrontHost;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Xunit;
using static Enterprise.Tests.Tinkoff.TinkoffTestData;

namespace Enterprise.Tests.Tinkoff
{
    public class TinkoffTimerTests
    {
        [Fact]
        public void TheTimerEndsTheRecordOfAPaymentTheBankRejectedOrCanceled()
        {
            TestHost.Start();
            var rejected = Cashier.CreateOrder("Tea:100");
            var canceled = Cashier.CreateOrder("Tea:200");
            Cashier.PrintBill(rejected);
            Cashier.PrintBill(canceled);

            // Runs FrontHost's guestcancels command in-process against the first order's payment.
            Program.Run(new[] { "guestcancels", "TinkoffBank", Payments(rejected).Single().PaymentId });
            // Marks the second payment cancelled directly in the bank service's state.
            Payments(canceled).Single().Status = "CANCELED";

            TestHost.WaitUntil(() => Records(rejected).Single().Value<int>("status") == 2 && Records(canceled).Single().Value<int>("status") == 2);
            Assert.Empty(rejected.PaymentItems);
            Assert.Empty(canceled.PaymentItems);
        }

        [Fact]
        public void ThePrepaymentUrlsPaymentIsBookedAsAPrepaymentOnceTheGuestPays()
        {
            TestHost.Start();
            var order = Cashier.CreateOrder("Tea:100", "Cake:300");

            // Asks for a prepayment QR of 150 on a 400 order.
            var url = (string)Cashier.CallExternalOperation("SbpPluginOperations", "GetSbpPrepaymentPaymentUrl", JsonConvert.SerializeObject(new { orderId = order.Id, sum = 150m }));

            var payment = Payments(order).Single();
            Assert.Equal(15000, payment.Amount);
            Assert.EndsWith("qr/" + payment.PaymentId, url);
            Bank.GuestPays(payment.PaymentId);
            TestHost.WaitUntil(() => order.PaymentItems.Any(p => p.IsPrepay));
            var prepay = order.PaymentItems.Single();
            Assert.Equal(150m, prepay.Sum);
            Assert.True(prepay.IsProcessed);
            // A prepayment does not close the order, which stays New.
            Assert.Equal(OrderStatus.New, order.Status);
        }
    }
}
