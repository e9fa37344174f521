/*
 * Takes a payment by QR code. Pay reuses a stored QR of the same sum or generates one through
 * SberbankQrSbp, records it in Storage, optionally prints it and shows it. It then polls the order
 * state every second behind a wait window until the state reads PAID or the window is closed. A
 * PAID result is saved in the record, which PaySilently later requires; any other outcome goes to
 * SberbankQrSbp.CancelAndReturn and fails the payment. The static cancel flag is shared between
 * the polling loop and the window's Closing handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Payments;

using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using System.Net.Security;
using Newtonsoft.Json;
using System.Xml.Linq;
using System.Windows;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    /// <summary>
    /// Lists IPaymentProcessor again, so the new PaymentSystemKey and PaymentSystemName below
    /// replace the base values for callers that go through the interface.
    /// </summary>
    public sealed class SberbankQrPaymentProcessor : BaseSberbankPaymentProcessor, Resto.Front.Api.IPaymentProcessor
    {

        private const string paymentSystemKey = "Sberbank PayQR";

        private const string paymentSystemName = "Sberbank PayQR";

        public new string PaymentSystemKey
        {
            get => paymentSystemKey;
        }
        public new string PaymentSystemName
        {
            get => paymentSystemName;
        }

        /// <summary>
        /// Static, so one flag serves every instance and every payment. Pay clears it at the start,
        /// and the wait window's Closing handler sets it.
        /// </summary>
        public static bool cancel { get; set; }


        public override void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info($"Pay QR orderId {order.Id}");
                cancel = false;
                Status response = null;
                QrRequest request = null;
                var data = Storage.GetQrData(order.Id);
                // A stored QR of the same sum is reused instead of a new one, and its record goes
                // to RemoveData before the lookup below. A different sum falls through to
                // GenerateQR with the old record kept.
                if (data != null && data.sum == sum)
                {
                    response = data.response;
                    request = data.request;
                    Storage.RemoveData(order.Id);
                }
                // GenerateQR runs only when nothing was reused, and it fills request through its
                // out parameter.
                response = response ?? SberbankQrSbp.GenerateQR(order.Id, out request, sum, isSberPayQR: true);
                if (response != null)
                {
                    data = Storage.GetQrData(order.Id);

                    // A missing record gets a new one, flagged as SberPay QR and carrying the
                    // order's fast-food flag.
                    if (data == null)
                    {
                        data = new SberbankData
                        {
                            orderId = order.Id,
                            response = response,
                            sum = sum,
                            request = request,
                            fastfood = order.IsFastFoodOrder,
                            isSberPayQR = true
                        };

                        Storage.AddData(data);
                    }
                    else
                    {
                        // A record of another sum takes the new QR with its sum, and its slip is
                        // printed again.
                        data.response = response;
                        data.request = request;
                        data.sum = sum;
                        data.printed = false;
                    }
                    Storage.Save();

                    XElement doc = new XElement("doc");
                    // The slip prints only when this record has not printed yet, the
                    // receipt-printer setting is on and the fz54 flag is off. With fz54 on, the
                    // cheque hook shows the QR after the cheque instead.
                    if (data.printed == false && Properties.Settings.Default.print_on_receipt_printer == true && SberbankQrV3Plugin.use_fz54 == false)
                    {
                        data.printed = true;
                        doc.Add(new XElement("center", Properties.Settings.Default.text));
                        doc.Add(new XElement("pair", "Сумма к оплате:", sum));
                        var qr = new XElement("qrcode", response.order_form_url);
                        qr.SetAttributeValue("size", Properties.Settings.Default.qrsize);
                        doc.Add(qr);
                        printer.Print(new Data.Cheques.ReceiptSlip() { Doc = doc });
                    }
                    // The QR is shown before polling so it can be scanned while the loop waits;
                    // Helper.Hide in finally removes it on every exit.
                    Helper.Show(response.order_form_url, sum);
                    WaitWindow wait_window=null;
                    
                    // Invoke runs the lambda on the WPF UI thread and waits for it, so the window
                    // exists before polling starts. Closing it by hand sets cancel and ends the
                    // loop.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        if (wait_window != null)
                        {
                            wait_window.Close();
                        }
                        wait_window = new WaitWindow("Пожалуйста, подождите");
                        wait_window.Closing += (o, e) =>
                        {
                            cancel = true;
                            return;
                        };
                        wait_window.Show();
                        return;
                    });

                    // Each pass sleeps one second before querying, so a payment confirmed on the
                    // third query ends the loop after about three seconds. Only PAID or cancel
                    // ends the loop.
                    do
                    {
                        System.Threading.Thread.Sleep(1000);
                        response = SberbankQrSbp.GetState(order.Id, data.response);
                        if (response != null && response.order_state == "PAID")
                            break;
                    } while (cancel == false);

                    // If cancel is still false here, the loop broke on PAID. Closing the window
                    // now fires Closing and sets cancel, which has no effect because the loop has
                    // already ended.
                    if (cancel == false)
                        System.Windows.Application.Current.Dispatcher.Invoke(() => {
                            wait_window?.Close();
                            return;
                        });
                    // Even after a manual close, a PAID state read on the last pass counts as
                    // paid.
                    if (response?.order_state == "PAID")
                    {
                        PluginContext.Log.Info("order status "+response?.order_state);
                        data.status = OrderStatusEnum.PAID;
                        // Both values come from the first operation parameter of the final polled
                        // response.
                        data.auth_code = response?.order_operation_params.FirstOrDefault()?.auth_code;
                        data.operation_id = response?.order_operation_params.FirstOrDefault()?.operation_id;
                        Storage.Save();
                    }
                    else
                    {
                        PluginContext.Log.Info("order status "+response?.order_state);
                        // Any other outcome passes the order to CancelAndReturn with returnSbp,
                        // returnQr and skipReturn all true, then fails the payment.
                        SberbankQrSbp.CancelAndReturn(order.Id, returnSbp: true, returnQr: true, skipReturn: true);
                        throw new PaymentActionFailedException("Операция отменена");
                    }

                }
                else
                {
                    throw new PaymentActionFailedException("Не удалось сгенерировать QR-код");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including those thrown above, is logged and rethrown as
                // PaymentActionFailedException with the same message.
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, so the QR shown by Helper.Show does not
                // outlive the payment attempt.
                PluginContext.Log.Info(String.Format("Finally pay orderId {0}", order.Id));
                Helper.Hide();
            }
        }


        /// <summary>
        /// Makes no service call. It succeeds only when the QR record is PAID and throws otherwise,
        /// including when no record exists.
        /// </summary>
        public override void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            var data = Storage.GetQrData(order.Id);
            if (data?.status == OrderStatusEnum.PAID)
            {
                PluginContext.Log.Info("PaySilently PAID");
            }
            else
            {
                throw new PaymentActionFailedException("Order not paid");
            }
        }

        public override void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("ReturnPayment");
                // A null orderId throws on .Value and, like every failure here, surfaces as
                // PaymentActionFailedException.
                var data = Storage.GetQrData(orderId.Value);
                if (data == null)
                {
                    PluginContext.Log.Info($"Data for order {orderId} is missing. Cannot return payment");
                    throw new PaymentActionFailedException("Невозможно вернуть оплату");
                }

                // Only the QR side is reversed, with skipReturn off; a false result fails the
                // return.
                if (SberbankQrSbp.CancelAndReturn(data.orderId, returnSbp: false, returnQr: true, skipReturn: false) == false)
                {
                    throw new PaymentActionFailedException("Невозможно вернуть оплату");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        public override void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("ReturnPaymentSilently");
            // Follows the same path as ReturnPayment but passes no view manager, which
            // ReturnPayment does not use.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
    }

}
