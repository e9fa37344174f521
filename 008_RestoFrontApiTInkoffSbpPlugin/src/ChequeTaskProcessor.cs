/*
 * Hooks the plugin into the cash register's cheque pipeline and does work only after a cheque is
 * printed. When TinkoffPlugin.use_fz54 is set and Storage holds payment data for the order, it
 * passes the stored bank response data and sum to Helper.Show. Every other before and after hook
 * is empty.
 */
using System;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    internal class ChequeTaskProcessor : IChequeTaskProcessor
    {
        public bool IsPrimary => true;

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device,
            IViewManager viewManager)
        {
            try
            {
                // The flag is read on every call, so a change to it applies from the next printed
                // cheque.
                if (!TinkoffPlugin.use_fz54) return;

                // Orders with no entry in Storage are skipped, as are orders the operations
                // service cannot find.
                var data = Storage.GetData(chequeTask.OrderId);
                if (data == null) return;
    
                var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
                if(order == null) return;
            
                // Delivery orders are skipped, so the display step runs only for the other order
                // kinds.
                if (order is IDeliveryOrder) return;
                Helper.Show(data.response.Data, data.sum);
            }
            catch (Exception exception)
            {
                // Any failure, including one from Storage or Helper.Show, is logged and not
                // rethrown, so it does not propagate into the printing flow that called this hook.
                PluginContext.Log.Error(exception.ToString());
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

        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device,
            CashRegisterChequeExtensions chequeExtensions,
            IViewManager viewManager)
        {
            // Returns null, so this processor supplies no before-print result of its own.
            return null;
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier,
            IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut,
            bool isCloseSession, IUser cashier, IViewManager viewManager)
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
