/*
 * Drives 007 in a separate FrontHost process with fz_54 and test mode on, sending the QR to a
 * serial Display emulated by a SerialDevice whose port is passed as qr_display_com. The Front
 * fixture is shared by both tests, so checks are relative: one test waits for a "qr=<link>\n" line
 * among all received bytes, and the other counts "img=\n\n" clear frames before and after its
 * bill. Received decodes everything the device has received so far as UTF-8.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Enterprise.Tests.SberbankQrV3
{
    /// <summary>fz_54 on (read once per process), the QR on a serial display (Display, qr_display_type 1), the bank's test-mode paths.</summary>
    public class SberbankQrV3Fz54Tests : IClassFixture<SberbankQrV3Fz54Tests.Front>
    {
        public sealed class Front : IDisposable
        {
            public readonly SerialDevice Display = new SerialDevice(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sberbank-qr-v3-display"));
            public readonly SberbankQrV3Front Process;

            public Front()
            {
                // If the process fails to start, the serial device opened in the field initializer
                // is disposed and the exception rethrown, so the port is not left open.
                try
                {
                    Process = new SberbankQrV3Front("sberbank-qr-v3-fz54", 28117, "fz_54=True", "enableTestMode=True", "qr_display_type=1", "qr_display_com=" + Display.Port);
                }
                catch (Exception)
                {
                    Display.Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                Process.Dispose();
                Display.Dispose();
            }
        }

        private readonly SberbankQrV3Front front;
        private readonly SerialDevice display;

        public SberbankQrV3Fz54Tests(Front fixture)
        {
            front = fixture.Process;
            display = fixture.Display;
        }

        private string Received => Encoding.UTF8.GetString(display.Received);

        [Fact]
        public void ClosingAnSbpPaidOrderPrintsItsCodeAfterTheChequeAndTheChequeTaskShowsItOnTheDisplay()
        {
            var n = front.Order("Tea:100");
            front.Command($"addpay {n} Sberbank_QR_V3");

            var cheque = front.Command("close " + n);

            var link = front.Links(cheque).Single();
            // With test mode on, creation requests go to the bank's stub path rather than the
            // regular one.
            Assert.Contains("SberbankQrV3Bank <- POST prod/qr/order/stub/v3/creation", front.Process.Log());
            // The display is polled until it has received the exact link taken from the printed
            // cheque, ended by a newline.
            TestHost.WaitUntil(() => Received.Contains("qr=" + link + "\n"));
        }

        [Fact]
        public void BillOfAnOrderWithAPluginPaymentHasNoCodeAndClearsTheDisplay()
        {
            var n = front.Order("Tea:100");
            front.Command($"addpay {n} Sberbank_QR_V3");
            // Clear frames already received by the shared device are counted first; the bill must
            // add exactly one more.
            var clears = Regex.Matches(Received, "img=\n\n").Count;

            Assert.Empty(front.Links(front.Command("bill " + n)));

            TestHost.WaitUntil(() => Regex.Matches(Received, "img=\n\n").Count == clears + 1);
        }
    }
}
