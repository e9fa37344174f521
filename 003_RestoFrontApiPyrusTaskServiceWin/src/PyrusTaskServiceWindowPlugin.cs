using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Communication;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;

namespace Resto.Front.Api.PyrusTaskServiceWindowPlugin
{
    /// <summary>
    /// Shows the QR code of the restaurant's helpdesk task in a small window over the front: the
    /// saved link at once, the one found in Pyrus as soon as the lookup ends.
    /// </summary>
    public class PyrusTaskServiceWindowPlugin : IFrontPlugin
    {
        private readonly PluginLogger _logger = new PluginLogger(nameof(PyrusTaskServiceWindowPlugin));

        private readonly QRService _qrService;

        /// <summary>
        /// Show the current link in the QR window and close it; set once the window is up. The
        /// window is held only through delegates, so this class loads where WPF does not.
        /// </summary>
        private Action _showCurrentQR;

        private Action _closeWindow;

        private IDisposable _monitor;

        public PyrusTaskServiceWindowPlugin()
        {
            if (Properties.Settings.Default.disable)
            {
                _logger.Info("Plugin is disabled");
                return;
            }

            _qrService = new QRService(new PyrusApiManager());

            // The lookup goes over the network, so it runs off the UI thread; a failed one keeps
            // the saved link.
            Task.Run(() =>
            {
                if (_qrService.GenerateNewQR() != null)
                    _showCurrentQR?.Invoke();
            });

            ShowWindow();
        }

        private void ShowWindow()
        {
            var ownApplication = InitializeUiDispatcher();

            QRWindow window = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                window = new QRWindow();
                window.Show();
            });
            _showCurrentQR = () => window.Dispatcher.BeginInvoke(new Action(() => window.ShowQR(_qrService.GetQR())));
            _closeWindow = () =>
            {
                window.Dispatcher.Invoke(window.Close);
                if (ownApplication)
                    window.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            };
            _showCurrentQR();

            // Hides the QR window while the front is minimized and shows it again after.
            var monitor = new WindowStateMonitor(Process.GetCurrentProcess().MainWindowHandle);
            monitor.WindowStateChanged += (hwnd, state) => window.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (state == WindowState.Minimized)
                    window.Hide();
                else
                    window.Show();
            }));
            monitor.Run();
            _monitor = monitor;
        }

        /// <summary>
        /// WPF windows need an Application with a dispatcher. When the host has none, one is
        /// started on a dedicated STA thread; returns true then.
        /// </summary>
        private static bool InitializeUiDispatcher()
        {
            if (Application.Current != null)
                return false;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    app.Startup += (s, e) => uiThreadStartedSignal.Set();
                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.IsBackground = true;
                uiThread.Start();

                uiThreadStartedSignal.WaitOne();
            }

            return true;
        }

        public void Dispose()
        {
            _monitor?.Dispose();
            _closeWindow?.Invoke();
        }
    }
}
