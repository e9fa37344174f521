/*
 * Provides the shared base for the QR payment processors and a cheque hook that shows the payment
 * QR again after a fiscal cheque. The abstract processor fixes the payment system key and name and
 * answers CanPaySilently from the per-order records in Storage. It leaves paying and returning to
 * subclasses, and its other interface callbacks do nothing or return false. ChequeTaskProcessor
 * reads the same Storage records after each cheque and, when the fz54 flag in SberbankQrV3Plugin
 * is on, passes the stored form URL and sum to Helper.Show. Both act only on orders that already
 * have a stored record, such as the one a subclass's Pay writes.
 */
using System;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using System.Security.AccessControl;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    /// <summary>
    /// Derives from MarshalByRefObject so the host can call the processor by reference across an
    /// application domain boundary. Subclasses supply Pay, PaySilently and both return methods.
    /// </summary>
    public abstract class BaseSberbankPaymentProcessor :  MarshalByRefObject, Resto.Front.Api.IPaymentProcessor
    {

        private const string paymentSystemKey = "Sberbank QR V3";

        private const string paymentSystemName = "Sberbank QR V3";

        /// <summary>
        /// A subclass that redeclares this property with new and lists IPaymentProcessor again
        /// re-implements the interface. Callers that go through the interface then get the subclass
        /// value, while a reference typed as this class still reads the value here.
        /// </summary>
        public string PaymentSystemKey
        {
            get => paymentSystemKey;
        }
        public string PaymentSystemName
        {
            get => paymentSystemName;
        }

        /// <summary>
        /// A null lease gives the remoted object an unlimited lifetime, so the proxy the host holds
        /// is not disconnected after the default lease time.
        /// </summary>
        override public object InitializeLifetimeService() => null;

        /// <summary>
        /// Lets the host complete the payment without UI only when a stored record for the order is
        /// already marked PAID.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            PluginContext.Log.Info("CanPaySilently");
            // On the order pay screen the answer is always false, so payment there goes through
            // the interactive Pay.
            if(SberbankQrV3Plugin.CurrentScreen is Resto.Front.Api.Data.Screens.IOrderPayScreen)
            {
                return false;
            }
            // A null orderId becomes Guid.Empty. The SBP record takes precedence, so the QR record
            // is consulted only when no SBP record is stored.
            var data = Storage.GetSbpData(orderId.GetValueOrDefault()) ?? Storage.GetQrData(orderId.GetValueOrDefault());
            if (data != null && data.status == OrderStatusEnum.PAID)
            {
                PluginContext.Log.InfoFormat("CanPaySilently: {0}", true);
                return true;
            }
            PluginContext.Log.InfoFormat("CanPaySilently: {0}", false);
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, Resto.Front.Api.Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, Resto.Front.Api.Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public abstract void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context);

        public void Dispose()
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, Resto.Front.Api.Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        { 
        }

        public abstract void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        public abstract void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context);

        public abstract void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        private readonly System.Collections.Generic.Stack<IDisposable> subscriptions = new System.Collections.Generic.Stack<IDisposable>();
    }

    #region Processors
    

    /// <summary>
    /// Only AfterDoCheckAction does work; the other hooks are empty and BeforeDoCheckAction returns
    /// null.
    /// </summary>
    class ChequeTaskProcessor :
        Resto.Front.Api.Devices.IChequeTaskProcessor
    {

        public bool IsPrimary
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Runs after the register completes a cheque. Any exception is logged and not rethrown, so
        /// a failure here does not reach the cheque flow.
        /// </summary>
        public void AfterDoCheckAction(Resto.Front.Api.Data.Device.Tasks.ChequeTask chequeTask, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.UI.IViewManager viewManager)
        {
            try
            {
                // With the fz54 flag off nothing is shown here; in that mode Pay prints the QR
                // slip itself.
                if(SberbankQrV3Plugin.use_fz54 == false)
                {
                    return;
                }
                var order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);
                // Delivery orders are skipped, so only non-delivery orders get the QR shown.
                if(order is Resto.Front.Api.Data.Orders.IDeliveryOrder)
                {
                    return;
                }
                var sbpData = Storage.GetSbpData(chequeTask.OrderId);
                var qrData = Storage.GetQrData(chequeTask.OrderId);
                // An order with no stored record of either kind is left alone.
                if (sbpData == null && qrData == null)
                {
                    return;
                }
                // The URL and sum come from the SBP record when it exists, otherwise from the QR
                // record. If the SBP record has no response, the URL falls back to the QR record
                // while the sum still comes from the SBP record. qrData cannot be null on the
                // right of the sum's ?? because the check above returned when both records were
                // null.
                Helper.Show(sbpData?.response?.order_form_url ?? qrData?.response?.order_form_url, sbpData?.sum ?? qrData.sum);
            }
            catch(Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public void AfterOpenSession(Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void AfterPayIn(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal sum, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void AfterPayOut(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal sum, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void AfterXReport(Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void AfterZReport(Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.Data.Device.Results.PostResult result, Resto.Front.Api.Data.Security.IUser authUser, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public Resto.Front.Api.Data.Device.BeforeDoCheckActionResult BeforeDoCheckAction(Resto.Front.Api.Data.Device.Tasks.ChequeTask chequeTask, Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.Data.Device.CashRegisterChequeExtensions chequeExtensions, Resto.Front.Api.UI.IViewManager viewManager)
        {
            return null;
        }

        public void BeforeOpenSession(Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.Data.Security.IUser authUser, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void BeforePayIn(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void BeforePayOut(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void BeforeXReport(Resto.Front.Api.Data.Device.ICashRegisterInfo device, Resto.Front.Api.Data.Security.IUser authUser, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }

        public void BeforeZReport(Resto.Front.Api.Data.Device.ICashRegisterInfo device, decimal cashRest, Resto.Front.Api.Data.Security.IUser authUser, Resto.Front.Api.UI.IViewManager viewManager)
        {
        }
    }
    #endregion

}
