/*
 * Tests 006, starting a new FrontHost process per test against a fake Alronor service on a local
 * port. Settings builds the plugin, service and server settings for that port and appends any
 * extras; TalkingDisplayTests reuses it together with Section. The theory runs one display type
 * per process on port 28106 + 10 × type (28116, 28136, 28146). It checks where the QR text logged
 * for the display was printed and that the device received exactly a clear frame followed by a
 * show frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Enterprise.Tests.TalviZa
{
    /// <summary>006 with settings read once per process (serial display, printing, returns): a FrontHost process each.</summary>
    public class TalviZaProcessTests
    {
        internal const string Section = "Resto.Front.Api.TalviZa.Properties.Settings";

        internal static string[] Settings(int port, params string[] more) =>
            new[] { "plugins=Resto.Front.Api.TalviZa", $"service:Alronor=http://127.0.0.1:{port}/", $"server=http://127.0.0.1:{port}/" }.Concat(more).ToArray();

        // 1 Display, the QR on the report printer; 3 Mertech, printed nowhere; 4 Qr3, in the bill's footer.
        [Theory]
        [InlineData(1, false, true)]
        [InlineData(3, false, false)]
        [InlineData(4, true, false)]
        public void TheBillShowsTheQrOnTheSerialDisplayAndPrintsItWhereSet(int type, bool precheque, bool reportPrinter)
        {
            // A long merchant code makes the QR longer than 255 bytes (two length bytes in Mertech's frame).
            using (var device = new SerialDevice(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talviza-device" + type)))
            using (var front = new FrontProcess("talviza-display" + type, Section, Settings(28106 + 10 * type, "merchantCode=" + new string('M', 240),
                "qr_display_type=" + type, "qr_display_com=" + device.Port, "print_on_precheque=" + precheque, "print_on_receipt_printer=" + reportPrinter)))
            {
                front.Command("order Tea:100");

                var bill = front.Command("bill 1");

                // The QR text is read from the process log line that reports showing it on the
                // display.
                var qr = Regex.Match(front.Log(), @"Show on display qr (i1k0_\S+),").Groups[1].Value;
                // The bill contains the QR only when print_on_precheque is set.
                Assert.Equal(precheque, bill.Contains(qr));
                // Printed once if either print setting is on, otherwise not at all.
                Assert.Equal(precheque || reportPrinter ? 1 : 0, Regex.Matches(front.Command("printed"), Regex.Escape(qr)).Count);
                // The expected bytes are the type's clear frame followed by its show frame for
                // this QR, and the device must have received exactly these.
                var shown = SerialDevice.ClearFrame(type).Concat(SerialDevice.ShowFrame(type, qr)).ToArray();
                TestHost.WaitUntil(() => device.Received.SequenceEqual(shown), 10);
            }
        }

        [Fact]
        public void ReturnIsMadeWhenReturnsAreAllowed()
        {
            using (var front = new FrontProcess("talviza-returns", Section, Settings(28156, "allowReturnPayments=True")))
            {
                front.Command("order Tea:100");
                front.Command("addpay 1 Alronor");

                // With allowReturnPayments on, returning the Alronor payment answers "returned".
                Assert.Equal("returned", front.Command("return 1 Alronor"));
            }
        }
    }
}
