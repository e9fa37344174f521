/*
 * Checks that the bill's QR still reaches a serial Display emulated by a SerialDevice with
 * talking: true, for each listed part. Front starts a FrontHost process for the given part, each
 * on its own port and with the two display settings, and any part not named falls to the default
 * branch. Each run orders, prints the bill, and waits with a limit of 10 for a "qr=" line ended by
 * a newline among the received bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>A serial Display (qr_display_type 1) that keeps sending status text with no line end, for each part that drives one.</summary>
    public class TalkingDisplayTests
    {
        private static FrontProcess Front(string part, string port)
        {
            var display = new[] { "qr_display_type=1", "qr_display_com=" + port };
            switch (part)
            {
                case "002": return SberbankQr.SberbankQrProcessTests.Front("talking-display", 28202, display);
                case "005": return new FrontProcess("webmoney-talking-display", "Resto.Front.Api.WebMoneyPlugin.Properties.Settings", "plugins=Resto.Front.Api.WebMoneyPlugin",
                    "service:WebMoney=http://127.0.0.1:28205/", "server=http://127.0.0.1:28205", display[0], display[1]);
                case "006": return new FrontProcess("talviza-talking-display", TalviZa.TalviZaProcessTests.Section, TalviZa.TalviZaProcessTests.Settings(28206, display));
                case "007": return new SberbankQrV3.SberbankQrV3Front("sberbank-qr-v3-talking-display", 28207, display).Process;
                // The default branch serves "008", the only listed part without its own case.
                default: return new FrontProcess("tinkoff-talking-display", Tinkoff.TinkoffTestData.Section, "plugins=Resto.Front.Api.TinkoffSBPPlugin",
                    "service:TinkoffBank=http://127.0.0.1:28208/v2/", "server=http://127.0.0.1:28208/v2/", display[0], display[1]);
            }
        }

        [Theory]
        [InlineData("002")]
        [InlineData("005")]
        [InlineData("006")]
        [InlineData("007")]
        [InlineData("008")]
        public void TheBillsQrStillReachesADisplayThatKeepsTalking(string part)
        {
            using (var device = new SerialDevice(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talking-device" + part), talking: true))
            using (var front = Front(part, device.Port))
            {
                front.Command("order Tea:100");
                // The process is fresh, so the order just created is taken to be number 1.
                front.Command("bill 1");

                TestHost.WaitUntil(() => Regex.IsMatch(Encoding.UTF8.GetString(device.Received), @"qr=\S+\n"), 10);
            }
        }
    }
}
