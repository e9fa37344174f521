using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.DataMembers;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Quantity;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Linq;

namespace Resto.Front.Api.WebMoneyPlugin
{
    [PluginLicenseModuleId(21016318)]
    public class WebMoneyPlugin : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Read once at type load, so changing the setting takes effect only after a restart. It
        /// picks between two modes. When set, QR printing hangs off cash cheques and a polling
        /// timer. When clear, it hangs off bill cheques.
        /// </summary>
        public static bool use_fz54 = Properties.Settings.Default.fz_54;

        private readonly Stack<IDisposable> subscriptions;
        private static WebMoneyPaymentProcessorDeposit paymentSystem1;

        /// <summary>
        /// Looked up on every access. It yields null if the registered payment system has no active
        /// payment type, so callers reading .Id would throw in that case.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetActivePaymentTypes(paymentSystem1.PaymentSystemKey).FirstOrDefault();

        /// <summary>
        /// Subscriptions are popped in reverse order of registration, so later ones that depend on
        /// earlier ones are released first.
        /// </summary>
        public void Dispose()
        {
            ShutdownUiDispatcher();

            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }
        private object lock_obj = new object();
        public WebMoneyPlugin()
        {
            subscriptions = new Stack<IDisposable>();

            paymentSystem1 = new WebMoneyPaymentProcessorDeposit();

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

            PluginContext.Log.Info("WebMoneyPlugin Payment Type Initialization started.");

            try
            {
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentSystem1));
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                // Without a registered payment system no other subscription makes sense, so the
                // plugin shuts itself down and skips all further setup.
                PluginContext.Shutdown("Not inited");
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.WarnFormat("Payment system '{0}': '{1}' wasn't registered. Reason: {2}",
                    paymentSystem1.PaymentSystemKey, paymentSystem1.PaymentSystemName, ex.Message);
                PluginContext.Shutdown("Not inited");
                return;
            }
            PluginContext.Log.Info("UseFZ54: " + use_fz54.ToString());

            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
            subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Subscribe((ctx) =>
            {
                Storage.RejectData(ctx.Item1.Id);
            }));
            subscriptions.Push(paymentSystem1);
            // Bill-cheque QR printing and order-change tracking are mutually exclusive, chosen by
            // use_fz54.
            if (!use_fz54)
            subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(PrintQR));
            if (use_fz54)
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
            subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrinting));
            subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));

            subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe((x) =>
            {
                CheckWebMoneyPayment(x.Item1, x.Item3);
            }));

            if (use_fz54)
            {
                // Fires immediately, then every configured interval. The callback itself
                // reschedules the timer to avoid overlapping runs.
                timer = new Timer(state_callback, null, TimeSpan.FromSeconds(0), Properties.Settings.Default.interval);
            }

            InitializeUiDispatcher();
        }


        /// <summary>
        /// Polls every New invoice that has a QR. It cancels invoices whose order is gone or whose
        /// plugin payment no longer matches the invoiced sum, and tries to book payment for the
        /// rest.
        /// </summary>
        private void state_callback(object s)
        {
            lock (lock_obj)
            {
                try
                {
                    // Pushes the next tick an hour out while this pass runs, so a slow pass cannot
                    // start a second one. The finally block restores the normal interval.
                    timer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));
                    foreach (var data in Storage.GetAllData().Where(a => a.status == OrderStatusEnum.New && a.qr != null).ToList())
                    {
                        var order = PluginContext.Operations.TryGetOrderById(data.orderId);

                        if (order == null || order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                        {
                            PluginContext.Log.Info("Order was closed or deleted!");
                            // Marking the entry Rejected first means RejectData finds no New entry
                            // to act on.
                            data.status = OrderStatusEnum.Rejected;
                            Storage.RejectData(data.orderId);
                            continue;
                        }
                        PluginContext.Log.InfoFormat("Order {0} state is {1}", order.Id, order.Status);

                        try
                        {
                            PluginContext.Log.Info($"Sum was {data.sum} now is {order.ResultSum}");

                            // Cancels the invoice when the order has no plugin payment, or when
                            // its sum differs from the invoiced one. For example, an invoice of
                            // 500 against a payment now at 450 is cancelled.
                            if (order.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id) == null || order.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id)?.Sum != data.sum)
                            {
                                Storage.RejectData(data.orderId);
                                continue;
                            }
                            else
                            {
                                CheckWebMoneyPayment(order, PluginContext.Operations);
                            }

                        }
                        catch (Exception e)
                        {
                            PluginContext.Log.Error(e.ToString());
                            data.status = OrderStatusEnum.New;
                            continue;
                        }
                        finally
                        {
                            // Persists after each order, so a failure later in the loop keeps
                            // earlier changes.
                            Storage.Save();
                        }
                    }
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
                finally
                {
                    timer.Change(Properties.Settings.Default.interval, Properties.Settings.Default.interval);
                }
            }
        }

        /// <summary>
        /// In use_fz54 mode, prints the QR after the cash cheque while the order carries a plugin
        /// payment and is not closed. Otherwise it only tidies up stale invoices.
        /// </summary>
        public CashCheque CashChequePrinting(Guid orderId)
        {
            PluginContext.Log.Info("CashCheque " + orderId);
            var order = PluginContext.Operations.GetOrderById(orderId);
            if (use_fz54 && order.Payments.Any(x => (x.Type.Id == PaymentType.Id)) && order.Status != OrderStatus.Closed)
            {
                PluginContext.Log.Info("PrintQR");
                return new CashCheque()
                {
                    AfterCheque = PrintQR(orderId)?.AfterFooter
                };
            }
            else return CheckOrderAndReturn(orderId);
        }

        /// <summary>
        /// Cancels a pending invoice once the order no longer has a plugin payment. It always
        /// returns null, so nothing is added to the cheque.
        /// </summary>
        private static CashCheque CheckOrderAndReturn(Guid orderId)
        {
            try
            {
                if (Storage.GetData(orderId, OrderStatusEnum.New) != null)
                {
                    if (PluginContext.Operations.GetOrderById(orderId).Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id) == null)
                    {
                        Storage.RejectData(orderId);
                        Storage.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Asks the payment service whether the invoice was paid. If so, it adds a plugin payment
        /// item for the paid sum, unless one already exists. Changes are submitted under the PIN
        /// from default_pin.
        /// </summary>
        public void CheckWebMoneyPayment(IOrder order, IOperationService operations)
        {
            PluginContext.Log.InfoFormat("PaymentScreen for order {0}", order.Id);
            try
            {
                // Prefers the New entry. It falls back to a Paid one so an already paid invoice
                // can still be turned into a payment item.
                var data = Storage.GetData(order.Id, OrderStatusEnum.New) ?? Storage.GetData(order.Id, OrderStatusEnum.Paid);

                if (data != null && !string.IsNullOrEmpty(data.number))
                {
                    var sum = WebMoney.CheckPayment(order.Id, data.number);
                    if (sum > 0)
                    {
                        PluginContext.Log.Info("Order was paid");
                        if (order.Payments.Any(x => (x.Type.Id == PaymentType.Id)))
                        {
                            PluginContext.Log.InfoFormat("Already exist payment item");
                            return;
                        }

                        var session = operations.CreateEditSession();

                        var paymentType = PaymentType;
                        if (paymentType != null)
                        {
                            try
                            {
                                PluginContext.Log.InfoFormat("Add payment item");
                                var paymentItem = session.AddPaymentItem(
                                    sum,
                                    null,
                                    paymentType,
                                    order);
                                PluginContext.Log.InfoFormat("Add payment item done");
                                session.ChangePaymentItemSum(sum, sum, sum, paymentItem, order);

                                operations.SubmitChanges(session, operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                            }
                            catch (EntityAlreadyInUseException)
                            {
                                // The order is open for editing at a terminal, so the payment
                                // cannot be added now. The cashier is told to leave order mode.
                                PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты необходимо выйти из режима заказа", "WebMoney");
                            }
                            catch (Exception e)
                            {
                                PluginContext.Log.InfoFormat(e.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Issues a fresh invoice on each print. Any earlier New invoice for the order is cancelled
        /// first, so only the latest QR stays payable.
        /// </summary>
        public static BillCheque PrintQR(Guid order_id)
        {
            // Clears the customer display before anything else, even when nothing new is issued
            // afterwards.
            Helper.Hide();
            try
            {
                if (Properties.Settings.Default.IsFastfood) return null;

                PluginContext.Log.InfoFormat("Order id is {0}", order_id);
                var order = PluginContext.Operations.GetOrderById(order_id);

                Storage.RejectData(order_id);

                // Nothing is left to pay, so no invoice or QR is made.
                if (GetSum(order) == 0) return null;

                var result = new XElement("doc");
                result.Add(new XElement("center", Properties.Settings.Default.PrechequeText));

                // Invoice number is the minute timestamp followed by the order number. For
                // example, 05032024 1430 with order 17 gives "05032024143017", and the leading
                // zero is then trimmed to "5032024143017".
                var number = DateTime.Now.ToString("ddMMyyyyHHmm") + order.Number.ToString();
                number = number.TrimStart('0');

                var qrString = GenerateQrString(order.Id, order.ResultSum, number);

                PluginContext.Log.InfoFormat("QR string is {0}", qrString);

                result.Add(new XElement("qrcode", qrString));

                // Records the full ResultSum. The timer later compares it with the plugin payment
                // sum.
                Storage.AddData(new WebmoneyData()
                {
                    orderId = order_id,
                    status = OrderStatusEnum.New,
                    sum = order.ResultSum,
                    type = Properties.Settings.Default.PtypeDefault,
                    number = number,
                    qr = qrString
                });

                Storage.Save();
                // Delivery orders are never shown on the customer display.
                if (!use_fz54 && !(order is IDeliveryOrder))
                    Helper.Show(qrString, order.ResultSum);

                if (Properties.Settings.Default.print_on_slip)
                {
                    PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), result, false);
                }

                if (Properties.Settings.Default.print_on_precheque)
                {
                    return new BillCheque()
                    {
                        AfterFooter = result
                    };
                }

                return null;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns the plugin payment's sum if one exists. Otherwise it returns ResultSum minus the
        /// other payments. For example, 1000 with 300 in cash gives 700. Payments earlier in the
        /// list than the plugin one are not subtracted.
        /// </summary>
        private static decimal GetSum(IOrder order)
        {
            var returnSum = order.ResultSum;

            foreach (var p in order.Payments)
            {
                if (p.Type.Id == PaymentType.Id) return p.Sum;
                returnSum -= p.Sum;
            }
            return returnSum;
        }

        public static string GenerateQrString(Guid orderId, decimal sumD, string number)
        {
            return WebMoney.GetQrCode(orderId, sumD, Properties.Settings.Default.PtypeDefault, number);
        }

        /// <summary>
        /// Отслеживает текущую активную вкладку в RF.
        /// </summary>
        public static IScreen CurrentScreen { get; set; }

        private Timer timer;

        #region Plugin Api Context

        /// <summary>
        /// Starts a WPF Application on its own STA thread when the host has none. It blocks until
        /// Startup fires, so the dispatcher is ready before the constructor returns.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (System.Windows.Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the app alive without windows. It ends only through
                    // ShutdownUiDispatcher.
                    var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
                    System.Windows.StartupEventHandler startupHandler = null;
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

                uiThreadStartedSignal.WaitOne();
            }
        }

        /// <summary>
        /// Stops the dispatcher and waits for its thread to finish.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            dispatcher.InvokeShutdown();
            dispatcher.Thread.Join();
        }
        #endregion


        public void OnNext(IScreen value)
        {
            CurrentScreen = value;
        }

        public void OnError(Exception error) { }

        public void OnCompleted() { }

        /// <summary>
        /// Only closed or deleted orders are handled, to cancel invoices that no longer have a
        /// plugin payment.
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
