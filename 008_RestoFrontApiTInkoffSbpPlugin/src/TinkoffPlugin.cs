/*
 * Offers QR payments for front-office orders through the `Tinkoff` class. BillCheque works out the
 * amount still to pay on an order, requests a payment and its QR code, keeps the result in
 * `Storage`, and then shows or prints the QR. A timer polls `Storage` entries in NEW status for
 * their remote state. On CONFIRMED it puts this plug-in's payment type on the order and either
 * pays the order or processes it as a prepayment. The constructor wires everything up:
 * notification hooks chosen by the fz_54 setting, cheque hooks, external operations that hand QR
 * data to other callers, and the payment processor. It then starts the timer and a WPF dispatcher
 * if the host has none; every registration goes onto a stack that Dispose unwinds in reverse
 * order.
 */
using System;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Quote;
using System.Xml.Linq;
using System.Diagnostics;
using System.Net;
using System.Reactive.Linq;
using System.Windows;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using System.Runtime.InteropServices;
using System.Reactive;
using Newtonsoft.Json;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    [PluginLicenseModuleId(21041718)]
    public class TinkoffPlugin : IFrontPlugin, IDisposable, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<IScreen>
    {

        /// <summary>
        /// Each registration made in the constructor is pushed here, so Dispose releases them
        /// last-in first-out: the payment system is released first and the bill or order hook last.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        /// <summary>
        /// Serializes BillCheque, which can be entered at the same time from cheque notifications
        /// and from the external operations. Each call reads and rewrites the same `Storage` entry
        /// for an order.
        /// </summary>
        private Object lock_object = new Object();
        /// <summary>
        /// Polling timer. state_callback parks it for an hour while it works and re-arms it to the
        /// configured interval in its finally block, so two polls never run at once.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Read from settings once, when the type loads. When true, the plug-in listens to order
        /// changes and attaches the QR to the cash cheque. When false, it hooks bill cheque
        /// printing instead.
        /// </summary>
        public static bool use_fz54 = Properties.Settings.Default.fz_54;
        /// <summary>
        /// Assigned in the constructor before the timer is started; PaymentType dereferences it, so
        /// PaymentType cannot be read before that point.
        /// </summary>
        private static TinkoffSbpPaymentProcessor paymentProcessor;
        /// <summary>
        /// Set only when InitializeUiDispatcher created its own Application, so shutdown never
        /// touches an Application the host started.
        /// </summary>
        private static bool ownsUiDispatcher;


        /// <summary>
        /// Looked up again on every access among the payment types active for the processor's key.
        /// It yields null when none is active, but GetSum, SetType and state_callback use its Id
        /// without a null check.
        /// </summary>
        public static IPaymentType PaymentType
        {
            get
            {
                return PluginContext.Operations.GetActivePaymentTypes(paymentProcessor.PaymentSystemKey)?.FirstOrDefault();
            }
        }

        /// <summary>
        /// Pops and disposes every registration first, so no notification or timer-driven payment
        /// work is re-entered while the UI dispatcher is being shut down.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
            ShutdownUiDispatcher();
        }

        public TinkoffPlugin()
        { 
            // Sets TLS 1.2 process-wide for ServicePointManager-based HTTP calls; the same setting
            // is applied again just before the payment processor is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            subscriptions = new Stack<IDisposable>();
            PluginContext.Log.Info($"TinkoffPlugin started...");
            PluginContext.Log.Info($"UseFZ54: {use_fz54}");
            {
                // Exactly one of these two hooks is active, chosen by use_fz54: the bill cheque
                // hook when false, order change notifications when true.
                if (!use_fz54)
                    subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe((x) => BillCheque(x)));
                if (use_fz54)
                    subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));

                // When a bill is cancelled, the order's payment is handed to
                // Tinkoff.CancelAndReturn with false as the second argument, whatever the fz_54
                // mode.
                subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Subscribe((ctx) => { Tinkoff.CancelAndReturn(ctx.order.Id, false); }));

                subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));


                // Opening a cafe session wipes and persists all stored entries, so QR payments
                // from an earlier session are neither polled nor reused by BillCheque.
                subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(x =>
                {
                    Storage.RemoveAllData();
                    Storage.Save();

                }));
                subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe((x) => CashCheque(x)));
                subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));
                // Created stopped, as its callback changes the field and reads PaymentType: it starts
                // once the payment system is registered (below), then the first poll runs right away
                // and repeats at the configured interval.
                timer = new System.Threading.Timer(state_callback, null
                    , Timeout.InfiniteTimeSpan, Properties.Settings.Default.interval);

                // Waits for an entry that another path (usually BillCheque) stores, checking about
                // every 100 ms. A PAID entry is preferred, then a NEW one. If an entry appears
                // after 1.2 s, it is returned on roughly the thirteenth pass. After 3 s with
                // nothing found, it throws.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "GetSbpPaymentUrl", (context) =>
                {
                    PluginContext.Log.Info($"GetSbpPaymentUrl");
                    var sw = new Stopwatch();
                    sw.Start();
                    var id = context.orderId;
                    while (true)
                    {
                        var data = Storage.GetData(context.orderId, OrderStatusEnum.PAID);

                        if (data != null)
                        {
                            return data.response?.Data;
                        }
                        data = Storage.GetData(id, OrderStatusEnum.NEW);
                        if (data == null)
                        {
                            Thread.Sleep(100);
                        }
                        else
                        {
                            PluginContext.Log.Info($"GetSbpPaymentUrl: {data?.response?.Data}");
                            return data.response?.Data;
                        }
                        // The timeout is only checked after a pass that found neither a PAID nor a
                        // NEW entry, right after its 100 ms sleep.
                        if (sw.Elapsed>=TimeSpan.FromSeconds(3))
                        {
                            PluginContext.Log.Info($"GetSbpPaymentUrl exception");
                            throw new Exception("NOT FOUND");
                        }
                    }
                        
                }));
                // Only raises the static Cancel flag on the payment processor class and returns an
                // empty string. Whatever reads that flag decides what is actually cancelled.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "CancelSBPPayment", (ctx) =>
                {
                    PluginContext.Log.Info($"CancelSBPPayment");
                    TinkoffSbpPaymentProcessor.Cancel = true;

                    return "";
                }));
                // Unlike GetSbpPaymentUrl, this does not wait: if no PAID entry exists, it runs
                // BillCheque synchronously to create or reuse the QR. BillCheque stores nothing
                // when the sum is 0 or a request fails, so those cases end in "NOT FOUND".
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "SmartGetSbpPaymentUrl", (context) =>
                {
                    PluginContext.Log.Info($"SmartGetSbpPaymentUrl");
                    var id = context.orderId;
                    var paid_data = Storage.GetData(id, OrderStatusEnum.PAID);
                    if (paid_data != null)
                    {
                        return paid_data.response?.Data;
                    }
                    BillCheque(id);
                    var data = Storage.GetData(id, OrderStatusEnum.NEW);
                    if (data != null)
                    {
                        return data.response?.Data;
                    }
                    throw new Exception("NOT FOUND");
                }));

                // The orderId field carries JSON for a QrRequest holding the order id and the sum.
                // The payment type is first set on the order with min = max = sum, so GetSum
                // inside BillCheque returns exactly that sum.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "GetSbpPrepaymentPaymentUrl", (ctx) =>
                {
                    PluginContext.Log.Info($"GetSbpPrepaymentPaymentUrl {ctx.orderId}");
                    var request = JsonConvert.DeserializeObject<QrRequest>(ctx.orderId);
                    SetType(PaymentType, request.orderId, request.sum, request.sum, request.sum, PluginContext.Operations);
                    BillCheque(request.orderId);
                    // The entry is flagged as a prepayment, so that on confirmation the timer adds
                    // an external payment and runs ProcessPrepay instead of PayOrder.
                    var data = Storage.GetData(request.orderId);
                    if (data != null)
                        data.prepayment = true;
                    Storage.Save();
                    if (data != null)
                    {
                        return data.response?.Data;
                    }
                    throw new Exception("NOT FOUND");
                }));

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The processor must exist and be registered before the timer starts, because the
                // first poll reads PaymentType straight away.
                paymentProcessor = new TinkoffSbpPaymentProcessor();
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor));
                timer.Change(TimeSpan.FromSeconds(0), Properties.Settings.Default.interval);
                Helper.Hide();
                
                
            }
            // Runs last and blocks until a UI thread is running, unless the host already has a WPF
            // Application.
            InitializeUiDispatcher();
        }

       

        /// <summary>
        /// Acts only on orders that already carry a payment whose type name matches this plug-in's
        /// payment type. In fz54 mode it reruns BillCheque and moves that result's AfterFooter (the
        /// QR document, when printing on the precheque) to the cash cheque's AfterCheque. Otherwise
        /// it returns null and leaves the cheque unchanged.
        /// </summary>
        public Resto.Front.Api.Data.Cheques.CashCheque CashCheque(Guid orderId)
        {

            var order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order != null)
            {
                var payment = PaymentType;
                if (payment != null)
                {
                    if (order.Payments.Any(c => c.Type?.Name == payment.Name))
                    {
                        PluginContext.Log.Info($"CashCheque {orderId}");
                        if (use_fz54)
                        {
                            
                            return new Resto.Front.Api.Data.Cheques.CashCheque() { AfterCheque = BillCheque(orderId)?.AfterFooter };
                        }
                        else
                            Helper.Hide();
                        return null;
                    }
                }
            }
            return null;
        }

      

       
        /// <summary>
        /// Its only work is Helper.Hide, with any exception logged, and it always returns null.
        /// OnNext calls it for orders that became closed or deleted.
        /// </summary>
        private static CashCheque CheckOrderAndReturn(Guid orderId)
        {

            try
            {
                Helper.Hide();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }

            return null;
        }

       

        /// <summary>
        /// Polls every stored NEW entry that has a QR response. Each entry is wrapped in its own
        /// try block, so one failing order does not stop the rest of the pass.
        /// </summary>
        private void state_callback(object s)
        {
            try
            {
                // Parks the timer before the loop so a slow pass cannot overlap the next tick; the
                // finally block restores the configured interval.
                timer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));
                foreach (var a in Storage.GetData(OrderStatusEnum.NEW).Where(a => a.response != null))
                {
                    PluginContext.Log.InfoFormat("Спрашиваю по {0}", a.orderId);
                    try
                    {
                        var state = Tinkoff.GetState(new StateRequest() { PaymentId = a.response.PaymentId });
                        PluginContext.Log.InfoFormat("Статус {0}", state);
                        // A failed request, or a REJECTED, UNKNOW or CANCELED status, marks the
                        // entry CANCELED and saves it. That removes it from later polls, since
                        // only NEW entries are queried. Any other status leaves it NEW for the
                        // next pass.
                        if (!state.Success || state.Status == "REJECTED" || state.Status == "UNKNOW" || state.Status == "CANCELED")
                        {
                            a.status = OrderStatusEnum.CANCELED;
                            a.state = state;
                            Storage.Save();
                            continue;
                        }
                        var order = PluginContext.Operations.TryGetOrderById(a.orderId);
                        PluginContext.Log.Info(String.Format("Sum was {0} now is {1}", a.sum, order.ResultSum));
                        PluginContext.Log.Info("iiko " + JsonConvert.SerializeObject(order.Payments));
                        PluginContext.Log.Info("order " + JsonConvert.SerializeObject(a));

                        // Only CONFIRMED triggers payment; for any other remaining status the
                        // entry is left untouched.
                        if (state != null && state.Status == "CONFIRMED")
                        {
                            try
                            {
                                // For a prepayment, the existing item of this type is deleted
                                // (SetType with 0) and added back as an external prepayment for
                                // the stored sum. ProcessPrepay is then given that item, as
                                // re-read from the order.
                                if (a.prepayment)
                                {

                                    SetType(PaymentType, a.orderId, 0, 0, 0, PluginContext.Operations);
                                    SetType(PaymentType, a.orderId, a.sum, a.sum, a.sum, PluginContext.Operations, true);
                                    // The entry is saved as PAID before ProcessPrepay runs. If
                                    // ProcessPrepay throws, the entry is no longer NEW and later
                                    // polls skip it.
                                    a.status = OrderStatusEnum.PAID;
                                    a.state = state;
                                    Storage.Save();
                                    PluginContext.Log.Info("Process prepay");
                                    PluginContext.Operations.ProcessPrepay(PluginContext.Operations.GetOrderById(a.orderId),
                                        PluginContext.Operations.GetOrderById(a.orderId).Payments.FirstOrDefault(p => p.Type.Id == PaymentType.Id),
                                        PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                                    PluginContext.Operations.AddNotificationMessage("Заказ " + order.Number + " оплачен на сумму " + a.sum, "Tinkoff");
                                }
                                else
                                {
                                    // For an ordinary payment, the item of this type is added or
                                    // set to the stored sum, the entry is saved as PAID, and then
                                    // the whole order is paid.
                                    SetType(PaymentType, a.orderId, a.sum, a.sum, a.sum, PluginContext.Operations);
                                    a.status = OrderStatusEnum.PAID;
                                    a.state = state;
                                    Storage.Save();
                                    PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(a.orderId), true, PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                                    PluginContext.Operations.AddNotificationMessage("Заказ " + order.Number + " оплачен", "Tinkoff");
                                }
                            }
                            catch (EntityAlreadyInUseException)
                            {
                                PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты tinkoff QR необходимо выйти из режима заказа", "TinkoffQR");
                            }
                            catch (Exception e)
                            {
                                PluginContext.Log.Error(e.ToString());
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            finally
            {
                // Always re-arms the timer, even after an exception, with the due time and the
                // period both set to the configured interval.
                timer.Change(Properties.Settings.Default.interval, Properties.Settings.Default.interval);
            }
        }

        

        /// <summary>
        /// Returns a BillCheque whose AfterFooter holds a QR document only when print_on_precheque
        /// is set. Otherwise it returns null after showing or printing the QR. Any exception is
        /// logged and also yields null.
        /// </summary>
        [CanBeNull]
        public BillCheque BillCheque(Guid orderId)
        {
            lock (lock_object)
            {
                try
                {

                    PluginContext.Log.Info($"BillCheque {orderId}");
                    var order = PluginContext.Operations.GetOrderById(orderId);

                    // A zero amount means nothing is left to pay by QR, so no payment request is
                    // made.
                    var sum = GetSum(order);
                    if (sum == 0)
                    {
                        return null;
                    }
                    var data = Storage.GetData(orderId);
                    if (data != null && data.response != null)
                    {

                        // An entry with the same sum is reused, and its QR is shown and printed
                        // again. If the order went from 1500 to 1700, the old entry is marked
                        // CANCELED and a new request follows.
                        if (data.sum == sum)
                        {
                            var doc = new XElement("doc");
                            doc.Add(new XElement("center", Properties.Settings.Default.text));
                            var qr = new XElement("qrcode", data.response.Data);
                            qr.SetAttributeValue("size", Properties.Settings.Default.qrsize);
                            doc.Add(qr);
                            Helper.Show(data.response.Data, sum);
                            if (Properties.Settings.Default.print_on_precheque)
                            {
                                PluginContext.Log.Info("Printing on precheque" + data.response.Data);
                                return new BillCheque { AfterFooter = doc };
                            }
                            else if (Properties.Settings.Default.print_on_receipt_printer)
                            {

                                PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), doc);
                                return null;
                            }
                            else {
                                return null;
                            }
                           
                        }
                        else
                        {
                            // Only the local entry is marked CANCELED; no remote call is made
                            // here, so the stale payment simply stops being polled.
                            data.status = OrderStatusEnum.CANCELED;
                            Storage.Save();
                            PluginContext.Log.Info("Cancel prev qr");
                        }
                    }
                    // Amounts go in minor units: 1234.56 becomes 123456, and the int cast drops
                    // any further fraction. The receipt items are scaled by GetItems to add up to
                    // this same amount.
                    var response = Tinkoff.Init(new InitRequest()
                    {
                        Amount = (int)(sum * 100),
                        OrderId = order.Id.ToString(),
                        Receipt = new Receipt()
                        {
                            Items = GetItems(order, sum)
                        }
                    });

                    // A failed Init or GetQr returns null before anything is stored, so callers
                    // polling `Storage` find no NEW entry.
                    if (!response.Success)
                    {
                        return null;
                    }

                    var getQrResponse = Tinkoff.GetQr(new GetQrRequest()
                    {
                        PaymentId = response.PaymentId
                    });

                    if (!getQrResponse.Success)
                    {
                        return null;
                    }
                    if (getQrResponse != null)
                    {
                        var doc = new XElement("doc");
                        doc.Add(new XElement("center", Properties.Settings.Default.text));
                        var qr = new XElement("qrcode", getQrResponse.Data);
                        qr.SetAttributeValue("size", Properties.Settings.Default.qrsize);
                        doc.Add(qr);

                        // The stored entry is read back so that its printed flag can be checked
                        // and set. A later pass through this branch for the same entry then
                        // returns null without printing again.
                        Storage.AddData(new TinkoffData() { orderId = orderId, response = getQrResponse, sum = sum });
                        Storage.Save();
                        
                        
                        data = Storage.GetData(orderId);
                        
                        // The QR window is shown here only when fz54 mode is off and the order is
                        // not a delivery order.
                        if (!use_fz54 && !(order is IDeliveryOrder))
                            Helper.Show(getQrResponse.Data, sum);
                        if (data.printed)
                            return null;
                        data.printed = true;
                        

                        if (Properties.Settings.Default.print_on_precheque)
                        {
                            PluginContext.Log.Info("Printing on precheque" + getQrResponse.Data);
                            return new BillCheque { AfterFooter = doc };
                            
                        }
                        else if (Properties.Settings.Default.print_on_receipt_printer)
                        {

                            // After printing on the report printer, control falls through to the
                            // final return null.
                            PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), doc);
                        }
                        else
                        {
                            return null;
                        }
                        
                    }
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
            }
            return null;
        }
        /// <summary>
        /// Walks the payments in order. If one of this plug-in's type is found, its own sum is
        /// returned. Otherwise each earlier payment is subtracted from ResultSum. With ResultSum
        /// 2000 and a 500 cash payment, the result is 1500. Payments listed after this type's item
        /// are not subtracted.
        /// </summary>
        private decimal GetSum(IOrder order)
        {
            var sum = order.ResultSum;
            foreach (var a in order.Payments)
            {
                if (a.Type.Id == PaymentType.Id)
                {
                    return a.Sum;
                }
                sum -= a.Sum;
            }
            return sum;
        }

        /// <summary>
        /// Builds receipt lines in minor units: first non-deleted product items with their
        /// modifiers, then compound items' components and modifiers. Lines with a zero sum are
        /// skipped. Only Amount is scaled to the paid share; Price and Quantity keep the order's
        /// values.
        /// </summary>
        public static List<Item> GetItems(IOrder order, decimal sum)
        {
            var items = new List<Item>();
            foreach (var a in order.Items.Where(a => a is IOrderProductItem && !a.Deleted).Select(a => a as IOrderProductItem))
            {
                if (a.ResultSum > 0)
                {
                    var it = new Item()
                    {
                        Amount = (int)(a.ResultSum * 100),
                        Name = a.Product.Name,
                        Price = (int)(a.Price * 100),
                        Quantity = a.Amount,
                        Tax = GetTax(a.TaxPercent)
                    };
                    items.Add(it);
                }
                foreach (var am in a.AssignedModifiers)
                {
                    if (am.ResultSum > 0)
                    {
                        items.Add(new Item()
                        {
                            Amount = (int)(am.ResultSum * 100),
                            Name = am.Product.Name,
                            Price = (int)(am.Price * 100),
                            Quantity = (int)am.Amount,
                            Tax = GetTax(am.TaxPercent)
                        });
                    }

                }
            }
            foreach (var a in order.Items.Where(a => a is IOrderCompoundItem && !a.Deleted).Select(a => a as IOrderCompoundItem))
            {
                if (a.PrimaryComponent != null)
                {
                    if (a.PrimaryComponent != null && a.PrimaryComponent?.ResultSum > 0)
                    {
                        var it = new Item()
                        {
                            Amount = (int)(a.PrimaryComponent.ResultSum * 100),
                            Name = a.PrimaryComponent.Product.Name,
                            Price = (int)(a.PrimaryComponent.Price * 100),
                            Quantity = a.Amount,
                            Tax = GetTax(a.PrimaryComponent.TaxPercent)
                        };
                        items.Add(it);
                    }
                    foreach (var am in a.PrimaryComponent.Modifiers)
                    {
                        if (am.ResultSum > 0)
                        {
                            items.Add(new Item()
                            {
                                Amount = (int)(am.ResultSum * 100),
                                Name = am.Product.Name,
                                Price = (int)(am.Price * 100),
                                Quantity = (int)am.Amount,
                                Tax = GetTax(am.TaxPercent)
                            });
                        }

                    }
                    if (a.SecondaryComponent != null)
                    {
                        if (a.SecondaryComponent != null && a.SecondaryComponent?.ResultSum > 0)
                        {
                            var it = new Item()
                            {
                                Amount = (int)(a.SecondaryComponent.ResultSum * 100),
                                Name = a.SecondaryComponent.Product.Name,
                                Price = (int)(a.SecondaryComponent.Price * 100),
                                Quantity = a.Amount,
                                Tax = GetTax(a.SecondaryComponent.TaxPercent)
                            };
                            items.Add(it);
                        }
                        foreach (var am in a.SecondaryComponent.Modifiers)
                        {
                            if (am.ResultSum > 0)
                            {
                                items.Add(new Item()
                                {
                                    Amount = (int)(am.ResultSum * 100),
                                    Name = am.Product.Name,
                                    Price = (int)(am.Price * 100),
                                    Quantity = (int)am.Amount,
                                    Tax = GetTax(am.TaxPercent)
                                });
                            }

                        }
                    }
                    foreach (var am in a.CommonModifiers)
                    {
                        if (am.ResultSum > 0)
                        {
                            items.Add(new Item()
                            {
                                Amount = (int)(am.ResultSum * 100),
                                Name = am.Product.Name,
                                Price = (int)(am.Price * 100),
                                Quantity = (int)am.Amount,
                                Tax = GetTax(am.TaxPercent)
                            });
                        }

                    }
                }
            }
            // Each line is scaled by sum / ResultSum and truncated, and the remainder goes on the
            // last line. For lines of 60000 and 40000, ResultSum 1000 and sum 333.33, this gives
            // 19999 and 13333 = 33332, so the last line becomes 13334 to reach 33333.
            int s = 0;
            foreach (var a in items)
            {
                a.Amount = (int)(a.Amount * sum / order.ResultSum);
                s += a.Amount;
            }

            if (s != (int)(sum * 100))
            {
                items.LastOrDefault().Amount += (int)(sum * 100) - s;
            }

            return items;
        }

        /// <summary>
        /// Maps 0, 10 and 20 percent to the matching VAT codes. Null or any other rate, such as 18,
        /// maps to none.
        /// </summary>
        public static Tax GetTax(decimal? taxPercent)
        {
            if (!taxPercent.HasValue)
            {
                return Tax.none;
            }

            switch (taxPercent.Value)
            {
                case 0:
                    return Tax.vat0;
                case 10:
                    return Tax.vat10;
                case 20:
                    return Tax.vat20;
                default:
                    return Tax.none;
            }
        }

        /// <summary>
        /// Brings the order's item of the given type to sum in one edit session. An existing item
        /// is deleted when sum is 0, or else changed within min and max. When there is no item, a
        /// sum of 0 submits nothing. Otherwise reserve guest counts are reconciled and a regular or
        /// external prepayment item is added.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool prepayment = false)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);

            IEditSession es = operations.CreateEditSession();
            var paymentItem = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (paymentItem != null)
            {
                if (sum == 0)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", paymentItem.Type.Name);
                    es.DeletePaymentItem(paymentItem, order);
                }

                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", paymentItem.Type.Name);
                    es.ChangePaymentItemSum(sum, min, max, paymentItem, order);

                }
                operations.SubmitChanges(es, operations.AuthenticateByPin("PIN_PLACEHOLDER"));
            }
            else
            {
                if (sum != 0)
                {

                    // If the order belongs to a reserve and the guest counts differ, the larger
                    // count wins. A reserve for 4 with 2 guests on the order sets the order's
                    // estimated count to 4; 5 guests on the order raises the reserve to 5.
                    var reserve = PluginContext.Operations.GetReserves()?.FirstOrDefault(x => x.Order?.Id == order.Id);
                    if (reserve != null)
                    {
                        if (reserve.GuestsCount != order.Guests?.Count)
                        {
                            if (order.Guests?.Count > reserve.GuestsCount)
                            {
                                es.ChangeReserveGuestsCount(order.Guests.Count, reserve);
                            }
                            else
                            {
                                es.ChangeEstimatedOrderGuestsCount(reserve.GuestsCount, order);
                            }
                        }
                    }
                    if (prepayment)
                    {
                        PluginContext.Log.InfoFormat("add prepayment type {0}", type.Name);

                        es.AddExternalPaymentItem(sum, false, null, null, type, order);
                        operations.SubmitChanges(es, operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                    }
                    else
                    {
                        PluginContext.Log.InfoFormat("add type {0}", type.Name);
                        es.AddPaymentItem(sum, null, type, order);
                        operations.SubmitChanges(es, operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                    }
                }
            }

        }


        /// <summary>
        /// Set from ScreenChanged notifications and kept statically; it holds the last screen
        /// reported.
        /// </summary>
        public static IScreen CurrentScreen { get; set; }

        public void OnNext(IScreen value)
        {
            CurrentScreen = value;
        }


        /// <summary>
        /// Receives order changes (fz54 mode only). A deleted order is cancelled through
        /// Tinkoff.CancelAndReturn. An update to closed or deleted also calls CheckOrderAndReturn,
        /// so an updated deleted order gets both calls.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            if (value.Entity.Status == OrderStatus.Deleted)
            {
                PluginContext.Log.Warn(String.Format("order deleted {0}", value.Entity.Id));
                Tinkoff.CancelAndReturn(value.Entity.Id, false);
            }
            if (value.EventType == EntityEventType.Updated)
            {
                if (value.Entity.Status == OrderStatus.Closed || value.Entity.Status == OrderStatus.Deleted)
                {
                    CheckOrderAndReturn(value.Entity.Id);
                }
            }

        }

        /// <summary>
        /// Errors and completion from the order and screen streams are ignored.
        /// </summary>
        public void OnError(Exception error)
        {
            
        }

        public void OnCompleted()
        {
           
        }


        /// <summary>
        /// If the host has no WPF Application, one is started on a new STA thread with explicit
        /// shutdown, so it stays alive without any windows. The caller blocks until Startup fires,
        /// which guarantees Application.Current is set on return.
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
                    // The handler removes itself after signalling, so the startup signal is only
                    // set once and the event keeps no reference to the waiting code.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    // Run blocks this thread for the dispatcher's whole lifetime, until
                    // ShutdownUiDispatcher queues a shutdown.
                    app.Run();
                });
                // WPF needs a single-threaded apartment; the thread must be marked STA before
                // Start.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                uiThreadStartedSignal.WaitOne();
                ownsUiDispatcher = true;
            }
        }

        /// <summary>
        /// BeginInvokeShutdown queues the shutdown on the UI thread and returns without waiting for
        /// it to finish.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            // Only the Application this plug-in started is shut down; the host's own is left alone.
            if (ownsUiDispatcher)
                Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }

    }
}
