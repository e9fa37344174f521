/*
 * Keeps at most one customer-screen window, held in the static _shown. ShowQr closes any shown
 * window, then, for a non-empty link, opens a new one over the given bounds and starts its close
 * timer through CloseAfter. CloseAfter restarts that timer, so the latest call sets the deadline.
 * All members touch the window and its DispatcherTimer, so they must run on the WPF dispatcher
 * thread.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;
using Resto.Front.Api.BillivIntegrationPlugin.Resources;

namespace Resto.Front.Api.BillivIntegrationPlugin.CustomerScreen
{
    /// <summary>
    /// The customer-screen window: the greeting and the QR code of one receipt link. At most one
    /// is open; a new link replaces it.
    /// </summary>
    public partial class CustomerScreenWindow : Window
    {
        private static CustomerScreenWindow _shown;
        private readonly DispatcherTimer _closeTimer = new DispatcherTimer();

        private CustomerScreenWindow(string qrString, System.Drawing.Rectangle bounds)
        {
            InitializeComponent();
            Title = Resource.WPFWindowTitle;
            GreetingText.Text = Resource.GreetingQRcodeMessage;
            QrImage.Source = ToImage(qrString);
            Left = bounds.Left;
            Top = bounds.Top;
            Width = bounds.Width;
            Height = bounds.Height;
            _closeTimer.Tick += (s, e) => Close();
            Closed += (s, e) =>
            {
                _closeTimer.Stop();
                // Clears _shown only if it still points to this window, so a closing older window
                // never drops a newer one.
                if (_shown == this)
                    _shown = null;
            };
        }

        internal static void ShowQr(string qrString, System.Drawing.Rectangle bounds, TimeSpan closeAfter)
        {
            // Closing comes first, so an empty link still removes the previous QR code.
            _shown?.Close();
            if (string.IsNullOrEmpty(qrString))
                return;
            _shown = new CustomerScreenWindow(qrString, bounds);
            _shown.Show();
            CloseAfter(closeAfter);
        }

        internal static void CloseAfter(TimeSpan after)
        {
            if (_shown == null)
                return;
            // Stopping before the new interval makes the countdown start again from now, not from
            // the earlier start.
            _shown._closeTimer.Stop();
            _shown._closeTimer.Interval = after;
            _shown._closeTimer.Start();
        }

        private static BitmapImage ToImage(string qrString)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(qrString, QRCodeGenerator.ECCLevel.Q))
            using (var stream = new MemoryStream(new PngByteQRCode(data).GetGraphic(20)))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream at EndInit, so the image stays usable after the
                // using block disposes the MemoryStream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                return image;
            }
        }
    }
}
