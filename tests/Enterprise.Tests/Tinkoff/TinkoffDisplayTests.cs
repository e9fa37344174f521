using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Enterprise.Tests.Tinkoff.TinkoffTestData;

namespace Enterprise.Tests.Tinkoff
{
    /// <summary>The serial customer displays (qr_display_type, read once per process): a FrontHost process each.</summary>
    public class TinkoffDisplayTests
    {
        // 1 Display, the QR printed on the report printer; 3 Mertech, printed nowhere; 4 Qr3, in the bill's footer.
        [Theory]
        [InlineData(1, false, true)]
        [InlineData(3, false, false)]
        [InlineData(4, true, false)]
        public void TheBillShowsTheQrOnTheDisplayAndPrintsItWhereSetAndPayingTheOrderClearsTheDisplayAndQuitEndsTheFront(int type, bool precheque, bool reportPrinter)
        {
            // A long path makes the QR payload longer than 255 bytes (two length bytes in Mertech's frame).
            var server = $"http://127.0.0.1:{28108 + 10 * type}/{new string('x', 240)}/v2/";
            using (var device = new SerialDevice(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "tinkoff-device" + type)))
            using (var front = new FrontProcess("tinkoff-display" + type, Section, "plugins=Resto.Front.Api.TinkoffSBPPlugin", "service:TinkoffBank=" + server, "server=" + server,
                "qr_display_type=" + type, "qr_display_com=" + device.Port, "print_on_precheque=" + precheque, "print_on_receipt_printer=" + reportPrinter))
            {
                var qr = server + "qr/1001";
                front.Command("order Tea:100");

                Assert.Equal(precheque, front.Command("bill 1").Contains(qr));

                Assert.Equal(precheque || reportPrinter ? 1 : 0, Regex.Matches(front.Command("printed"), Regex.Escape(qr)).Count);
                var shown = SerialDevice.ClearFrame(type).Concat(SerialDevice.ShowFrame(type, qr)).ToArray();
                TestHost.WaitUntil(() => device.Received.SequenceEqual(shown), 10);
                front.Command("guestpays TinkoffBank 1");
                TestHost.WaitUntil(() => front.Command("orders").Contains("order 1 Closed"));
                TestHost.WaitUntil(() => device.Received.SequenceEqual(shown.Concat(SerialDevice.ClearFrame(type))), 5);
                Assert.True(front.Quit(), "quit ends FrontHost while the display's port is open");
            }
        }
    }
}
