using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Enterprise.Tests.WebMoney
{
    /// <summary>
    /// 005 with fz_54 on (read once per process), PtypeDefault "default" (the local wmk: link) and the HTTP customer
    /// screen: a FrontHost process of its own. Pay stops at its WPF CardWindow under Mono, so orders are closed with
    /// 'close' (the cash cheque and cheque tasks of an order whose payments went through).
    /// </summary>
    public class WebMoneyFz54Tests : IClassFixture<WebMoneyFz54Tests.Front>
    {
        public sealed class Front : IDisposable
        {
            public readonly FrontProcess Process = new FrontProcess("webmoney-fz54", "Resto.Front.Api.WebMoneyPlugin.Properties.Settings",
                "plugins=Resto.Front.Api.WebMoneyPlugin", "fz_54=True", "PtypeDefault=default", "qr_display_type=2",
                "service:WebMoney=http://127.0.0.1:28105/", "server=http://127.0.0.1:28105",
                "service:CustomerScreen=http://127.0.0.1:29152/", "customer_qr_url=http://127.0.0.1:29152");

            public void Dispose() => Process.Dispose();
        }

        private readonly FrontProcess front;

        public WebMoneyFz54Tests(Front fixture)
        {
            front = fixture.Process;
        }

        [Fact]
        public void AddedPaymentTakesTheOrderSum()
        {
            var n = front.Command("order Tea:100 Cake:50").Split(' ')[1];

            Assert.Equal("payment WebMoney 150", front.Command($"addpay {n} WebMoney 40"));
        }

        [Fact]
        public void ClosingPutsTheLinkOnTheCashChequeOnTheScreenAndKeepsTheRequestUntilTheTimerDropsAndCancelsIt()
        {
            var order = front.Command("order Tea:100.00:1.5").Split(' ');
            var n = order[1];
            front.Command($"addpay {n} WebMoney");

            var cheque = front.Command("close " + n);

            Assert.Matches($@"<qrcode>wmk:pay-at-pos\?a=7&amp;p=101&amp;order_id=\d{{11,12}}{n}&amp;s=150&amp;c=\d+</qrcode>", cheque);
            TestHost.WaitUntil(() => front.Log().Contains("CustomerScreen <- POST api/qr/show {\"qrType\":\"SampleQR\",\"parameters\":{\"bottomSign\":"), 5);
            Assert.Contains("\"qr\":\"data:image/gif;base64,", front.Log());
            var dropped = "[WebMoneyPlugin:state_callback] Order was closed or deleted! (Order '" + order[2].Substring(1, 8);
            TestHost.WaitUntil(() => front.Log().Contains(dropped), 10);
            var number = Regex.Match(cheque, @"order_id=(\d+)").Groups[1].Value;
            string Cancel(string log) => Regex.Match(log, @"WebMoney <- POST cancel_order .*?</w3s\.request>", RegexOptions.Singleline).Value;
            TestHost.WaitUntil(() => Cancel(front.Log()).Contains("<orderid>" + number + "</orderid>"), 10);
            Assert.True(front.Log().IndexOf(dropped) < front.Log().IndexOf("cancel_order"));
        }
    }
}
