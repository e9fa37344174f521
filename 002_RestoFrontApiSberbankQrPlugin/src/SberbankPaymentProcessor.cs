/*
 * CanPaySilently, PaySilently and Pay all first check Storage for a PAID record of the order with
 * exactly this sum, so a QR the bank already reported is never charged again. Otherwise Pay reads
 * the guest's code, charges it, then stores and saves a PAID record. ReturnPayment and both silent
 * refund paths end in SberbankQr.CancelAndReturn.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;
using Resto.Front.Api.SberbankQrV3Plugin;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.SberbankQrPlugin
{
    /// <summary>
    /// The plug-in's payment system. An order whose QR the bank reported PAID (the timer stored it
    /// so) is paid with nothing more to do. Otherwise Pay reads the code the guest shows and charges
    /// it through SberbankQr.Payment; the PAID record keeps the pay request, from which
    /// CancelAndReturn refunds it when the payment is returned.
    /// </summary>
    public class SberbankPaymentProcessor : IPaymentProcessor
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(SberbankPaymentProcessor));

        public string PaymentSystemKey => "SberbankQR";

        public string PaymentSystemName => "SberbankQR";

        /// <summary>
        /// Set by the CancelSBPPayment operation: the payment being read is not charged.
        /// </summary>
        public static bool Cancel { get; set; }

        /// <summary>
        /// Whether the bank already took this sum for the order: the timer stored the QR so, or a
        /// code was charged.
        /// </summary>
        private static bool PaidAtBank(Guid orderId, decimal sum)
        {
            // A missing record makes ?.sum null, and null == sum is false; a record of 500 matches
            // only a sum of exactly 500, not 499.99.
            return Storage.GetData(orderId, OrderStatusEnum.PAID)?.sum == sum;
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // With no order id there is no record to look up, so silent payment is refused.
            return orderId.HasValue && PaidAtBank(orderId.Value, sum);
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Repeats the check CanPaySilently made, failing rather than booking an order the bank
            // has not paid.
            if (!PaidAtBank(order.Id, sum))
                throw new PaymentActionFailedException("Заказ не оплачен");
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // A sum the timer already saw paid is booked without asking the guest for a code.
            if (PaidAtBank(order.Id, sum))
                return;

            // Cleared first so a cancel left from an earlier payment does not stop this one; it is
            // read once the dialog returns.
            Cancel = false;
            // Any other dialog result type casts to null, leaving code null and the payment
            // cancelled.
            var code = (viewManager.ShowInputDialog("Считайте QR код покупателя", InputDialogTypes.Card) as CardInputDialogResult)?.FullCardTrack;
            if (string.IsNullOrEmpty(code) || Cancel)
                throw new PaymentActionCancelledException("Операция отменена");

            // A null anywhere in the reply chain leaves status null, which the check below treats
            // as failure.
            var status = SberbankQr.Payment(sum, code, order, out var request)?.PayRusClientQRRs?.status;
            _logger.InfoOrder($"Pay by code: {status?.order_state}", order.Id);
            // Nothing is stored for any other state, so a failed charge leaves no record to
            // refund.
            if (status?.order_state != "PAID")
                throw new PaymentActionFailedException("Оплата не прошла");

            // Stored with the charged sum, so a repeated Pay for the same order and sum returns
            // early instead of charging the code again.
            Storage.AddData(new SberbankData
            {
                orderId = order.Id,
                status = OrderStatusEnum.PAID,
                response = new OrderResponse { status = new Status { order_id = status.order_id, order_state = status.order_state, rq_uid = status.rq_uid } },
                payment = request,
                sum = sum,
                auth_code = status.order_operation_params?.auth_code,
                operation_id = status.order_operation_params?.operation_id
            });
            // Writes the record out, so a later refund can still find it after a restart.
            Storage.Save();
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // orderId.Value throws InvalidOperationException when no order id is given, before any
            // bank call.
            _logger.InfoOrder("ReturnPayment", orderId.Value);
            // A false result from CancelAndReturn is raised as a payment failure.
            if (!SberbankQr.CancelAndReturn(orderId.Value))
                throw new PaymentActionFailedException("Невозможно вернуть оплату");
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // ReturnPayment never reads viewManager, so the silent path passes null and refunds
            // the same way.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Refunds through the same CancelAndReturn call as a return.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Refuses a second payment of this type: if the order already holds one, collecting
            // stops with a cancellation.
            if (PluginContext.Operations.GetOrderById(orderId).Payments.Any(x => x.Type.Id == paymentTypeId))
                throw new PaymentActionCancelledException("Нельзя добавлять больше одной оплаты");
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Nothing to release: the logger and the Cancel flag are static.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
