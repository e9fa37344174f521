using System.Linq;
using FrontHost;
using Resto.Front.Api.Data.Orders;
using Services;
using Xunit;

namespace Enterprise.Tests.Tinkoff
{
    public class TinkoffBillTests
    {
        [Fact]
        public void BillFooterCarriesTheBankQrAndTheTimerPaysTheOrderOnceTheGuestPays()
        {
            TestHost.Start();
            var bank = Host.Services.Get<TinkoffBank>();
            var order = Cashier.CreateOrder("Tea:100", "Cake:250.50:2:20");

            var bill = Cashier.PrintBill(order);

            var payment = bank.Payments.Single(p => p.OrderId == order.Id.ToString());
            Assert.Equal(60100, payment.Amount);
            Assert.Contains(bill.Descendants("qrcode"), q => q.Value.EndsWith("qr/" + payment.PaymentId));
            bank.GuestPays(payment.PaymentId);
            TestHost.WaitUntil(() => order.Status == OrderStatus.Closed);
            Assert.Equal(601m, order.PaymentItems.Single(p => p.Type.Name == "TinkoffSbp").Sum);
        }
    }
}
