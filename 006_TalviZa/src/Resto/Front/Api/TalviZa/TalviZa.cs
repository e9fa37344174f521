/*
 * Plugin entry point. Construction opens the record storage, subscribes to bill-cancel, pre-bill
 * print and screen-change notifications, registers the payment processor, starts a polling timer
 * and makes sure a WPF Application exists. A pre-bill print issues a QR for the order's
 * outstanding sum and stores a record with fastfood false. The timer polls each such NEW record;
 * when the service reports state 6, it adds the payment item, marks the record PAID and closes the
 * order. Dispose releases the subscriptions in reverse order and shuts down a dispatcher only if
 * this plugin started it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Editors;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using Resto.Front.Api.Data.Screens;
using Newtonsoft.Json;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.TalviZa
{
    /// <summary>
    /// Storage and CurrentScreen are static, so AlronorPaymentProcessor reads them without holding
    /// an instance. Each run of the constructor replaces Storage.
    /// </summary>
    [PluginLicenseModuleId(21101818)]
    public class TalviZa : IFrontPlugin, IDisposable, System.IObserver<IScreen>
    {
        public static ListStorage<SbpData> Storage { get; set; }
        internal static string PluginName = "Alronor";

        /// <summary>
        /// Kept as a stack so Dispose releases in reverse order: the payment system registration
        /// first, then the screen, pre-bill and bill-cancel subscriptions.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        private System.Threading.Timer timer;
        private AlronorPaymentProcessor paymentProcessor;
        /// <summary>
        /// True only when InitializeUiDispatcher created the Application itself.
        /// ShutdownUiDispatcher relies on this flag.
        /// </summary>
        private static bool ownsUiDispatcher;

        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
            ShutdownUiDispatcher();
        }

        /// <summary>
        /// Holds the last screen from ScreenChanged. AlronorPaymentProcessor.CanPaySilently reads
        /// it.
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
        /// Looked up on every read. It is null when the front returns no list or no active type
        /// matches PluginName. GetSum and the timer read its Id.
        /// </summary>
        public static IPaymentType PaymentType
        {
            get
            {
                var types = PluginContext.Operations.GetActivePaymentTypes(PluginName);
                return types == null ? null : types.FirstOrDefault();
            }
        }

        public TalviZa()
        {
            Storage = new ListStorage<SbpData>("data.json");
            subscriptions = new Stack<IDisposable>();

            PluginContext.Log.Info("TalviZa started...");

            // When a bill is cancelled, the order's QR is cancelled with the service. The error
            // text is discarded.
            subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Subscribe(
            ctx =>
            {
                var message = "";
                SBP.CancelAndReturn(ctx.Item1.Id, out message);
            }));

            subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(BillCheque));
            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));

            // Created stopped, as its callback changes the field: it starts once the payment system
            // is registered, and due time zero then means the first poll runs immediately on a
            // thread-pool thread.
            timer = new Timer(new TimerCallback(state_callback), null, Timeout.InfiniteTimeSpan, Properties.Settings.Default.interval);

            paymentProcessor = new AlronorPaymentProcessor();
            // The registration handle goes on the stack, so Dispose unregisters the processor
            // before dropping the notification subscriptions.
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor, false, 0));
            timer.Change(TimeSpan.FromSeconds(0), Properties.Settings.Default.interval);

            Helper.Hide();

            // Runs last. It can block the constructor until a new UI thread has started.
            InitializeUiDispatcher();
        }

        /// <summary>
        /// Timer callback. The timer is parked for an hour while the callback works so ticks do not
        /// overlap, and finally re-arms the normal interval even after an exception. Only
        /// NEW pre-bill records (fastfood false) that hold a QR are checked.
        /// </summary>
        private void state_callback(object s)
        {
            try
            {
                timer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));
                // Only NEW records with a QR from the pre-bill path are checked. Records created
                // by Pay are settled inside Pay itself.
                var requests = Storage.GetAllData().Where(a => a.status == OrderStatusEnum.NEW && a.response != null && !a.fastfood).ToList();
                foreach (var item in requests)
                {
                    PluginContext.Log.Info("Check order " + JsonConvert.SerializeObject(item));
                    // A record whose stored state already reports failure is cancelled without
                    // querying the service.
                    if (item.state != null && !item.state.isSuccess)
                    {
                        item.status = OrderStatusEnum.CANCELED;
                        Storage.Save();
                        continue;
                    }
                    // When data is null, neither branch below applies, and the record stays NEW
                    // for the next tick.
                    var state = SBP.GetState(item.response);
                    var data = state.data;
                    var order = PluginContext.Operations.TryGetOrderById(item.orderId);
                    // The order check comes before the state check, so an order that is missing,
                    // closed or deleted is marked CANCELED even if the service reports state 6.
                    if (order == null || order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                    {
                        PluginContext.Log.Info("Cancel order");
                        item.status = OrderStatusEnum.CANCELED;
                        Storage.Save();
                        continue;
                    }
                    if (data != null && data.state == 6)
                    {
                        try
                        {
                            // Steps run in order: add the payment item, mark PAID and save, then
                            // close the order. If any step throws, the record goes back to NEW,
                            // so the next tick checks it again.
                            SetType(PaymentType, item.orderId, item.sum, item.sum, item.sum, PluginContext.Operations);
                            item.status = OrderStatusEnum.PAID;
                            item.state = state;
                            Storage.Save();
                            PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(item.orderId), true, PluginContext.Operations.AuthenticateByPin("<PIN>"));
                            PluginContext.Operations.AddNotificationMessage("Заказ " + order.Number.ToString() + " оплачен", "Alronor", null);
                        }
                        catch (EntityAlreadyInUseException)
                        {
                            // The front throws this while the order is open for editing. The
                            // warning tells the cashier to leave the order, and the next tick
                            // retries.
                            PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты необходимо выйти из режима заказа", "Alfa", null);
                            item.status = OrderStatusEnum.NEW;
                            Storage.Save();
                        }
                        catch (Exception exception)
                        {
                            PluginContext.Log.Error(exception.ToString());
                            item.status = OrderStatusEnum.NEW;
                            Storage.Save();
                        }
                    }
                    else if (data != null && data.state == 3)
                    {
                        // State 3 ends polling for this record. The reply is kept with the
                        // CANCELED status.
                        PluginContext.Log.Info("Выставляем статус CANCELED");
                        item.status = OrderStatusEnum.CANCELED;
                        item.state = state;
                        Storage.Save();
                    }
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
            finally
            {
                timer.Change(Properties.Settings.Default.interval, Properties.Settings.Default.interval);
            }
        }

        /// <summary>
        /// Pre-bill hook. Returns null when this plugin already recorded the order as PAID (or the
        /// service reported its QR paid while the timer retries closing the order) or when the sum
        /// is zero. Any earlier unpaid QR is cancelled first, so every pre-bill print
        /// issues a code for the current amount. Errors are logged and swallowed, and null is
        /// returned.
        /// </summary>
        public BillCheque BillCheque(Guid orderId)
        {
            try
            {
                PluginContext.Log.Info("BillCheque " + orderId.ToString());
                // When a record exists and is not paid, its QR is cancelled before a new one is
                // issued, whatever the cancel result.
                var data = Storage.GetData(orderId);
                if (data != null)
                {
                    if (data.status == OrderStatusEnum.PAID || (data.status == OrderStatusEnum.NEW && data.state?.data?.state == 6))
                    {
                        return null;
                    }
                    var message = "";
                    SBP.CancelAndReturn(orderId, out message);
                }
                var order = PluginContext.Operations.GetOrderById(orderId);
                // When the order already has an item of this type, that item's sum is used.
                // Otherwise the outstanding amount is used.
                var sum = GetSum(order);
                PluginContext.Log.Info("Sum is " + sum.ToString());
                if (sum == 0)
                {
                    return null;
                }
                var qr = SBP.GetQr(order, sum);
                if (qr != null)
                {
                    // The new record leaves fastfood at false, so the timer and the silent-payment
                    // path pick it up.
                    Storage.AddData(new SbpData() { orderId = orderId, response = qr, sum = sum });
                    Storage.Save();
                    data = Storage.GetData(orderId);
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
                    // Delivery orders get the printed QR but nothing on the helper display.
                    if (!(order is IDeliveryOrder))
                        Helper.Show(qr.qr, sum);
                    // The settings are checked in order. print_on_precheque puts the QR in the
                    // bill footer. Otherwise print_on_receipt_printer prints it separately on the
                    // report printer and then falls through to return null. With neither setting,
                    // nothing is printed.
                    if (Properties.Settings.Default.print_on_precheque)
                    {
                        PluginContext.Log.Info("Printing on precheque" + qr.qr);
                        return new BillCheque() { AfterFooter = doc };
                    }
                    else if (Properties.Settings.Default.print_on_receipt_printer)
                    {
                        PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), doc, false);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
            }
            // Reached after a separate print, after a null QR, or after a logged exception. In
            // each case the pre-bill is printed without extra footer.
            return null;
        }

        private decimal GetSum(IOrder order)
        {
            // Walks the payments in order. The first item of this plugin's type returns its own
            // sum at once; every other payment before it is subtracted. For example, ResultSum
            // 1000 with cash 300 and then this type at 500 gives 500. With only cash 300, it gives
            // 700.
            var total = order.ResultSum;
            foreach (var payment in order.Payments)
            {
                if (payment.Type.Id == TalviZa.PaymentType.Id)
                {
                    return payment.Sum;
                }
                total -= payment.Sum;
            }
            return total;
        }

        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool prepayment = false)
        {
            // The order is read through PluginContext.Operations, but the session is created and
            // submitted through the operations argument.
            var order = PluginContext.Operations.GetOrderById(orderId);
            var session = operations.CreateEditSession();
            var payment = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            // An existing item of the type is deleted when sum is 0 and otherwise changed to sum
            // within min..max. With no item and sum 0, nothing is submitted. Each branch submits
            // its own session, authenticated by PIN rather than as a cashier.
            if (payment != null)
            {
                if (sum == 0)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", payment.Type.Name);
                    session.DeletePaymentItem(payment, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", payment.Type.Name);
                    session.ChangePaymentItemSum(sum, min, max, payment, order);
                }
                operations.SubmitChanges(session, operations.AuthenticateByPin("<PIN>"));
            }
            else if (sum != 0)
            {
                // With prepayment set, the item is added as an external payment item. Otherwise it
                // is added as an ordinary payment item.
                if (prepayment)
                {
                    PluginContext.Log.InfoFormat("add prepayment type {0}", type.Name);
                    session.AddExternalPaymentItem(sum, false, null, null, type, order, null);
                    operations.SubmitChanges(session, operations.AuthenticateByPin("<PIN>"));
                }
                else
                {
                    PluginContext.Log.InfoFormat("add type {0}", type.Name);
                    session.AddPaymentItem(sum, null, type, order);
                    operations.SubmitChanges(session, operations.AuthenticateByPin("<PIN>"));
                }
            }
        }

        private static void InitializeUiDispatcher()
        {
            // If the host already runs a WPF Application, it is reused, and ownsUiDispatcher stays
            // false, so Dispose leaves it running.
            if (Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                // WPF needs an STA thread, and explicit shutdown keeps the Application alive with
                // no windows open. Pay and the helper display marshal onto this dispatcher.
                var uiThread = new Thread(() =>
                {
                    var app = new Application
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown
                    };

                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        // The handler removes itself after signalling. After that, the event is no
                        // longer referenced once the using block disposes it.
                        app.Startup -= startupHandler;
                    };

                    app.Startup += startupHandler;

                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // Blocks until Startup fires, so Application.Current is set before the constructor
                // returns.
                uiThreadStartedSignal.WaitOne();
                ownsUiDispatcher = true;
            }
        }

        private static void ShutdownUiDispatcher()
        {
            // Only the Application this plug-in started is shut down; the host's own is left alone.
            if (ownsUiDispatcher)
                Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }
    }
}
