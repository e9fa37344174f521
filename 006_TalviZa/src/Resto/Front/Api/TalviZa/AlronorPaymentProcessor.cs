/*
 * Implements the payment-processor contract for a QR-code payment type and shares its per-order
 * records with the plugin class through TalviZa.Storage. A record with fastfood false comes from
 * the pre-bill path and is settled in the background, so the front can take it without UI through
 * CanPaySilently, OnPaymentAdded and PaySilently. Otherwise Pay reuses or issues a QR, prints and
 * shows it, then polls SBP.GetState until the state is 6 or the static cancel flag is set, and
 * marks the record PAID. Returns are allowed only when the allowReturnPayments setting is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.TalviZa
{
    /// <summary>
    /// The TalviZa constructor creates and registers a single instance with the front, and the
    /// front then calls its members for orders that use this payment system.
    /// </summary>
    public class AlronorPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Must equal TalviZa.PluginName, because TalviZa.PaymentType finds the active payment
        /// types by that name.
        /// </summary>
        public string PaymentSystemKey => "Alronor";
        public string PaymentSystemName => "Alronor";

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            PluginContext.Log.Info("CanPaySilently");
            SbpData data = TalviZa.Storage.GetData(orderId.GetValueOrDefault());
#pragma warning disable SRV3002 // Alas Resto.Net.Payment.Integration does like this
            // CurrentScreen is set by TalviZa.OnNext from screen-change notifications. While the
            // order pay screen is open, the answer is false, so the cashier goes through the
            // interactive Pay path instead.
            if (TalviZa.CurrentScreen is IOrderPayScreen)
            {
                PluginContext.Log.Info("Return false");
                return false;
            }
#pragma warning restore SRV3002 // Alas Resto.Net.Payment.Integration does like this
            // Only pre-bill records qualify. Records created by Pay carry fastfood true, and an
            // order with no record also gets false.
            if (data != null && !data.fastfood)
            {
                return true;
            }

            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            // Cancels adding a payment when the order already has an item of this type, so an
            // order holds at most one such item.
            var alreadyAdded = order.Payments.Any(x => x.Type.Id == paymentTypeId);
            if (alreadyAdded)
                throw new PaymentActionCancelledException("Нельзя добавлять больше одной оплаты", false);
        }


        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Uses the same path as ReturnPaymentSilently: ReturnPayment with a null view manager,
            // so the allowReturnPayments check applies.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// For pre-bill records, this forces the new item's sum to the amount the QR was issued
        /// for, within 0..order.ResultSum. EntityModifiedException means the order changed
        /// meanwhile. Each one costs a 100 ms wait, with three attempts in total; the third is
        /// passed on.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    SbpData data = TalviZa.Storage.GetData(order.Id);
                    if (data != null && !data.fastfood)
                    {
                        // The order is fetched again by id so the change applies to its current
                        // state. The edit is authenticated with the PIN from settings, not as the
                        // cashier. Records created by Pay (fastfood true) leave the item sum as
                        // the front set it.
                        operationService.ChangePaymentItemSum(data.sum, 0, order.ResultSum, paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin(Properties.Settings.Default.default_pin));
                    }
                    break;
                }
                catch (EntityModifiedException) when (i < 2)
                {
                    System.Threading.Thread.Sleep(100);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Static, so every Pay call shares it. Pay clears it on entry. Once it is true, the poll
        /// loop exits and the final state query decides whether the payment succeeds.
        /// </summary>
        public static bool cancel { get; set; } = false;

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            cancel = false;
            WaitWindow wait_window = null;
            try
            {
                PluginContext.Log.Info("Pay order " + order.Id.ToString());
                QrResponse qr = null;
                SbpData data = TalviZa.Storage.GetData(order.Id);
                if (data != null)
                {
                    // A stored QR is reused only when it was issued for exactly this sum and is
                    // not CANCELED. For example, a pre-bill QR for 500 is reused by Pay for 500.
                    // Pay for 450 first cancels that QR and then issues a new one.
                    if (data.sum == sum && data.status != OrderStatusEnum.CANCELED)
                    {
                        qr = data.response;
                    }
                    else
                    {
                        PluginContext.Log.Info("Sum is changed, print receipt");
                        string error;
                        // If the cancel fails, the payment stops with the service's error text,
                        // and no second QR is issued while the first is still active.
                        if (SBP.CancelAndReturn(order.Id, out error))
                        {
                            qr = null;
                            data = null;
                        }
                        else
                        {
                            throw new PaymentActionFailedException(error);
                        }
                    }

                }
                if (qr == null)
                {
                    qr = SBP.GetQr(order, sum);
                    PluginContext.Log.Info("Qr: " + qr.qr);
                }

                if (qr != null)
                {
                    // Receipt markup: the before text, then the qrcode element at the configured
                    // size, then the after text. The elements wrapping each text take their names
                    // from the before_qr_size and after_qr_size settings.
                    var doc = new XElement("doc");
                    var before_qr_size = new XElement(Properties.Settings.Default.before_qr_size);
                    before_qr_size.Add(new XElement("center", Properties.Settings.Default.before_qr_text));
                    var after_qr_size = new XElement(Properties.Settings.Default.after_qr_size);
                    after_qr_size.Add(new XElement("center", Properties.Settings.Default.after_qr_text));
                    doc.Add(before_qr_size);
                    var qrcode = new XElement("qrcode", qr.qr);
                    qrcode.SetAttributeValue("size", Properties.Settings.Default.qrsize);
                    doc.Add(qrcode);
                    doc.Add(after_qr_size);
                    // A record created here is marked fastfood true, so the timer's pending query,
                    // CanPaySilently and OnPaymentAdded all skip it. A reused pre-bill record
                    // keeps its false flag.
                    if (data == null)
                    {
                        data = new SbpData() { orderId = order.Id, response = qr, sum = sum, fastfood = true };
                        TalviZa.Storage.AddData(data);
                    }
                    TalviZa.Storage.Save();
                    if (Properties.Settings.Default.print_on_receipt_printer)
                    {
                        PluginContext.Log.Info("Print receipt: " + Newtonsoft.Json.JsonConvert.SerializeObject(doc));
                        printer.Print(new ReceiptSlip() { Doc = doc });
                    }
                    // Helper.Hide in the finally block undoes this on every exit path.
                    Helper.Show(qr.qr, sum);
                    if (viewManager != null)
                    {
                        // The wait window is a WPF window, so it is created on the Application
                        // dispatcher. Invoke blocks until the window is shown. Without a view
                        // manager, no window is shown.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (wait_window != null)
                                wait_window.Close();
                            wait_window = new WaitWindow("Пожалуйста, подождите");
                            wait_window.Show();
                        });
                    }
                    StateResponse state = null;
                    // Each pass sleeps for the interval setting before it queries. A null response
                    // just waits for the next pass. State 6 breaks out. A response with isSuccess
                    // false ends the payment with the unescaped error description, or "ERROR" when
                    // none is given, with character 16 replaced by a space.
                    do
                    {
                        PluginContext.Log.Info("GetState");
                        System.Threading.Thread.Sleep(Properties.Settings.Default.interval);
                        state = SBP.GetState(data.response);
                        if (state != null)
                        {
                            if (state.data?.state == 6)
                            {
                                break;
                            }
                        }
                        if (state != null && !state.isSuccess)
                        {
                            throw new PaymentActionFailedException(System.Text.RegularExpressions.Regex.Unescape(state?.error?.description ?? "ERROR").Replace((char)16, ' '));
                        }
                    }
                    while (!AlronorPaymentProcessor.cancel);
                    if (!AlronorPaymentProcessor.cancel && viewManager != null)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window?.Close();
                        });
                    }
                    // The state is queried once more after the loop, so a payment that completes
                    // just as cancel is set still succeeds. Any state other than 6 fails with the
                    // "operation cancelled" message.
                    state = SBP.GetState(data.response);
                    if (state?.data?.state == 6)
                    {
                        // PaySilently and BillCheque later read the PAID status and the stored
                        // state.
                        data.status = OrderStatusEnum.PAID;
                        data.state = state;
                        TalviZa.Storage.Save();
                        PluginContext.Log.Info("AddOrderExternalData");
                    }
                    else
                    {
                        throw new PaymentActionFailedException("Операция отменена");
                    }
                }
                else
                {
                    throw new PaymentActionFailedException("Операция отменена");
                }
            }
            catch (PaymentActionCancelledException exception)
            {
                PluginContext.Log.Info(exception.ToString());
                throw;
            }
            catch (PaymentActionFailedException exception)
            {
                PluginContext.Log.Info(exception.ToString());
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged as an error and rethrown as
                // PaymentActionFailedException with only its message. Cancelled and failed
                // exceptions above keep their own type.
                PluginContext.Log.Error(exception.ToString());
                throw new PaymentActionFailedException(exception.Message);
            }
            finally
            {
                // Runs on every exit: it closes the wait window if one was created and hides the
                // helper display.
                if (viewManager != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.Close();
                    });
                }
                Helper.Hide();
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("PaySilently order " + order.Id.ToString() + " sum " + sum.ToString());
            SbpData data = TalviZa.Storage.GetData(order.Id);
            // Succeeds only for a record already marked PAID, by the timer or by Pay. Otherwise it
            // logs the record, which serializes as null when there is none, and fails.
            if (data?.status == OrderStatusEnum.PAID)
            {
                PluginContext.Log.Info("PaySilently PAID");
                return;
            }
            PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(data));
            throw new PaymentActionFailedException("Order not paid");
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // A null orderId makes .Value throw InvalidOperationException, which the general
                // catch logs and rethrows as PaymentActionFailedException.
                PluginContext.Log.Info("Return order " + orderId.Value.ToString());
                // The only condition checked is the allowReturnPayments setting.
                if (!Properties.Settings.Default.allowReturnPayments)
                {
                    throw new PaymentActionFailedException("Возврат по данному типу оплаты недоступен. Обратитесь к администратору");
                }
            }
            catch (PaymentActionFailedException exception)
            {
                PluginContext.Log.Info(exception.ToString());
                throw;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
                throw new PaymentActionFailedException(exception.Message);
            }
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Shares ReturnPayment's logic, passing no view manager.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }


        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }
    }
}
