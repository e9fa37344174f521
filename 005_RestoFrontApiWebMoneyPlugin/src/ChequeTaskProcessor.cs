/*
 * Hooks into fiscal cheque printing so a WebMoney QR code can be shown after a cheque is printed.
 * After a cheque, the processor looks up the order's stored WebMoney data and passes its qr and
 * sum to Helper.Show, under two conditions. Every other before and after hook for sessions,
 * pay-ins, pay-outs and X or Z reports is empty.
 */
using System.Windows;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.WebMoneyPlugin.Properties;
using Resto.Front.Api;
namespace Resto.Front.Api.WebMoneyPlugin
{
    internal class ChequeTaskProcessor : IChequeTaskProcessor
    {
        /// <summary>
        /// Always true, so this processor is reported as primary.
        /// </summary>
        public bool IsPrimary
        {
            get { return true; }
        }

        /// <summary>
        /// Both the order and the stored data are looked up by chequeTask.OrderId. Cheques for
        /// orders with no WebMoney data in Storage end here with nothing shown.
        /// </summary>
        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
            var order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);
            WebmoneyData data = Storage.GetData(chequeTask.OrderId);
            if (data == null) {
                return;
            }

            // The QR is shown only when the use_fz54 flag is set and the order is not a delivery
            // order.
            if (WebMoneyPlugin.use_fz54 && !(order is IDeliveryOrder) ) 
            {
                Helper.Show(data.qr, data.sum);
            }
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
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

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Returning null leaves the cheque unchanged before printing.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            return null;
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {

        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }
    }
}
