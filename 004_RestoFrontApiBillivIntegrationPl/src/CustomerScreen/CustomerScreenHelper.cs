using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using Resto.Front.Api.BillivIntegrationPlugin.Properties;
using Resto.Front.Api.BillivIntegrationPlugin.Resources;

namespace Resto.Front.Api.BillivIntegrationPlugin.CustomerScreen
{
    /// <summary>
    /// The customer screen: a WPF window on the second monitor showing the receipt link as a QR
    /// code. The monitor is looked for once, when the helper is made.
    /// </summary>
    sealed class CustomerScreenHelper
    {
        private readonly Rectangle _bounds;

        internal bool IsSecondMonitorExists { get; }

        internal CustomerScreenHelper()
        {
            var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => !s.Primary);
            IsSecondMonitorExists = screen != null;
            if (screen == null)
                return;
            _bounds = screen.Bounds;
            try
            {
                InitializeUiDispatcher();
            }
            catch (Exception e)
            {
                // Without a WPF dispatcher the receipts are still sent; only the screen stays dark.
                PluginContext.Log.Error(Resource.CantShowCustomerScreen + ": " + e.Message);
            }
        }

        /// <summary>
        /// Shows the link's QR code on the second monitor; called on the WPF dispatcher. The window
        /// closes after CloseQRCodeTimeOut. An empty link shows nothing.
        /// </summary>
        internal void UpdateQrCode(string qrString)
        {
            CustomerScreenWindow.ShowQr(qrString, _bounds, Settings.Default.CloseQRCodeTimeOut);
        }

        /// <summary>
        /// Closes the shown QR code after the given time; called on the WPF dispatcher.
        /// </summary>
        internal void CloseQrCode(TimeSpan after)
        {
            CustomerScreenWindow.CloseAfter(after);
        }

        /// <summary>
        /// When the host has no WPF Application, one runs on a new STA thread, so that
        /// Application.Current.Dispatcher is there for the callers.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
                return;

            using (var started = new ManualResetEvent(false))
            {
                var thread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    app.Startup += (s, e) => started.Set();
                    app.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                started.WaitOne();
            }
        }
    }
}
