/*
 * Lets the front end take payment by a WebMoney QR request and keeps a record of each request.
 * Storage holds those records in memory and saves the whole list to data.json in the plugin data
 * folder. WebMoneyPlugin registers the payment system and subscribes to front notifications.
 * PrintQR creates a request when a bill cheque prints, or in fz54 mode when a cash cheque prints.
 * It first rejects the order's older requests, then stores a New record, shows the code and prints
 * it. CheckWebMoneyPayment asks WebMoney whether the latest request was paid and, if so, adds one
 * payment item. It runs on the payment screen and, in fz54 mode, on a timer. A cancelled bill, a
 * closed or deleted order, or a request with no matching payment makes Storage reject or refund
 * the open requests.
 */
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Resto.Front.Api.WebMoneyPlugin;
using Resto.Front.Api.WebMoneyPlugin.Helpers;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;
using Resto.Front.Api.WebMoneyPlugin.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

namespace Resto.Front.Api.WebMoneyPlugin
{
    /// <summary>
    /// The static constructor loads data.json on first use. AddData and SetState only change
    /// memory, so callers must call Save afterwards to keep the change across restarts.
    /// </summary>
    public static class Storage
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(Storage));

        static Storage()
        {
            string path = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");

            // With no file yet, the list starts empty.
            if (!System.IO.File.Exists(path))
            {
                data = new List<WebmoneyData>();
            }
            else
            {
                data = Newtonsoft.Json.JsonConvert.DeserializeObject<List<WebmoneyData>>(System.IO.File.ReadAllText(path));
            }
        }

        private static List<WebmoneyData> data { get; set; }

        public static void AddData(WebmoneyData item)
        {
            data.Add(item);
        }

        /// <summary>
        /// Handles every New record of the order. If WebMoney.RejectPayment returns false, the
        /// record's sum is refunded instead. A failed refund is logged and the loop moves on to the
        /// next record. Record statuses are left as they are.
        /// </summary>
        public static void RejectData(Guid OrderId)
        {
            foreach (var item in data.Where(a => a.orderId == OrderId && a.status == OrderStatusEnum.New))
            {
                if (!WebMoney.RejectPayment(OrderId, item.number))
                {
                    try
                    {
                        WebMoney.ReturnPayment(OrderId, item.sum, item.number);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorOrder("Error on return payment", OrderId, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the whole file with the current list.
        /// </summary>
        public static void Save()
        {
            System.IO.File.WriteAllText(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json"), Newtonsoft.Json.JsonConvert.SerializeObject(data));
        }

        /// <summary>
        /// LastOrDefault returns the most recently added match. If an order's bill was printed
        /// twice, this yields the second request.
        /// </summary>
        internal static WebmoneyData GetData(Guid OrderId, OrderStatusEnum status)
        {
            return data.LastOrDefault(a => a.orderId == OrderId && a.status == status);
        }

        internal static WebmoneyData GetData(Guid OrderId)
        {
            return data.LastOrDefault(a => a.orderId == OrderId);
        }

        internal static List<WebmoneyData> GetData(OrderStatusEnum status)
        {
            return data.Where(a => a.status == status).ToList();
        }

        internal static void RemoveAllData()
        {
            data = new List<WebmoneyData>();
        }

        /// <summary>
        /// Unlike the other mutators, this one saves at once.
        /// </summary>
        internal static void RemoveData(Guid OrderId)
        {
            data.RemoveAll(a => a.orderId == OrderId);
            Save();
        }

        /// <summary>
        /// Only the last record with that number is updated. An unknown number is ignored.
        /// </summary>
        internal static void SetState(string number, OrderStatusEnum status)
        {
            if (data.LastOrDefault(a => a.number == number) != null)
            {
                data.LastOrDefault(a => a.number == number).status = status;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy. Status changes made to its items are what Save later
        /// writes.
        /// </summary>
        internal static List<WebmoneyData> GetAllData()
        {
            return data;
        }
    }

    /// <summary>
    /// One QR payment request for an order, as stored in data.json.
    /// </summary>
    public class WebmoneyData
    {
        /// <summary>
        /// Id of the order
        /// </summary>
        public Guid orderId { get; set; }

        public OrderStatusEnum status { get; set; }

        /// <summary>
        /// Set from the PtypeDefault setting when the request is created.
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// Payment sum
        /// </summary>
        public decimal sum { get; set; }

        /// <summary>
        /// Request number built by PrintQR from a timestamp and the order number. It identifies the
        /// request in the WebMoney calls and in SetState.
        /// </summary>
        public string number { get; set; }

        /// <summary>
        /// Payment Qr Code
        /// </summary>
        public string qr { get; set; }
    }

    /// <summary>
    /// Front plugin that wires the QR payment flow into the front's notifications. It watches the
    /// screen and, in fz54 mode, order changes.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class WebMoneyPlugin : IFrontPlugin, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Everything here is disposed in reverse order of subscription by Dispose.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        private static readonly PluginLogger _logger = new PluginLogger(nameof(WebMoneyPlugin));
        /// <summary>
        /// Read once at type initialization. When true, the QR goes on cash cheques, order closing
        /// is watched and a polling timer runs. When false, the QR goes on bill cheques.
        /// </summary>
        public static bool use_fz54 = Settings.Default.fz_54;
        /// <summary>
        /// Static because PaymentType and the static print methods need its PaymentSystemKey. It is
        /// assigned in the constructor before anything uses it.
        /// </summary>
        private static WebMoneyPaymentProcessorDeposit paymentSystem;
        private System.Threading.Timer timer;
        /// <summary>
        /// Set when InitializeUiDispatcher started the WPF Application, the only one Dispose may shut down.
        /// </summary>
        private static bool ownsUiDispatcher;

        /// <summary>
        /// Looked up on every access. It is the first active payment type for this system's key, or
        /// null if there is none.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetActivePaymentTypes(paymentSystem.PaymentSystemKey).FirstOrDefault();

        /// <summary>
        /// Stops the UI dispatcher thread first, then unsubscribes, newest subscription first.
        /// </summary>
        public void Dispose()
        {
            ShutdownUiDispatcher();
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }
        /// <summary>
        /// Makes sure only one state_callback pass runs at a time.
        /// </summary>
        object lock_obj = new object();
        public WebMoneyPlugin()
        {
            subscriptions = new Stack<IDisposable>();
            paymentSystem = new WebMoneyPaymentProcessorDeposit();
            // Chains a handler onto any existing callback instead of replacing it. With a
            // multicast delegate, only the last handler's return value counts.
            var cb = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(cb, new RemoteCertificateValidationCallback(delegate (
                    object message,
                    X509Certificate cer,
                    X509Chain chain,
                    SslPolicyErrors error)
            {

            return error == SslPolicyErrors.None;
            }));
            LogSettings();
            _logger.Info("WebMoneyPlugin Payment Type Initialization started.");
            // Registration must succeed before anything else. On a license or registration error
            // the plugin shuts down and returns early, with no subscriptions, timer or UI thread.
            try
            {
                subscriptions.Push(
                    PluginContext.Operations.RegisterPaymentSystem(paymentSystem)
                );
            }
            catch (LicenseRestrictionException ex)
            {
                _logger.Warn(ex.Message, ex);
                PluginContext.Shutdown("Not inited");
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                _logger.Warn("Payment system '" + paymentSystem.PaymentSystemKey + "': '" + paymentSystem.PaymentSystemName + "' wasn't registered. Reason: " + ex.Message, ex);
                PluginContext.Shutdown("Not inited");
                return;
            }

            _logger.Info($"UseFZ54: {use_fz54}");

            subscriptions.Push(
                PluginContext.Notifications.ScreenChanged.Subscribe(this)
            );

            // A cancelled bill invalidates its QR, so the order's open requests are rejected or
            // refunded.
            subscriptions.Push(
                PluginContext.Notifications.OrderBillCancelled.Subscribe(ctx =>
                {
                    Storage.RejectData(ctx.Item1.Id);
                })
            );

            // The payment processor is disposed together with the subscriptions.
            subscriptions.Push(paymentSystem);
            if (!use_fz54)
            {
                subscriptions.Push(
                    PluginContext.Notifications.BillChequePrinting.Subscribe(new Func<Guid, BillCheque>(WebMoneyPlugin.PrintQR))
                );
            }

            if (use_fz54)
            {
                // In fz54 mode, a close or delete of an order is caught here so leftover unpaid
                // requests are rejected.
                subscriptions.Push(
                    PluginContext.Notifications.OrderChanged.Subscribe(this)
                );
            }

            subscriptions.Push(
                PluginContext.Notifications.CashChequePrinting.Subscribe(new Func<Guid, CashCheque>(CashChequePrinting))
            );

            subscriptions.Push(
                PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor())
            );

            // Opening the payment screen checks whether the latest request was already paid, so
            // the payment appears before the cashier picks a method.
            subscriptions.Push(
                PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe((x) =>
                {
                    CheckWebMoneyPayment(x.Item1, x.Item3);
                })
            );

            if (use_fz54)
            {
                // Started once the field holds it (state_callback uses it), then fires at once and
                // every interval from settings.
                timer = new System.Threading.Timer(state_callback, null, Timeout.InfiniteTimeSpan, Settings.Default.interval);
                timer.Change(TimeSpan.FromSeconds(0), Settings.Default.interval);
            }

            // Runs last, so a WPF Application exists for anything that needs Application.Current.
            InitializeUiDispatcher();
        }

        /// <summary>
        /// The secret key and PIN are logged only as "&lt;not set&gt;" or "&lt;hidden&gt;", never
        /// as values.
        /// </summary>
        private void LogSettings()
        {
            try
            {
                _logger.Info($"Current settings: " +
                    $"agent_id = {Settings.Default.agent_id}, " +
                    $"wmid = {Settings.Default.wmid}, " +
                    $"pos_id = {Settings.Default.pos_id}, " +
                    $"server = {Settings.Default.server}, " +
                    $"{nameof(Settings.Default.IsFastfood)} = {Settings.Default.IsFastfood}, " +
                    $"{nameof(Settings.Default.fz_54)} = {Settings.Default.fz_54}, " +
                    $"PtypeDefault = {Settings.Default.PtypeDefault}, " +
                    $"SecretKey = {(string.IsNullOrWhiteSpace(SettingsSecretWrapper.SecretKey) ? "<not set>" : "<hidden>")}, " +
                    $"default_pin = {(string.IsNullOrWhiteSpace(SettingsSecretWrapper.Pin) ? "<not set>" : "<hidden>")}");
            }
            catch (Exception ex)
            {
                _logger.Error("Error on log settings", ex);
            }
        }

        /// <summary>
        /// Polls the open requests in fz54 mode. The timer is first pushed out to one hour so it
        /// does not fire again during a slow pass. The finally block restores the normal interval.
        /// </summary>
        void state_callback(object s)
        {
            lock (lock_obj)
            {
                try
                {
                    timer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));
                    // ToList takes a snapshot, so records added while the loop runs are not
                    // enumerated.
                    foreach (var item in Storage.GetAllData().Where(a => a.status == OrderStatusEnum.New && a.qr != null).ToList())
                    {
                        var order = PluginContext.Operations.TryGetOrderById(item.orderId);
                        // An order that is gone, closed or deleted is not polled again: its open
                        // requests are rejected or refunded, and Rejected excludes the record from
                        // later passes even if that failed.
                        if (order == null || order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                        {
                            _logger.InfoOrder("Order was closed or deleted!", item.orderId);
                            Storage.RejectData(item.orderId);
                            if (item.status == OrderStatusEnum.New)
                                item.status = OrderStatusEnum.Rejected;
                            continue;
                        }

                        _logger.InfoOrder($"Order state is {order.Status}", order);
                        try
                        {
                            _logger.InfoOrder($"Sum was {item.sum} now is {order.ResultSum}", order);
                            if (order == null || ((order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted) && (order.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id) == null || (order.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id)?.Sum ?? 0) != item.sum)))
                            {
                                Storage.RejectData(item.orderId);
                                continue;
                            }

                            // Adds the WebMoney payment to the order if the request has been paid.
                            CheckWebMoneyPayment(order, PluginContext.Operations);
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorOrder("Error on checking payments", item.orderId, ex);
                            // Puts the record back to New so the next pass retries it.
                            item.status = OrderStatusEnum.New;
                        }
                        finally
                        {
                            // Saved after each record so status changes survive a crash partway
                            // through the pass.
                            Storage.Save();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Error on state callback", ex);
                }
                finally
                {
                    timer.Change(Settings.Default.interval, Settings.Default.interval);
                }
            }
        }

        /// <summary>
        /// In fz54 mode, an open order that already has this payment type gets a fresh QR. The QR
        /// is the PrintQR footer placed after the cash cheque, and it is null if PrintQR produced
        /// nothing. Every other case goes to CheckOrderAndReturn, which leaves the cheque
        /// unchanged.
        /// </summary>
        public CashCheque CashChequePrinting(Guid orderId)
        {
            _logger.InfoOrder("CashCheque", orderId);
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order == null)
            {
                _logger.WarnOrder("Order not found", orderId);
                return null;
            }

            if (use_fz54)
            {
                if (order.Payments.Any(x => x.Type.Id == PaymentType.Id) && order.Status != OrderStatus.Closed)
                {
                    _logger.Info("PrintQR");
                    return new CashCheque
                    {
                        AfterCheque = PrintQR(orderId)?.AfterFooter
                    };
                }
            }

            return CheckOrderAndReturn(orderId);
        }

        /// <summary>
        /// If an open request exists but the order carries no payment of this type, the request is
        /// rejected or refunded and the change is saved. It always returns null, so the cheque
        /// prints without additions. Errors are logged only.
        /// </summary>
        private static CashCheque CheckOrderAndReturn(Guid orderId)
        {
            try
            {
                if (Storage.GetData(orderId, OrderStatusEnum.New) != null && PluginContext.Operations.GetOrderById(orderId).Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id) == null)
                {
                    Storage.RejectData(orderId);
                    Storage.Save();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on check order and return", ex);
            }

            return null;
        }

        /// <summary>
        /// Prefers the latest New record and falls back to the latest Paid one. A positive amount
        /// from WebMoney.CheckPayment means the request was paid. That amount becomes a payment
        /// item of the plugin's type, submitted under the configured PIN.
        /// </summary>
        public void CheckWebMoneyPayment(IOrder order, IOperationService operations)
        {
            _logger.InfoOrder("PaymentScreen", order);
            try
            {
                WebmoneyData data = Storage.GetData(order.Id, OrderStatusEnum.New) ?? Storage.GetData(order.Id, OrderStatusEnum.Paid);
                if (data != null && !string.IsNullOrEmpty(data.number))
                {
                    var paidSum = WebMoney.CheckPayment(order.Id, data.number, null, null);
                    if (paidSum > decimal.Zero)
                    {
                        _logger.InfoOrder("Order was paid", order);
                        // The timer and the payment screen can both reach this point. Returning
                        // when a payment of this type already exists keeps the same request from
                        // being added twice.
                        if (order.Payments.Any(x => x.Type.Id == PaymentType.Id))
                        {
                            _logger.InfoOrder("Already exist payment item", order);
                            return;
                        }

                        var editSession = operations.CreateEditSession();
                        IPaymentType paymentType = PaymentType;

                        if (paymentType != null)
                        {
                            try
                            {
                                _logger.InfoOrder("Add payment item", order);
                                IPaymentItemStub newPaymentItemStub = editSession.AddPaymentItem(paidSum, null, paymentType, order, null);
                                _logger.InfoOrder("Add payment item done", order);
                                // Sets the new item's sum fields to the paid amount before
                                // submitting the edit session.
                                editSession.ChangePaymentItemSum(paidSum,
                                    paidSum,
                                    paidSum,
                                    newPaymentItemStub,
                                    order);

                                operations.SubmitChanges(editSession, operations.AuthenticateByPin(SettingsSecretWrapper.Pin));
                            }
                            catch (EntityAlreadyInUseException)
                            {
                                // The order is open in another session, so the cashier is warned
                                // to leave order mode before the payment can be added.
                                PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты необходимо выйти из режима заказа", "WebMoney");
                            }
                            catch (Exception ex)
                            {
                                _logger.ErrorOrder("Error on add payment item", order, ex);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on check WebMoney payment", order, ex);

            }
        }

        /// <summary>
        /// Hides the display first, even when fast-food mode then returns null. Any earlier open
        /// requests for the order are rejected, so only the newest code can be paid. If GetSum
        /// reports nothing left to pay, no request is created.
        /// </summary>
        public static BillCheque PrintQR(Guid order_id)
        {
            Helper.Hide();
            try
            {
                if (Settings.Default.IsFastfood)
                {
                    return null;
                }

                _logger.InfoOrder("Print QR", order_id);
                IOrder order = PluginContext.Operations.GetOrderById(order_id);

                Storage.RejectData(order_id);

                decimal sum = GetSum(order);
                if (sum == 0)
                {
                    return null;
                }

                XElement doc = new XElement("doc");

                doc.Add(new XElement("center", Settings.Default.PrechequeText));

                // The number is the timestamp in ddMMyyyyHHmm form followed by the order number,
                // with leading zeros trimmed. On the 5th day of a month, "05…" becomes "5…".
                string number = DateTime.Now.ToString("ddMMyyyyHHmm") + order.Number.ToString();
                number = number.TrimStart(new char[] { '0' });
                // The QR is built for the GetSum result, what is left to pay.
                var qrString = GenerateQrString(order.Id, sum, number);
                _logger.InfoOrder($"QR string is {qrString}", order);
                doc.Add(new XElement("qrcode", qrString));

                Storage.AddData(new WebmoneyData()
                {
                    orderId = order_id,
                    status = OrderStatusEnum.New,
                    sum = sum,
                    type = Settings.Default.PtypeDefault,
                    number = number,
                    qr = qrString
                });

                // Saved before display and printing, so the request survives if those steps fail.
                Storage.Save();

                // The display shows the code only in non-fz54 mode and never for delivery orders.
                if (!use_fz54 && !(order is IDeliveryOrder))
                {
                    Helper.Show(qrString, sum);
                }

                // Slip printing and pre-bill footer printing are independent, so both can happen
                // for one QR.
                if (Settings.Default.print_on_slip)
                {
                    PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), doc, false);
                }

                if (Settings.Default.print_on_precheque)
                {
                    return new BillCheque()
                    {
                        AfterFooter = doc
                    };
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on print QR", ex);
                return null;
            }
        }

        /// <summary>
        /// Starts from ResultSum and subtracts payments in order. If a payment of the plugin's type
        /// appears, its sum is returned at once. With ResultSum 1000 and a cash payment of 300, the
        /// result is 700. With cash 300 followed by a WebMoney payment of 500, the result is 500.
        /// </summary>
        private static decimal GetSum(IOrder order)
        {
            decimal rest = order.ResultSum;
            foreach (IPaymentItem paymentItem in order.Payments)
            {
                if (paymentItem.Type.Id == WebMoneyPlugin.PaymentType.Id)
                {
                    return paymentItem.Sum;
                }
                rest -= paymentItem.Sum;
            }
            return rest;
        }

        /// <summary>
        /// Uses the PtypeDefault setting as the payment type for the code.
        /// </summary>
        public static string GenerateQrString(Guid orderId, decimal sum, string number)
        {
            return WebMoney.GetQrCode(orderId, sum, Resto.Front.Api.WebMoneyPlugin.Properties.Settings.Default.PtypeDefault, number);
        }

        /// <summary>
        /// If the host already has a WPF Application, it is used as is. Otherwise an STA thread
        /// runs a new Application that only stops on explicit shutdown. The caller blocks until its
        /// Startup event fires, so Application.Current is set on return. The handler removes itself
        /// after signalling.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    var app = new Application
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown
                    };
                    StartupEventHandler startupHandler = null;
                    startupHandler = new StartupEventHandler((s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    });
                    app.Startup += startupHandler;
                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                uiThreadStartedSignal.WaitOne();
                ownsUiDispatcher = true;
            }
        }

        /// <summary>
        /// Stops the dispatcher of the Application that InitializeUiDispatcher started, if it
        /// started one, and waits for its thread to end.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            if (!ownsUiDispatcher)
                return;
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }

        /// <summary>
        /// Updated from the ScreenChanged subscription.
        /// </summary>
        public static IScreen CurrentScreen { get; set; }

        public void OnNext(IScreen value)
        {
            CurrentScreen = value;
        }

        public void OnError(Exception error)
        {

        }

        public void OnCompleted()
        {

        }

        /// <summary>
        /// Received only in fz54 mode. Only updates that leave the order Closed or Deleted lead to
        /// rejecting its unpaid requests.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            if (value.EventType == EntityEventType.Updated)
            {
                if (value.Entity.Status == OrderStatus.Closed || value.Entity.Status == OrderStatus.Deleted)
                {
                    CheckOrderAndReturn(value.Entity.Id);
                }
            }
        }
    }
}
