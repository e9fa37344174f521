/*
 * Payment processor for the cashier front end that takes payment through a QR code. Pay reuses the
 * order's stored record when its sum matches and it is not cancelled. Otherwise it requests a new
 * QR through Tinkoff.Init and Tinkoff.GetQr and stores it. It then prints or displays the QR and
 * polls Tinkoff.GetState once a second until the status is CONFIRMED or the cashier closes the
 * wait window, which sets the static Cancel flag. CanPaySilently allows silent payment only for
 * orders that have a stored record, and PaySilently skips orders already marked PAID. Returns and
 * emergency cancels go through Tinkoff.CancelAndReturn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.XmlModel;
using Newtonsoft.Json;
using System.Windows;
using QRCoder;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class TinkoffSbpPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so the host's proxy to it
        /// does not expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        public string PaymentSystemKey => "TinkoffSbp";

        public string PaymentSystemName => "TinkoffSbp";

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            PluginContext.Log.Info("CanPaySilently");
            // While the order pay screen is open, payment takes the interactive path. Otherwise a
            // silent payment is allowed when any record exists for the order, whatever its status.
            // A null orderId is looked up as Guid.Empty.
            if (TinkoffPlugin.CurrentScreen is IOrderPayScreen) return false;
            if (Storage.GetData(orderId.GetValueOrDefault()) != null)
            {
                PluginContext.Log.Info("TRUE");
                return true;
            }
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var existing = PluginContext.Operations.GetOrderById(orderId).Payments;
            // A second payment item of this same type on the order is rejected by throwing the
            // cancellation exception.
            if (existing.Any(x => x.Type.Id == paymentTypeId))
                throw new PaymentActionCancelledException("Нельзя добавлять больше одной оплаты");
        }

        public void Dispose()
        {
            
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Passes a null view manager, so an emergency cancel also goes through
            // Tinkoff.CancelAndReturn.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
             IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Sets the new item's sum to the stored record's sum if there is one, otherwise to the
            // order's ResultSum. For example, an order of 1500 with a record of 500 gives an item
            // of 500. There are up to three attempts, each with a freshly fetched order.
            // EntityModifiedException waits 100 ms before the next attempt, and after the third
            // failure the method returns without error. Other exceptions propagate.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    PluginContext.Log.Info("OnPaymentAdded");
                    var qr = Storage.GetData(order.Id);
                    if (qr == null)
                    {
                        PluginContext.Log.Info(paymentItem.Type.Name);
                        operationService.ChangePaymentItemSum(order.ResultSum, 0M, order.ResultSum, paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin(Properties.Settings.Default.default_pin));

                    } else
                    {
                        PluginContext.Log.Info(paymentItem.Type.Name);
                        operationService.ChangePaymentItemSum(qr.sum, 0M, order.ResultSum, paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin(Properties.Settings.Default.default_pin));
                    }
                    break;
                } catch (EntityModifiedException)
                {
                    Thread.Sleep(100);
                }
            }
            
            
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }
        /// <summary>
        /// Static, so it is shared by every instance and every Pay in progress. The wait window's
        /// Closing handler sets it, the polling loop reads it, and Pay resets it before opening the
        /// window.
        /// </summary>
        public static bool Cancel { get; set; }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("Pay order " + order.Id.ToString());
                var qr = Storage.GetData(order.Id);
                PluginContext.Log.Info(JsonConvert.SerializeObject(qr));
                GetQrResponse response = null;
                // The stored QR is reused only if the record is not CANCELED and its sum equals
                // this payment exactly. A record for 500 is not reused for 499.50, so that payment
                // gets a new QR. A PAID record with the same sum is reused as well.
                if (qr != null && qr.status != OrderStatusEnum.CANCELED && qr.sum == sum)
                {
                    response = qr.response;
                }
                if (response == null)
                {
                    PluginContext.Log.Info("Метод Pay создаем qr");
                    // Amount truncates toward zero, so a sum of 123.456 becomes 12345.
                    var init_response = Tinkoff.Init(new InitRequest { Amount = (int)(sum * 100), OrderId = order.Id.ToString(), Receipt = new Receipt { Items = TinkoffPlugin.GetItems(order, sum) } });

                    // Either failure leaves before anything is stored, and the outer catch
                    // rethrows the exception unchanged.
                    if (!init_response.Success) throw new PaymentActionFailedException("Ошибка при создании QR");
                    response = Tinkoff.GetQr(new GetQrRequest { PaymentId = init_response.PaymentId });
                    if (!response.Success) throw new PaymentActionFailedException("Ошибка при создании QR");
                }



                if (response != null)
                {
                    // A reused entry is kept as is; a new payment gets an entry of its own, with its
                    // sum and its slip still to print.
                    if (qr == null || qr.response != response)
                    {
                        qr = new TinkoffData
                        {
                            orderId = order.Id,
                            response = response,
                            sum = sum,
                            fastfood = true
                        };
                        Storage.AddData(qr);
                    }
                    
                    
                    // Saved before the wait, so a newly created QR record is on disk while polling
                    // runs.
                    Storage.Save();
                    // A paper slip is printed only when qr_display_type is 0, and only once per
                    // record. A later Pay that reuses this record skips the slip, while a new
                    // record starts with printed false.
                    if (!qr.printed && Properties.Settings.Default.qr_display_type == 0)
                    {
                        qr.printed = true;
                        // Slip markup: the text from settings centered inside f2, a pair of label
                        // and sum, and the QR payload from response.Data.
                        var doc = new System.Xml.Linq.XElement("doc", new object[]
                        {
                            new System.Xml.Linq.XElement("f2",
                            new System.Xml.Linq.XElement("center", Properties.Settings.Default.text)
                            ),
                            new System.Xml.Linq.XElement("pair", new object[]
                            {
                            "Сумма к оплате:",
                            sum
                            }),
                            new System.Xml.Linq.XElement("qrcode", response.Data)
                        });

                        PluginContext.Log.Info("Print receipt: " + JsonConvert.SerializeObject(doc));
                        printer.Print(new ReceiptSlip { Doc = doc});
                    }
                    WaitWindow wait_window = null;
                    // Reset before the window opens, so an earlier cancellation does not end this
                    // poll at once.
                    Cancel = false;
                    
                    
                    // Show logs its own errors and does not throw, so polling starts even if the
                    // display failed.
                    Helper.Show(response.Data, sum);

                    // WPF windows have to be created on the UI thread, so the window is built and
                    // shown through the dispatcher, and Invoke waits until that is done. Closing
                    // the window in any way sets Cancel.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (wait_window != null) wait_window.Close();
                        wait_window = new WaitWindow("Пожалуйста, подождите");
                        wait_window.Closing += (object o, System.ComponentModel.CancelEventArgs e) =>
                        {
                            Cancel = true;
                        };
                        wait_window.Show();
                    });


                    StateResponse state = null;
                    // There is no limit on attempts, and the first check comes after one second. A
                    // null state or any status other than CONFIRMED keeps the loop going until
                    // Cancel is set. An exception from GetState leaves the loop and reaches the
                    // general catch.
                    do
                    {

                        Thread.Sleep(1000);
                        state = Tinkoff.GetState(new StateRequest { PaymentId = response.PaymentId });
                        if (state != null && state.Status == "CONFIRMED")
                        {
                            break;
                        }
                        
                    } while (!Cancel);
                    // The window is closed here only if the cashier has not already closed it.
                    if (!Cancel)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (wait_window != null) wait_window.Close();
                        });
                    }
                    // Success depends on the last state, not on Cancel. If the cashier closes the
                    // window during a wait and the next poll reports CONFIRMED, the payment still
                    // succeeds.
                    if (state != null && state.Status == "CONFIRMED")
                    {
                        // Marking the record PAID and saving lets a later PaySilently for this
                        // order return at once.
                        qr.status = OrderStatusEnum.PAID;
                        qr.state = state;
                        Storage.Save();
                       
                        return;
                    } 
                    PluginContext.Log.Warn("Operation cancelled (status: " + state?.Status + ")");
                    // Any other ending is a cancellation. The record stays with status NEW and its
                    // QR, so a retry with the same sum reuses it.
                    throw new PaymentActionCancelledException("Операция отменена");
                }
                PluginContext.Log.Warn("Не найден qr");
                throw new PaymentActionCancelledException("Операция отменена");
            }
            catch(PaymentActionFailedException)
            {
                throw;
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message, false);
            } finally
            {
                // Runs on every exit, success or error, and clears whichever QR output is
                // configured.
                Helper.Hide();
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("PaySilently");
            var qr = Storage.GetData(order.Id);
            // Only the last record for the order is checked. Anything other than PAID runs the
            // full Pay with PluginContext.Operations and no view manager, and Pay still opens a
            // wait window through the application dispatcher.
            if (qr?.status == OrderStatusEnum.PAID) {
                PluginContext.Log.Info("PaySilently PAID");
                return;
            }

            Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, PluginContext.Operations, printer, null, context);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // A null orderId throws here, and the general catch rethrows it as
                // PaymentActionFailedException.
                PluginContext.Log.Info("Return order " + orderId.Value.ToString());
                // Only the order id and true are passed on; the sum and transactionId are not
                // used.
                Tinkoff.CancelAndReturn(orderId.Value, true);
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message, false);
            }
            
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
            
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context)
        {
            
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            
        }
    }
}
