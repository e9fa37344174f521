using System;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Extensions;
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using System.Threading;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Cooking.Courses;
using System.Runtime.Serialization.Json;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Diagnostic;
using Resto.Front.Api.Editors;
using System.IO.Ports;
using QRCoder;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Threading;
using Resto.Front.Api.Data.Devices;

namespace Resto.Front.Api.SberbankQrPlugin
{
    /// <summary>
    /// Plugin entry point: registers the payment system, bill and cash cheque hooks, external
    /// operations, and a polling timer that settles paid QR requests.
    /// </summary>
    [PluginLicenseModuleId(21040818)]
    public class SberbankQrPlugin : IFrontPlugin
    {
        /// <summary>
        /// Subscriptions are popped in reverse order of registration on Dispose.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        static SberbankPaymentProcessor paymentProcessor;

        /// <summary>
        /// Resolves the first active payment type bound to this processor on each access; null if
        /// the operations call returns null.
        /// </summary>
        public static IPaymentType PaymentType
        {
            get
            {
                var op = PluginContext.Operations.GetActivePaymentTypes(paymentProcessor);
                if (op == null)
                    return null;
                return op.FirstOrDefault();
            }
        }
        public void Dispose()
        {
            // Unsubscribing before stopping the UI dispatcher keeps notification handlers from
            // running against a shut-down dispatcher.
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();

            ShutdownUiDispatcher();
        }
        private Timer timer;
        public SberbankQrPlugin()
        {
            PluginContext.Log.Info("SberbankQrPlugin started...");

            subscriptions.Push(PluginContext.Notifications.SubscribeOnBillChequePrinting(BillCheque));
            // Each new cafe session drops all stored QR requests and persists the empty list.
            subscriptions.Push(PluginContext.Notifications.SubscribeOnCafeSessionOpening((a, b) =>
            {
                Storage.RemoveAllata();
                Storage.Save();
            }));
            subscriptions.Push(PluginContext.Notifications.SubscribeOnCashChequePrinting(CashCheque));

            // In fastfood mode no polling runs, so paid requests are never settled by this timer;
            // the cheque hooks also return early in that mode.
            if (!Properties.Settings.Default.fastfood)
                this.timer = new Timer(state_callback, null, TimeSpan.FromSeconds(0), Properties.Settings.Default.interval);

            // Forces TLS 1.2 process-wide for the bank HTTP calls.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "GetSbpPaymentUrl",
                (Guid orderId) =>
                {
                    PluginContext.Log.Info("GetSbpPaymentUrl");
                    System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                    sw.Start();
                    // Polls storage every 100 ms for up to 3 seconds, waiting for BillCheque on
                    // another path to store a NEW request for this order.
                    while (sw.Elapsed < TimeSpan.FromSeconds(3))
                    {
                        var item = Storage.GetData(orderId, OrderStatusEnum.NEW);

                        if (item == null)
                            Thread.Sleep(100);
                        else
                        {
                            PluginContext.Log.Info("GetSbpPaymentUrl: " + item?.response?.status.order_form_url);
                            return item?.response?.status.order_form_url;
                        }
                    }
                    PluginContext.Log.Info("GetSbpPaymentUrl exception");
                    // Callers get an exception, not an empty URL, when no NEW request appeared in
                    // time.
                    throw new Exception("NOT FOUND");
                }));

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "CancelSBPPayment",
                (string ctx) =>
                {
                    PluginContext.Log.Info("CancelSBPPayment");
                    // Only sets a static flag on the processor; the pending request itself is not
                    // touched here.
                    SberbankPaymentProcessor.cancel = true;
                    return "";
                }));

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "SmartGetSbpPaymentUrl",
                (Guid ctx) =>
                {
                    PluginContext.Log.Info("SmartGetSbpPaymentUrl");
                    // Generates a fresh QR request (cancelling any earlier one) before reading the
                    // stored URL.
                    BillCheque(ctx);
                    var item = Storage.GetData(ctx);
                    if (item != null)
                        return item?.response?.status.order_form_url;
                    throw new Exception("NOT FOUND");
                }));

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "GetSbpPrepaymentPaymentUrl",
                (string ctx) =>
                {
                    PluginContext.Log.Info("GetSbpPrepaymentPaymentUrl " + ctx);
                    var tmp = JsonConvert.DeserializeObject<GetSbpPrepaymentPaymentUrlRequest>(ctx);
                    // Puts the requested sum on the order as this plugin's payment before
                    // generating, so GetSum returns that sum and the QR is issued for it.
                    SetType(PaymentType, tmp.orderId, tmp.sum, tmp.sum, tmp.sum, PluginContext.Operations);
                    BillCheque(tmp.orderId);
                    var item = Storage.GetData(tmp.orderId);
                    if (item != null)
                    {
                        // Marks the stored request so the poller settles it as a prepayment
                        // instead of paying the whole order.
                        item.prepayment = true;
                        Storage.Save();
                        return item?.response?.status.order_form_url;
                    }
                    throw new Exception("NOT FOUND");
                }));

            paymentProcessor = new SberbankPaymentProcessor();
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor));
            Helper.Hide();
            InitializeUiDispatcher();
        }

        /// <summary>
        /// Cash cheque hook: if the order closes without this plugin's payment type, the
        /// outstanding QR request is cancelled and the display cleared.
        /// </summary>
        public CashCheque CashCheque(Guid orderId)
        {
            try
            {
                if (Properties.Settings.Default.fastfood)
                    return null;

                var order = PluginContext.Operations.GetOrderById(orderId);
                var state = Storage.GetData(orderId);
                if (order.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id) == null)
                    SberbankQr.CancelAndReturn(orderId);
                Helper.Hide();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Timer callback: walks NEW requests and moves each to CANCELED or PAID. Any exception is
        /// logged so the timer keeps running.
        /// </summary>
        private void state_callback(object s)
        {
            try
            {
                foreach (var item in Storage.GetData(OrderStatusEnum.NEW).Where(a => a.status == OrderStatusEnum.NEW))
                {
                    // A request with no bank order id can never be polled, so it is cancelled
                    // locally.
                    if (item.response == null || String.IsNullOrEmpty(item.response.status.order_id))
                    {
                        item.status = OrderStatusEnum.CANCELED;
                        Storage.Save();
                    }
                    else
                    {

                        var state = SberbankQr.GetState(item.response);
                        var order = PluginContext.Operations.TryGetOrderById(item.orderId);
                        // The order no longer exists, so the request is dropped without contacting
                        // the bank.
                        if (order == null)
                        {
                            item.status = OrderStatusEnum.CANCELED;
                            Storage.Save();
                        }
                        else if (order.Status == OrderStatus.Closed)
                            SberbankQr.CancelAndReturn(order.Id);
                        else if (state != null)
                            if (state.status?.order_state == "PAID")
                            {
                                try
                                {
                                    if (item.prepayment)
                                    {
                                        // Removes the existing item first, then re-adds it as an
                                        // external prepayment item, because an ordinary payment
                                        // item cannot be processed as a prepay.
                                        SetType(PaymentType, item.orderId, 0, 0, 0, PluginContext.Operations);
                                        SetType(PaymentType, item.orderId, item.sum, item.sum, item.sum, PluginContext.Operations, true);
                                        // Status is saved as PAID before the front operations, so
                                        // a failure below will not cause the same payment to be
                                        // applied twice on the next tick.
                                        item.status = OrderStatusEnum.PAID;
                                        item.auth_code = state.status.order_operation_params.FirstOrDefault()?.auth_code;
                                        item.operation_id = state.status.order_operation_params.FirstOrDefault()?.operation_id;
                                        Storage.Save();
                                        PluginContext.Log.Info("Process prepay");
                                        PluginContext.Operations.ProcessPrepay(
                                            PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"),
                                            PluginContext.Operations.GetOrderById(item.orderId),
                                            PluginContext.Operations.GetOrderById(item.orderId).Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id),
                                            null);
                                        PluginContext.Operations.AddNotificationMessage("Order " + order.Number.ToString() + " was paid", "Sberbank");
                                    }
                                    else
                                    {
                                        SetType(PaymentType, item.orderId, item.sum, item.sum, item.sum, PluginContext.Operations);
                                        item.status = OrderStatusEnum.PAID;
                                        item.auth_code = state.status.order_operation_params.FirstOrDefault()?.auth_code;
                                        item.operation_id = state.status.order_operation_params.FirstOrDefault()?.operation_id;
                                        Storage.Save();
                                        PluginContext.Operations.PayOrder(
                                            PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"),
                                            PluginContext.Operations.GetOrderById(item.orderId));
                                        PluginContext.Operations.AddNotificationMessage("Order " + order.Number.ToString() + " was paid", "Sberbank");
                                    }
                                }
                                catch (EntityAlreadyInUseException ex)
                                {
                                    PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты сбербанк QR необходимо выйти из режима заказа", "SberbankQR");
                                }
                                catch (Exception ex)
                                {
                                    PluginContext.Log.Error(ex.ToString());
                                }
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());

            }
        }
        /// <summary>
        /// Bill cheque hook: replaces any earlier request for the order, creates a QR for the
        /// unpaid amount, stores it, shows it on the customer display and optionally prints it.
        /// </summary>
        public BillCheque BillCheque(Guid orderId)
        {

            try
            {
                if (Properties.Settings.Default.fastfood)
                    return null;

                if (Storage.GetData(orderId) != null)
                    SberbankQr.CancelAndReturn(orderId);

                var order = PluginContext.Operations.GetOrderById(orderId);
                var sum = GetSum(order);
                // Nothing left to pay, so no QR is created and the bill prints unchanged.
                if (sum == 0)
                    return null;
                OrderResponse result;
                QrRequest request;
                result = SberbankQr.GenerateQR(orderId, out request, sum);
                if (result != null)
                {
                    XElement element = new XElement("doc");
                    XElement out1 = new XElement(Properties.Settings.Default.before_qr_size);
                    out1.Add(new XElement("center", Properties.Settings.Default.before_qr_text));
                    XElement out2 = new XElement(Properties.Settings.Default.after_qr_size);
                    out2.Add(new XElement("center", Properties.Settings.Default.after_qr_text));

                    element.Add(out1);

                    XElement qr = new XElement("qrcode", result.status.order_form_url);
                    qr.SetAttributeValue("size", Properties.Settings.Default.qrsize);
                    element.Add(qr);

                    element.Add(out2);
                    // Stored before display and printing, so the poller and GetSbpPaymentUrl can
                    // find it even if those steps fail.
                    Storage.AddData(new SberbankData() { orderId = orderId, response = result, sum = sum, request = request });
                    Storage.Save();

                    Helper.Show(result.status.order_form_url, sum);

                    if (Properties.Settings.Default.print_on_receipt_printer)
                    {
                        //Печать чека на принтер отчетов
                        PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), element);
                    }
                    if (Properties.Settings.Default.print_on_precheque)
                    {
                        PluginContext.Log.Info("Printing on precheque" + result.status.order_form_url);
                        //Печать чека непосредственно в самом квитанции
                        return new BillCheque() { AfterFooter = element };
                    }


                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());

            }
            return null;


        }
        /// <summary>
        /// Amount to request: if this plugin's payment is already on the order, its sum; otherwise
        /// the order total minus the other payments. Example: total 1000 with 300 cash gives 700.
        /// </summary>
        decimal GetSum(IOrder order)
        {
            decimal sum = order.ResultSum;
            foreach (var item in order.Payments)
            {
                if (item.Type.Id == PaymentType.Id)
                {
                    return item.Sum;
                }
                sum -= item.Sum;
            }

            return sum;
        }
        /// <summary>
        /// Sets this plugin's payment item to sum: 0 deletes an existing item, nonzero changes it,
        /// and a missing item is added (as an external prepayment when flagged). Changes on a
        /// missing item with sum 0 do nothing.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool prepayment = false)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            IEditSession session = operations.CreateEditSession();
            var item = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (item != null)
            {
                if (sum == 0)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", item.Type.Name);
                    session.DeletePaymentItem(item, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", item.Type.Name);
                    session.ChangePaymentItemSum(sum, min, max, item, order);
                }
                operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);
            }
            else
            {
                if (sum != 0)
                    if (prepayment)
                    {
                        PluginContext.Log.InfoFormat("add prepayment type {0}", type.Name);
                        session.AddExternalPaymentItem(sum, false, null, type, order);
                        operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);
                    }
                    else
                    {
                        PluginContext.Log.InfoFormat("add type {0}", type.Name);
                        session.AddPaymentItem(sum, null, type, order);
                        operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);
                    }
            }
        }



        private static void InitializeUiDispatcher()
        {
            // An existing WPF Application in the process is reused; only one may exist per
            // AppDomain.
            if (Application.Current != null)
                return;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // Explicit shutdown keeps the dispatcher alive with no windows open.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                // Blocks the constructor until the UI thread's Application has started.
                uiThreadStartedSignal.WaitOne();
            }
        }

        private static void ShutdownUiDispatcher()
        {
            // Throws if Application.Current is null.
            Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }
    }
}
