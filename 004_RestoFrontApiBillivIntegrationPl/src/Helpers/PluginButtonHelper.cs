/*
 * Shows the most recently saved QR string on the customer screen when the plugins-menu button is
 * pressed, or posts an error message when no second monitor exists.
 */
using Resto.Front.Api.BillivIntegrationPlugin.CustomerScreen;
using Resto.Front.Api.BillivIntegrationPlugin.Resources;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.BillivIntegrationPlugin.Helpers
{
    sealed class PluginButtonHelper
    {
        private readonly CustomerScreenHelper _customerScreenHelper;
        /// <summary>
        /// Static, so a value saved through SaveQrString is seen by every instance; it is empty
        /// until the first save.
        /// </summary>
        private static string _qrString = string.Empty;

        internal static void SaveQrString(string qrString)
        {
            _qrString = qrString;
        }

        internal PluginButtonHelper(CustomerScreenHelper customerScreenHelper)
        {
            _customerScreenHelper = customerScreenHelper;
        }

        internal void ShowLastQrReceipt(IViewManager vm, IReceiptPrinter printer)
        {
            if (_customerScreenHelper.IsSecondMonitorExists == true)
            {
                // Dispatcher.Invoke runs the update on the application's UI thread and waits for
                // it to finish.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    _customerScreenHelper.UpdateQrCode(_qrString);
                });

            }
            else
            {
                PluginContext.Operations.AddErrorMessage(Resource.SecondMonitorIsNotConnected ?? "", "BillivIntegrationPlugin");
                PluginContext.Shutdown();
                return;
            }
        }

    }
}
