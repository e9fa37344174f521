using System;
using Resto.Front.Api.BillivIntegrationPlugin.CustomerScreen;
using Resto.Front.Api.BillivIntegrationPlugin.Helpers;
using Resto.Front.Api.BillivIntegrationPlugin.Models;
using Resto.Front.Api.BillivIntegrationPlugin.Resources;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.BillivIntegrationPlugin.BillivChequeTaskProcessors
{
    /// <summary>
    /// After each printed cheque the order goes to Billiv as a ticket; the link Billiv answers is
    /// kept for the menu button and shown as a QR code on the customer screen. When a cash
    /// register's session opens, the merchant is registered with that register as its location.
    /// </summary>
    sealed class BillivChequeTaskProcessor : IChequeTaskProcessor
    {
        private readonly CustomerScreenHelper _customerScreenHelper;
        private readonly BillivHttpClient _billivHttpClient = new BillivHttpClient();

        internal BillivChequeTaskProcessor(CustomerScreenHelper customerScreenHelper)
        {
            _customerScreenHelper = customerScreenHelper;
        }

        public bool IsPrimary => false;

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
            try
            {
                var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
                if (order == null)
                    return;
                var qrString = _billivHttpClient.Send(Ticket.CreateTicket(order.Id, order.Number, DateTime.Now));
                // Send logs its failures and answers an empty string; the last link stays.
                if (string.IsNullOrEmpty(qrString))
                    return;
                PluginButtonHelper.SaveQrString(qrString);
                try
                {
                    ShowQrCode(qrString);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(Resource.CantShowCustomerScreen + ": " + e.Message);
                }
            }
            catch (Exception e)
            {
                // Errors are only logged, so a Billiv failure never breaks the cheque.
                PluginContext.Log.Error(e.ToString());
            }
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
            try
            {
                _billivHttpClient.Send(new MerchantRegistrationDataBuilder().Build(device));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser cashier, IViewManager viewManager)
        {
        }

        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            // The cheque itself is left unchanged.
            return null;
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser cashier, IViewManager viewManager)
        {
        }

        private void ShowQrCode(string qrString)
        {
            // The customer-screen window belongs to the WPF dispatcher thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _customerScreenHelper.UpdateQrCode(qrString);
            });
        }
    }
}
