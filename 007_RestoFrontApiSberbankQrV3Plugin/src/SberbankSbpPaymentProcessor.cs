/*
 * Handles SBP QR payments for the front's payment flow. Pay reuses a stored QR for the same order
 * and sum, or asks SberbankQrSbp for a new one. It saves the QR in Storage, may print it as a slip
 * and shows it on the configured display. It then polls the payment state once a second behind a
 * wait window, until the state is PAID or the window is closed. A paid result stores the auth code
 * and operation id; any other result cancels the QR and throws. PaySilently succeeds only when
 * Storage already marks the order PAID. Both return methods ask SberbankQrSbp to cancel and
 * return. Every failure reaches the front as a PaymentActionFailedException.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.SberbankQrV3Plugin.Properties;
using Resto.Front.Api.UI;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;
using System.Xml.Linq;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    /// <summary>
    /// With lower-case property names, Newtonsoft serializes these fields as orderId and sum.
    /// </summary>
    public class GetSbpPrepaymentPaymentUrlRequest
    {
        public Guid orderId { get; set; }
        public decimal sum { get; set; }
    }

    public class SberbankSbpPaymentProcessor :
        BaseSberbankPaymentProcessor
    {
        /// <summary>
        /// Static flag shared by the wait window's Closing handler on the UI thread and the polling
        /// loop in Pay. Pay resets it at the start of each call.
        /// </summary>
        public static bool cancel { get; set; }

        public override void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IOperationService operations,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            cancel = false;
            try
            {
                PluginContext.Log.Info($"Pay SBP orderId {order.Id}");
                var status = default(Status);
                var qr = default(QrRequest);
                SberbankData existData = Storage.GetSbpData(order.Id);
                // A stored QR is reused only for an exact sum match. A different sum falls through
                // to generating a new QR.
                if (existData != null && existData.sum == sum)
                {
                    status = existData.response;
                    qr = existData.request;

                    // The reused record is dropped here and re-added below, so it ends up as the
                    // last entry for this order.
                    Storage.RemoveData(order.Id);
                }

                // GenerateQR runs only when nothing was reused; it fills qr through the out
                // parameter. A null result means no QR, which leads to the throw in the else
                // branch.
                status = status ?? SberbankQrSbp.GenerateQR(order.Id, out qr, sum);
                if (status != null)
                {
                    // Lookup again because the reused record was just removed. A record for a
                    // different sum updates in place with the new sum, and its slip is printed
                    // again.
                    existData = Storage.GetSbpData(order.Id);
                    if (existData == null)
                    {
                        existData = new SberbankData
                        {
                            orderId = order.Id,
                            response = status,
                            sum = sum,
                            request = qr,
                            fastfood = order.IsFastFoodOrder
                        };
                        Storage.AddData(existData);
                    }
                    else
                    {
                        existData.response = status;
                        existData.request = qr;
                        existData.sum = sum;
                        // Clearing printed makes the slip below print again for the new QR.
                        existData.printed = false;
                    }

                    // The record is written to disk before any printing or display, so a crash
                    // during polling still leaves the QR on file for reuse.
                    Storage.Save();

                    var doc = new XElement("doc");
                    // The slip prints only once per QR, only when printing is enabled in settings,
                    // and only when use_fz54 is off.
                    if (!existData.printed &&
                        Properties.Settings.Default.print_on_receipt_printer &&
                        !SberbankQrV3Plugin.use_fz54)
                    {
                        existData.printed = true;
                        doc.Add(new XElement("center", Properties.Settings.Default.text));
                        doc.Add(new XElement("pair", "Сумма к оплате:", sum));
                        var qrcode = new XElement("qrcode", status.order_form_url);
                        // The printed code's size comes from the qrsize setting.
                        qrcode.SetAttributeValue("size", Settings.Default.qrsize);
                        doc.Add(qrcode);
                        printer.Print(new ReceiptSlip()
                        {
                            Doc = doc
                        });
                    }

                    
                        Helper.Show(status.order_form_url, sum);
                    
                    var startDate = DateTime.Now;
                    WaitWindow wait_window = null;
                    // Invoke runs the window creation on the UI thread and waits for it before
                    // polling starts on this thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                    if (wait_window != null)
                        {
                            wait_window.Close();
                        }
                        wait_window = new WaitWindow("Пожалуйста, подождите");

                        
                        // Closing fires however the window closes: by the cashier, by its button,
                        // or by the Close call after the loop. Each time it sets cancel.
                        wait_window.Closing += (object o, CancelEventArgs e) => {
                            cancel = true;
                        };

                        wait_window.Show();
                    }));

                    do
                    {
                        // The first state check comes one second after the QR is shown.
                        Thread.Sleep(1000);
                        // Проверяем статус QR
                        status = SberbankQrSbp.GetState(order.Id, existData.response);
                        // A null status or any state other than PAID keeps polling. There is no
                        // time limit: only PAID or a closed window ends the loop.
                        if (status != null && status.order_state == "PAID")
                        {
                            break;
                        }
                    }
                    while (!cancel);

                    // When cancel is set, the window is already closing, so only the paid path
                    // closes it here.
                    if (!cancel)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            wait_window?.Close();
                        }));
                    }

                    // The last polled status decides the outcome, not cancel. A PAID state read
                    // just as the window closed still counts as paid.
                    if (status?.order_state == "PAID")
                    {
                        PluginContext.Log.Info("order status " + status?.order_state);
                        existData.status = OrderStatusEnum.PAID;
                        // FirstOrDefault gives null for an empty list, so the auth code and
                        // operation id are then stored as null.
                        existData.auth_code = status.order_operation_params.FirstOrDefault()?.auth_code;
                        existData.operation_id = status.order_operation_params.FirstOrDefault()?.operation_id;
                        Storage.Save();
                    }
                    else
                    {
                        PluginContext.Log.Info("order status " + status?.order_state);
                        SberbankQrSbp.CancelAndReturn(order.Id, true, true, true);
                        // This exception is caught below and rethrown with the same message. The
                        // finally block still hides the display.
                        throw new PaymentActionFailedException("Операция отменена");
                    }
                }
                else
                {
                    throw new PaymentActionFailedException("Не удалось сгенерировать QR-код");
                }
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error(exc.ToString());
                // Every exception, including the ones thrown above, is rewrapped with only its
                // message, so the stack trace survives only in the log.
                throw new PaymentActionFailedException(exc.Message);
            }
            finally
            {
                PluginContext.Log.Info($"Finally pay orderId {order.Id}");
                // Runs on success, on failure and on cancel, so the QR never stays on the display
                // after Pay returns.
                Helper.Hide();
            }
        }

        public override void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            PluginContext.Log.Info("ReturnPayment");
            try
            {
                // A null orderId makes .Value throw; the catch below turns that into a
                // PaymentActionFailedException.
                var existData = Storage.GetSbpData(orderId.Value);
                if (existData == null)
                {
                    PluginContext.Log.Info($"Return payment for order {orderId} data is null");
                    throw new PaymentActionFailedException("Невозможно вернуть оплату");
                }

                // A false result from the bank call is treated the same way as a missing record.
                if (!SberbankQrSbp.CancelAndReturn(existData.orderId, true, false, false))
                {
                    throw new PaymentActionFailedException("Невозможно вернуть оплату");
                }
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error(exc.ToString());
                throw new PaymentActionFailedException(exc.Message);
            }
        }

        public override void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Nothing is sent to the bank here. The decision rests only on the stored status that
            // Pay set after a PAID poll.
            SberbankData existData = Storage.GetSbpData(order.Id);
            PluginContext.Log.Info(JsonConvert.SerializeObject(existData));
            if (existData?.status == OrderStatusEnum.PAID)
            {
                PluginContext.Log.Info($"PaySilently PAID");
                return;
            }

            throw new PaymentActionFailedException("Order not paid");
        }

        public override void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("ReturnPaymentSilently");
            // Uses the interactive path with a null view manager. ReturnPayment never touches
            // viewManager, so this works without a UI.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }
    }
}
