using System;
using Resto.Front.Api.BillivIntegrationPlugin.CustomerScreen;
using Resto.Front.Api.BillivIntegrationPlugin.Properties;
using Resto.Front.Api.Data.Screens;

namespace Resto.Front.Api.BillivIntegrationPlugin.BillivScreens
{
    /// <summary>
    /// Watches the front's screen: once the cashier opens an order (the next guest), the QR code
    /// on the customer screen closes after CloseQRCodeOrderScreenTimeOut.
    /// </summary>
    sealed class BillivScreen : IObserver<IScreen>
    {
        private readonly CustomerScreenHelper _customerScreenHelper;

        internal BillivScreen(CustomerScreenHelper customerScreenHelper)
        {
            _customerScreenHelper = customerScreenHelper;
        }

        public void OnNext(IScreen screen)
        {
            if (screen is IOrderEditScreen)
                CloseQrCode();
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        private void CloseQrCode()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _customerScreenHelper.CloseQrCode(Settings.Default.CloseQRCodeOrderScreenTimeOut);
            });
        }
    }
}
