/*
 * Registers SBP and SberPay QR payment systems with the Front API host, prints the bank's QR links
 * on bill or cash cheques, and follows each payment until the order is closed or cancelled. The
 * constructor wires host notifications, external operations and a polling timer. The processors
 * are created last, so PaymentType and QrPaymentType give null until then. GenerateQr asks
 * SberbankQrSbp for a QR response and stores a SberbankData record per code. state_callback polls
 * every NEW record, and on PAID it adds a payment of the matching type and pays or prepays the
 * order. Storno, bill cancellation and order changes use the same records to cancel codes at the
 * bank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using System.Net;
using System.Net.Security;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System.Threading;
using System.Diagnostics;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Data.Packing;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Extensions;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    /// <summary>
    /// Observes screen changes and order changes; both streams are subscribed in the constructor
    /// and push into the OnNext overloads below.
    /// </summary>
    [PluginLicenseModuleId(28048418)]
    public class SberbankQrV3Plugin : IFrontPlugin, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Every subscription and registration is pushed here, so Dispose releases them in reverse
        /// order: the last one registered is released first.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        /// <summary>
        /// Held in a field so the timer stays referenced for the plugin's lifetime; an unreferenced
        /// System.Threading.Timer can be collected and stop firing.
        /// </summary>
        private System.Threading.Timer timer;
        /// <summary>
        /// Guard flag, 0 or 1, set atomically by Interlocked.Exchange in state_callback and put
        /// back to 0 in its finally block.
        /// </summary>
        private int polling;
        /// <summary>
        /// Static so the static PaymentType property can read it; it stays null when SBP is
        /// disabled.
        /// </summary>
        private static SberbankSbpPaymentProcessor paymentProcessor;
        /// <summary>
        /// Static for QrPaymentType, as above; it stays null when SberPay is disabled.
        /// </summary>
        private static SberbankQrPaymentProcessor paymentQrProcessor;
        /// <summary>
        /// Read once when the class is initialized. When true, bill cheques get a QR only for
        /// delivery orders, cash cheques carry the QR after the cheque, and OrderChanged is
        /// observed.
        /// </summary>
        public static bool use_fz54 = Properties.Settings.Default.fz_54;
        /// <summary>
        /// Set to true only after InitializeUiDispatcher has started its own WPF Application;
        /// ShutdownUiDispatcher reads it.
        /// </summary>
        private static bool ownsUiDispatcher;

        /// <summary>
        /// First active payment type registered under the SBP processor's key. It is null when the
        /// processor was never created or the host returns no type, and callers compare through
        /// PaymentType?.Id.
        /// </summary>
        public static IPaymentType PaymentType
            =>
                paymentProcessor == null ? null : PluginContext.Operations.GetActivePaymentTypes(paymentProcessor.PaymentSystemKey)?.FirstOrDefault();

        /// <summary>
        /// Same lookup for the SberPay processor's key, with the same null cases.
        /// </summary>
        public static IPaymentType QrPaymentType
            =>
                paymentQrProcessor == null ? null : PluginContext.Operations.GetActivePaymentTypes(paymentQrProcessor.PaymentSystemKey)?.FirstOrDefault();

        /// <summary>
        /// Pops until the stack is empty, so this also works after the constructor's early return,
        /// when the stack holds nothing.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();

            ShutdownUiDispatcher();
        }

        /// <summary>
        /// The order of steps matters: subscriptions first, then the timer and TLS settings, then
        /// the external operations, and the payment processors last.
        /// </summary>
        public SberbankQrV3Plugin()
        {
            subscriptions = new Stack<IDisposable>();
            PluginContext.Log.Info("SberbankQrV3Plugin started...");
            PluginContext.Log.Info("UseFZ54: " + use_fz54);

            // With neither system enabled the constructor stops here. No notifications, timer,
            // processors or UI dispatcher exist, and Dispose only finds an empty stack.
            if (!Properties.Settings.Default.SberPayQR && !Properties.Settings.Default.SBPQR)
            {
                PluginContext.Log.Info("SberPayQR or SBPQR was not chosen");
                return;
            }
            // The handler returns BillCheque's result to the notification, so a BillCheque with
            // AfterFooter set is what carries the QR onto the precheque.
            subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(guid => BillCheque(guid)));

            // Without fz54 this subscription is absent, and CheckOrderAndReturn runs from
            // CashCheque instead of from OnNext.
            if (use_fz54)
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));

            subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(args =>
            {
                // Every stored record is dropped when a new cafe session opens, so no record
                // carries over from one session into the next.
                Storage.RemoveAllData();
                Storage.Save();
            }));

            subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(guid => CashCheque(guid)));

            // OrderStorned may throw OperationCanceledException when a paid code cannot be
            // returned; the exception leaves this handler.
            subscriptions.Push(PluginContext.Notifications.OrderStorned.Subscribe(x => OrderStorned(x.order)));

            subscriptions.Push(
                PluginContext.Notifications.OrderBillCancelled.Subscribe(ctx =>
                {
                    // Passes true for both the SBP and SberPay flags, the same places OrderStorned
                    // fills with whether each record exists; the returned result is ignored here.
                    SberbankQrSbp.CancelAndReturn(ctx.order.Id, true, true, false);
                }));

            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));

            // Polling starts immediately (zero due time) and repeats every configured interval;
            // the callback runs on a thread-pool thread, so it can overlap UI-triggered work on
            // the same stored data. A tick that comes while the previous pass still runs is skipped.
            timer = new System.Threading.Timer(state_callback, null, TimeSpan.FromSeconds(0), Properties.Settings.Default.interval);

            // Added to the process-wide ServicePointManager, so it affects every request made
            // through it: a certificate passes only when there are no SSL policy errors at all.
            ServicePointManager.ServerCertificateValidationCallback +=
                (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
            ServicePointManager.Expect100Continue = true;
            // Overwrites the process-wide protocol setting with TLS 1.2 alone.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Does not create a code itself. It only waits for one that BillCheque or another path
            // has already stored.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<Guid, string>("SbpPluginOperations",
                "GetSbpPaymentUrl",
                context =>
                    {
                        PluginContext.Log.Info("GetSbpPaymentUrl");
                        var sw = new Stopwatch();
                        sw.Start();
                        // Checks storage every 100 ms for up to 3 seconds, SBP record first, then
                        // SberPay. For example, a record stored 250 ms in is found on the third or
                        // fourth check. After 3 seconds it throws NOT FOUND. The returned URL is
                        // null when the record has no response.
                        while (sw.Elapsed < TimeSpan.FromSeconds(3))
                        {
                            var sbpData = Storage.GetSbpData(context.Item1, OrderStatusEnum.NEW) ?? Storage.GetQrData(context.Item1, OrderStatusEnum.NEW);
                            if (sbpData == null)
                            {
                                Thread.Sleep(100);
                                continue;
                            }
                            PluginContext.Log.Info("GetSbpPaymentUrl: " + sbpData?.response?.order_form_url);
                            return sbpData.response?.order_form_url;
                        }
                        PluginContext.Log.Info("GetSbpPaymentUrl " + "exception");
                        throw new Exception("NOT FOUND");
                    }));

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("SbpPluginOperations",
                "CancelSBPPayment",
                ctx =>
                {
                    PluginContext.Log.Info("CancelSBPPayment");
                    // Only sets the static cancel flag of each enabled processor class; the empty
                    // string returned carries no data.
                    if (Properties.Settings.Default.SBPQR)
                        SberbankSbpPaymentProcessor.cancel = true;
                    if (Properties.Settings.Default.SberPayQR)
                        SberbankQrPaymentProcessor.cancel = true;
                    return "";
                }));

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<Guid, string>("SbpPluginOperations",
                "SmartGetSbpPaymentUrl",
                ctx =>
                    {
                        PluginContext.Log.Info("SmartGetSbpPaymentUrl");
                        // BillCheque runs first so a fresh code is generated and stored; its
                        // returned cheque is discarded. Under fz54 for a non-delivery order it
                        // generates nothing, and the lookup below reads whatever record already
                        // exists.
                        BillCheque(ctx.Item1);
                        SberbankData sbpData = null;
                        if (Properties.Settings.Default.SBPQR)
                            sbpData = Storage.GetSbpData(ctx.Item1);
                        // When both systems are enabled, the SberPay record replaces the SBP one,
                        // so the SberPay URL is returned.
                        if (Properties.Settings.Default.SberPayQR)
                            sbpData = Storage.GetQrData(ctx.Item1);
                        if (sbpData != null) return sbpData.response?.order_form_url;
                        throw new Exception("NOT FOUND");
                    }));

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("SbpPluginOperations",
                "GetSbpPrepaymentPaymentUrl",
                ctx =>
                {
                    PluginContext.Log.Info("GetSbpPrepaymentPaymentUrl " + ctx.Item1);
                    // The JSON request carries orderId and sum. SetType adds a placeholder payment
                    // for that sum, of the SBP type or of SberPay's when SBP is disabled, with min
                    // and max equal to the sum. GetSum in GenerateQr then returns that payment's
                    // sum as the amount of the code.
                    var request = JsonConvert.DeserializeObject<GetSbpPrepaymentPaymentUrlRequest>(ctx.Item1);
                    SetType(PaymentType ?? QrPaymentType, request.orderId, request.sum, request.sum, request.sum, PluginContext.Operations);
                    BillCheque(request.orderId);
                    SberbankData sbpData = null;
                    // The prepayment flag is stored on each record, so the poller uses
                    // ProcessPrepay instead of closing the order, whichever code the guest pays.
                    if (Properties.Settings.Default.SberPayQR)
                        sbpData = Storage.GetQrData(request.orderId);
                    if (sbpData != null)
                        sbpData.prepayment = true;
                    // When SBP is enabled, its record decides the result: if it has none, sbpData
                    // becomes null and NOT FOUND is thrown, even when a SberPay record was flagged
                    // above.
                    if (Properties.Settings.Default.SBPQR)
                        sbpData = Storage.GetSbpData(request.orderId);
                    if (sbpData != null)
                        sbpData.prepayment = true;
                    Storage.Save();
                    if (sbpData != null) return sbpData.response?.order_form_url;
                    throw new Exception("NOT FOUND");
                }));

            // The payment processors are created only here. Until this point, and for a disabled
            // system, PaymentType and QrPaymentType give null.
            if (Properties.Settings.Default.SBPQR)
            {
                // The processor is registered right after it is created, and the registration goes
                // onto the stack with the rest.
                paymentProcessor = new SberbankSbpPaymentProcessor();
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor, false));
            }

            if (Properties.Settings.Default.SberPayQR)
            {
                paymentQrProcessor = new SberbankQrPaymentProcessor();
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentQrProcessor, false));
            }

            // Helper is hidden at start, and the UI dispatcher is set up last, after every
            // registration.
            subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));
            Helper.Hide();
            InitializeUiDispatcher();
        }

        /// <summary>
        /// Runs on storno. It returns quietly when the order has no payment of an enabled plugin
        /// type, has no stored record, or has no PAID record.
        /// </summary>
        private void OrderStorned(IOrder order)
        {
            if (!AnyPayment(order))
            {
                return;
            }

            PluginContext.Log.Info("OnBeforeDeleteOrder");
            var sbpData = Storage.GetSbpData(order.Id);
            var qrData = Storage.GetQrData(order.Id);

            if (sbpData == null && qrData == null)
            {
                PluginContext.Log.Info("нет данных в data.json");
                return;
            }

            PluginContext.Log.Info(
                $"Running OnBeforeDeleteOrder for order {order.Id} (sbpData: {sbpData?.status}, qrData: {qrData?.status})");

            // If no stored record is PAID, the storno is allowed without a refund, because there
            // is nothing to return.
            if (sbpData?.status != OrderStatusEnum.PAID && qrData?.status != OrderStatusEnum.PAID)
            {
                PluginContext.Log.Warn($"Order {order.Id} was not billed, skipping OnBeforeDeleteOrder");
                return;
            }

            // && binds tighter than ||, so this reads (SBP record exists and is not cancelled) or
            // (SberPay record exists and is not cancelled). For example, SBP PAID and SberPay
            // CANCELED gives true, and CancelAndReturn gets true, true because both records exist.
            if (sbpData != null && sbpData.status != OrderStatusEnum.CANCELED
                || qrData != null && qrData.status != OrderStatusEnum.CANCELED)
                if (!SberbankQrSbp.CancelAndReturn(order.Id, sbpData != null, qrData != null, false))
                {
                    // A false result from CancelAndReturn becomes an OperationCanceledException,
                    // which the OrderStorned subscription lets propagate.
                    throw new OperationCanceledException("Невозможно вернуть оплату Сбер");
                }

        }

        /// <summary>
        /// Generate CashCheque for 54-FZ
        /// </summary>
        /// <param name="orderId">Order ID</param>
        /// <returns></returns>
        public CashCheque CashCheque(Guid orderId)
        {
            // The order is looked up first; an order with no payment of an enabled plugin type
            // gets no extra cheque content.
            if (!AnyPayment(PluginContext.Operations.GetOrderById(orderId)))
            {
                return null;
            }

            PluginContext.Log.Info("CashCheque " + orderId.ToString());

            // Under fz54 the QR is placed after the cash cheque, using GenerateQr's AfterFooter
            // document.
            if (use_fz54)
                return new CashCheque()
                {
                    AfterCheque = GenerateQr(orderId)?.AfterFooter,
                };

            // CheckOrderAndReturn returns null on every path, so without fz54 the cash cheque gets
            // no extra content and only the bank-side cancellations happen.
            return CheckOrderAndReturn(orderId);
        }

        /// <summary>
        /// A payment matches only a type of an enabled system. When the type lookup gives null, the
        /// lifted Guid comparison with null is false, so nothing matches.
        /// </summary>
        private static bool AnyPayment(IOrder order)
        {
            var paySbp = false;
            var payQr = false;

            if (Properties.Settings.Default.SBPQR)
            {
                paySbp = order.Payments.Any(a => a.Type.Id == PaymentType?.Id);
            }

            if (Properties.Settings.Default.SberPayQR)
            {
                payQr = order.Payments.Any(a => a.Type.Id == QrPaymentType?.Id);
            }

            return paySbp || payQr;
        }

        /// <summary>
        /// Called for billed or storned orders through OnNext under fz54, or from CashCheque
        /// without fz54. It logs and swallows every exception, and always returns null.
        /// </summary>
        private static CashCheque CheckOrderAndReturn(Guid orderId)
        {
            try
            {
                if (!AnyPayment(PluginContext.Operations.GetOrderById(orderId)))
                {
                    return null;
                }

                var order = PluginContext.Operations.GetOrderById(orderId);

                // The SBP record is cancelled at the bank when the order no longer carries the SBP
                // payment type, which means the cashier paid it another way; likewise SberPay's.
                if(Properties.Settings.Default.SBPQR)
                    if (Storage.GetSbpData(orderId)?.isSberPayQR == false)
                    {
                        PluginContext.Log.Info("CheckOrderAndReturn " + orderId.ToString());
                        // For example, with both systems enabled, a guest who paid by SberPay
                        // leaves only the SberPay type on the order, so the SBP code is cancelled
                        // with the SBP flag alone.
                        if (order.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id) == null)
                        {
                            SberbankQrSbp.CancelAndReturn(orderId, true, false, true);
                        }
                    }

                if (Properties.Settings.Default.SberPayQR)
                    if (Storage.GetQrData(orderId)?.isSberPayQR == true)
                    {
                        PluginContext.Log.Info("CheckOrderAndReturn " + orderId.ToString());
                        if (order.Payments.FirstOrDefault(a => a.Type.Id == QrPaymentType.Id) == null)
                        {
                            SberbankQrSbp.CancelAndReturn(orderId, false, true, true);
                        }
                    }
                // Helper is hidden once the checks end without an exception.
                Helper.Hide();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Cyclic order status check
        /// </summary>
        /// <param name="s"></param>
        private void state_callback(object s)
        {
            // Exchange writes 1 and returns the previous value, so a result of 1 means another
            // pass still holds the flag; that tick returns without polling.
            if (Interlocked.Exchange(ref polling, 1) == 1)
                return;
            try
            {
                // Only NEW records are fetched, and records marked fastfood are never polled here.
                var all_data = Storage.GetData(OrderStatusEnum.NEW);
                foreach (var item in all_data.Where(a =>
                    a.status == OrderStatusEnum.NEW && !a.fastfood))
                {
                    var order = item;
                    // When the host no longer has the order, its record is removed and marked
                    // CANCELED, and the loop moves to the next record.
                    IOrder resOrder = PluginContext.Operations.TryGetOrderById(order.orderId);

                    if (resOrder == null)
                    {
                        Storage.RemoveData(item.orderId);
                        order.status = OrderStatusEnum.CANCELED;
                        Storage.Save();
                        continue;
                    }

                    // Orders in Billed status are not polled on this tick; later ticks check them
                    // again.
                    if (resOrder.Status == OrderStatus.Billed)
                    {
                        continue;
                    }

                    // If the snapshot holds more than one record for the same order, such as an
                    // SBP and a SberPay code, the record is read again from storage by its kind.
                    // It is skipped when that copy has been cancelled meanwhile.
                    if (all_data.Where(x => x.orderId == order.orderId).GroupBy(x => x.orderId)
                        .Any(x => x.Count() > 1))
                    {
                        order = order.isSberPayQR
                            ? Storage.GetQrData(order.orderId)
                            : Storage.GetSbpData(order.orderId);
                        if (order?.status == OrderStatusEnum.CANCELED)
                        {
                            continue;
                        }
                    }

                    // A record without a bank order_id cannot be queried, so it is removed and
                    // marked CANCELED.
                    if (order.response == null || string.IsNullOrEmpty(order.response.order_id))
                    {
                        Storage.RemoveData(item.orderId);
                        order.status = OrderStatusEnum.CANCELED;
                        Storage.Save();
                        continue;
                    }

                    // A null status means nothing is decided this tick, and the record stays NEW.
                    var status =  SberbankQrSbp.GetState(resOrder.Id, order.response);
                    if (status != null)
                    {
                        if (status.order_state == "PAID")
                        {
                            try
                            {
                                // The record is removed and added again with PAID and the first
                                // operation's auth_code and operation_id, so storage holds the
                                // paid copy before any change is made to the order.
                                Storage.RemoveData(item.orderId);
                                Storage.Save();
                                order.auth_code = status.order_operation_params.FirstOrDefault()?.auth_code;
                                order.operation_id = status.order_operation_params.FirstOrDefault()?.operation_id;
                                order.status = OrderStatusEnum.PAID;
                                order.auth_code = status.order_operation_params.FirstOrDefault()?.auth_code;
                                order.operation_id = status.order_operation_params.FirstOrDefault()?.operation_id;
                                Storage.AddData(order);
                                Storage.Save();

                                // For a delivery order that already has payments, each one is
                                // deleted before the bank payment is added, authenticated by
                                // default_pin. A locked order is logged, and deleting continues
                                // with the next payment.
                                if (resOrder is IDeliveryOrder currentDelivery && resOrder.Payments.Count > 0)
                                    foreach (var payment in currentDelivery.Payments)
                                        try
                                        {
                                            PluginContext.Log.Info("DeletePaymentItem " + payment.Type.Name);
                                            PluginContext.Operations.DeletePaymentItem(payment, PluginContext.Operations.GetDeliveryOrderById(currentDelivery.Id), PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                                        }
                                        catch (EntityAlreadyInUseException)
                                        {
                                            PluginContext.Log.Info("Removing a payment is temporarily impossible because the order is blocked");
                                        }
                                        catch (Exception e)
                                        {
                                            PluginContext.Log.Error(e.ToString());
                                        }

                                // The payment type follows the record's kind, not which systems
                                // are enabled.
                                IPaymentType paymentType = order.isSberPayQR ? QrPaymentType : PaymentType;
                                
                                if (order.prepayment)
                                {
                                    // For prepayment, the earlier placeholder payment (of the type
                                    // GetSbpPrepaymentPaymentUrl gave it) is removed and the paid
                                    // code's type is added as an external prepayment item, so
                                    // ProcessPrepay can find it by type.
                                    SetType(PaymentType ?? QrPaymentType, order.orderId, 0M, 0M, 0M, PluginContext.Operations, false);
                                    SetType(paymentType, order.orderId, order.sum, order.sum, order.sum, PluginContext.Operations, true);
                                    order.status = OrderStatusEnum.PAID;
                                    order.auth_code = status.order_operation_params.FirstOrDefault()?.auth_code;
                                    order.operation_id = status.order_operation_params.FirstOrDefault()?.operation_id;
                                    Storage.Save();
                                    PluginContext.Log.Info("Process prepay");
                                    // ProcessPrepay gets a freshly fetched order, because SetType
                                    // has just changed its payments; the prepayment item is found
                                    // by paymentType's Id.
                                    PluginContext.Operations.ProcessPrepay(PluginContext.Operations.GetOrderById(order.orderId), PluginContext.Operations.GetOrderById(order.orderId).Payments.FirstOrDefault(a => a.Type.Id == paymentType.Id), PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                                    PluginContext.Operations.AddNotificationMessage("Order " + resOrder.Number + " was paid", "Sberbank");
                                }
                                else
                                {
                                    // Sets a payment of the paid type to the stored sum, with min
                                    // and max equal to it. For example, an existing SBP payment of
                                    // 1000 with order.sum 1500 is changed to 1500, a matching sum
                                    // is left as is, and a missing payment is added. PayOrder then
                                    // closes the refetched order.
                                    SetType(paymentType, order.orderId, order.sum, order.sum, order.sum, PluginContext.Operations, false);

                                    PluginContext.Operations.AddNotificationMessage("Order " + resOrder.Number + " was paid", "Sberbank");
                                    PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(order.orderId), true, PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                                    Storage.Save();
                                }
                            }
                            catch (PaymentActionFailedException ex)
                            {
                                PluginContext.Log.Error(ex.ToString());
                                PluginContext.Operations.AddWarningMessage("Не удалось закрыть заказ автоматически, ошибка " + ex.Message, "Sberbank");
                                // Putting the record back to NEW means a later tick polls it again
                                // and, while the bank still reports PAID, tries to close the order
                                // once more.
                                order.status = OrderStatusEnum.NEW;
                                
                                Storage.Save();
                            }
                            catch (EntityAlreadyInUseException)
                            {
                                PluginContext.Log.Info("Payment is temporarily impossible because the order is blocked");
                                PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты сбербанк QR необходимо выйти из режима заказа", "SberbankQR");
                                // As above: the next tick tries again.
                                order.status = OrderStatusEnum.NEW;
                                Storage.Save();
                            }
                            catch (Exception e)
                            {
                                PluginContext.Log.Error(e.ToString());
                                // Any other failure is logged and handled the same way, with the
                                // record back to NEW for another try.
                                order.status = OrderStatusEnum.NEW;
                                Storage.Save();
                            }
                        }

                        // A revoked code is marked CANCELED; since only NEW records are fetched,
                        // it is no longer polled.
                        if (status.order_state == "REVOKED")
                        {
                            order.status = OrderStatusEnum.CANCELED;
                            Storage.Save();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception outside the per-order try ends the whole pass, and the remaining
                // records wait for the next tick.
                PluginContext.Log.Error(e.ToString());
            }
            finally
            {
                // Always releases the guard, even after an exception, so the next tick can run.
                polling = 0;
            }
        }

        /// <summary>
        /// Generate BillCheque for 54-FZ
        /// </summary>
        /// <param name="orderId">Order ID</param>
        /// <returns></returns>
        public BillCheque BillCheque(Guid orderId)
        {
            PluginContext.Log.Info("BillCheque " + orderId.ToString());
            // Also called directly by the external operations to create a code before reading its
            // URL.
            var order = PluginContext.Operations.GetOrderById(orderId);

            // Under fz54, non-delivery orders get no QR at bill time, because CashCheque prints it
            // after the cash cheque instead; delivery orders always go on to GenerateQr.
            if (use_fz54 && !(order is IDeliveryOrder))
                return null;

            return GenerateQr(orderId);
        }

        private BillCheque GenerateQr(Guid orderId)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId);

                // Billed or storned orders get no new code.
                if (order.Status == OrderStatus.Billed || order.Status == OrderStatus.Storned)
                    return null;

                SberbankData sbpData = null;
                if (Properties.Settings.Default.SBPQR)
                {
                    sbpData = Storage.GetSbpData(orderId);
                    if (sbpData != null)
                    {
                        // An existing PAID record stops generation, so a paid order is never given
                        // a second code; an unpaid record is cancelled at the bank before a fresh
                        // one is made.
                        if (sbpData.status == OrderStatusEnum.PAID)
                            return null;
                        SberbankQrSbp.CancelAndReturn(orderId, true, true, true);
                    }
                }

                // SberPay's record is looked up only when no SBP record was found above.
                if (sbpData == null && Properties.Settings.Default.SberPayQR)
                {
                    sbpData = Storage.GetQrData(orderId);
                    if (sbpData != null)
                    {
                        if (sbpData.status == OrderStatusEnum.PAID)
                            return null;
                        SberbankQrSbp.CancelAndReturn(orderId, true, true, true);
                    }
                }

                var result = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);

                // An order that cannot be split for payment gets no code.
                if (result.CheckSplitRequiredResult == CheckSplitRequiredResult.SplitImpossible)
                    return null;

                // When pos is set, its trimmed value must match the point of sale name exactly,
                // including case. For example, " Bar " matches "Bar"; a null point of sale never
                // matches, so null is returned.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.pos))
                {
                    if (!Properties.Settings.Default.pos.Trim().Equals(result.PointOfSale?.Name))
                        return null;
                }

                // GetSum gives the amount left for the plugin's payment; delivery orders always
                // use the full ResultSum.
                var sum = GetSum(order);

                if (order is IDeliveryOrder)
                    sum = order.ResultSum;

                // A zero sum produces no code; any other value, including a negative one, goes on.
                if (sum == 0)
                    return null;

                var doc = new XElement("doc");
                // Tracks whether one code is already in doc, so an np element goes between the SBP
                // and SberPay codes when both are added.
                var responseReceived = false;

                PluginContext.Log.Info(
                    $"SberPayQR {Properties.Settings.Default.SberPayQR} SBPQR {Properties.Settings.Default.SBPQR} SberPayQR {Properties.Settings.Default.SberPayQR}");
                PluginContext.Log.Info($"responseRecieved {responseReceived}");
                PluginContext.Log.Info("order.Payments " + JsonConvert.SerializeObject(order.Payments));
                PluginContext.Log.Info($"order is delivery {order is IDeliveryOrder}");

                if (Properties.Settings.Default.SBPQR)
                {
                    // Without fz54 an SBP code is always requested. Under fz54 it is requested
                    // only when the order already carries the SBP payment type, or for delivery
                    // orders.
                    if (!Properties.Settings.Default.fz_54 ||
                        order.Payments.Any(x =>
                            x.Type.Id == PaymentType.Id) || order is IDeliveryOrder)
                    {
                        var response = SberbankQrSbp.GenerateQR(orderId, out var request, sum, false);

                        PluginContext.Log.Info("Пытаемся добавить SBPQR код");

                        if (response != null)
                        {
                            if (responseReceived)
                            {
                                doc.Add(new XElement("np"));
                            }
                            else
                            {
                                responseReceived = true;
                            }

                            doc.Add(new XElement("center", Properties.Settings.Default.text));
                            var qrCode = new XElement("qrcode", response.order_form_url);
                            qrCode.SetAttributeValue("size", Properties.Settings.Default.qrsize);
                            doc.Add(qrCode);
                            // The record is stored and saved before printing is decided, so the
                            // poller can follow the code even when nothing is printed.
                            Storage.AddData(new SberbankData
                            {
                                orderId = orderId,
                                response = response,
                                sum = sum,
                                request = request
                            });
                            Storage.Save(); sbpData = Storage.GetSbpData(orderId);

                            // The on-screen Helper is only given the URL and sum without fz54 and
                            // for non-delivery orders.
                            if (!use_fz54 && !(order is IDeliveryOrder))
                                Helper.Show(response.order_form_url, sum);

                            // The record read back from storage decides printing: if its printed
                            // flag is already set, null is returned and the SberPay block below is
                            // skipped too; otherwise the flag is set on that record.
                            if (sbpData.printed)
                            {
                                return null;
                            }
                            sbpData.printed = true;

                            PluginContext.Log.Info($"result responseRecieved {responseReceived}");
                        }
                    }
                }
                if (Properties.Settings.Default.SberPayQR)
                {
                    // Same rule as for SBP, but checked against the SberPay payment type.
                    if (!Properties.Settings.Default.fz_54 ||
                        order.Payments.Any(x =>
                            x.Type.Id == QrPaymentType.Id) || order is IDeliveryOrder)
                    {
                        PluginContext.Log.Info("Пытаемся добавить SberPayQR код");

                        var response = SberbankQrSbp.GenerateQR(orderId, out var request, sum, true);

                        if (response != null)
                        {
                            if (responseReceived)
                            {
                                doc.Add(new XElement("np"));
                            }
                            else
                            {
                                responseReceived = true;
                            }

                            doc.Add(new XElement("center", Properties.Settings.Default.payQR_text));
                            var qrCode = new XElement("qrcode", response.order_form_url);
                            qrCode.SetAttributeValue("size", Properties.Settings.Default.qrsize);
                            doc.Add(qrCode);
                            // Stored with isSberPayQR true, which is what GetQrData, the poller
                            // and CheckOrderAndReturn use to tell the two kinds apart.
                            Storage.AddData(new SberbankData
                            {
                                orderId = orderId,
                                response = response,
                                sum = sum,
                                request = request,
                                isSberPayQR = true
                            });
                            Storage.Save(); sbpData = Storage.GetQrData(orderId);

                            if (!use_fz54 && !(order is IDeliveryOrder))
                                Helper.Show(response.order_form_url, sum);

                            if (sbpData.printed)
                            {
                                return null;
                            }
                            sbpData.printed = true;

                            PluginContext.Log.Info($"result responseRecieved {responseReceived}");
                        }
                    }
                }
                // Both print targets can be used at once. With neither enabled, codes are still
                // generated and stored, but null is returned.
                if (responseReceived)
                {
                    if (Properties.Settings.Default.print_on_receipt_printer)
                    {
                        PluginContext.Log.Info("Printing on printer");
                        PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), doc, false);
                    }

                    if (Properties.Settings.Default.print_on_precheque)
                    {
                        PluginContext.Log.Info("Printing on precheque");
                        return new BillCheque
                        {
                            AfterFooter = doc
                        };
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure is logged and ends with null, so cheque printing carries on without
                // a QR.
                PluginContext.Log.Error(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Walks the payments in order. The first payment of an enabled plugin type returns its own
        /// sum; otherwise each payment is subtracted from ResultSum. For example, ResultSum 2000,
        /// cash 500 and SBP 1200 gives 1200; ResultSum 2000, cash 500 and card 300 gives 1200 too.
        /// </summary>
        private decimal GetSum(IOrder order)
        {
            var sum = order.ResultSum;

            foreach (var payment in order.Payments)
            {
                if (Properties.Settings.Default.SBPQR)
                {
                    if (payment.Type.Id == PaymentType?.Id)
                    {
                        return payment.Sum;
                    }
                }
                if (Properties.Settings.Default.SberPayQR)
                {
                    if (payment.Type.Id == QrPaymentType?.Id)
                    {
                        return payment.Sum;
                    }
                }
                sum -= payment.Sum;
            }

            return sum;
        }

        /// <summary>
        /// Function for changing the type of an already added payment
        /// </summary>
        /// <param name="type">Payment type</param>
        /// <param name="orderId">Order ID</param>
        /// <param name="sum">to sum</param>
        /// <param name="operations"></param>
        /// <param name="min">min payment sum</param>
        /// <param name="max">max payment sum</param>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool prepayment = false)
        {
            try
            {
                var resOrder = PluginContext.Operations.GetOrderById(orderId);
                var session = operations.CreateEditSession();
                var find = resOrder.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
                if (find != null)
                {
                    // A zero sum means delete the payment of this type.
                    if (sum == 0)
                    {
                        PluginContext.Log.InfoFormat("Delete type {0}", find.Type.Name);
                        session.DeletePaymentItem(find, resOrder);
                    }
                    else
                    {
                        // An unchanged sum returns without submitting the session.
                        if (find.Sum == sum)
                            return;
                        PluginContext.Log.InfoFormat("Change type {0}", find.Type.Name);
                        session.ChangePaymentItemSum(sum, min, max, find, resOrder);
                    }
                    operations.SubmitChanges(session, operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                    
                }
                else if (sum == 0)
                {
                    // No payment of this type: there is nothing to delete.
                    PluginContext.Log.InfoFormat("No type {0} to delete", type.Name);
                }
                else if (sum != 0)
                {
                    // The prepayment flag chooses an external payment item, which is what
                    // ProcessPrepay in state_callback looks for; otherwise an ordinary payment
                    // item is added.
                    if (prepayment)
                    {
                        PluginContext.Log.InfoFormat("add prepayment type {0}", type.Name);
                        session.AddExternalPaymentItem(sum, false, null, null, type, resOrder);
                        operations.SubmitChanges(session, operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                    }
                    else
                    {
                        PluginContext.Log.InfoFormat("add type {0}", type.Name);
                        session.AddPaymentItem(sum, null, type, resOrder);
                        operations.SubmitChanges(session, operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                    }
                }
            }
            catch (AuthenticationException ex)
            {
                // The operator is told that default_pin is not configured, and the exception is
                // rethrown to the caller, whose own catch then decides what happens.
                PluginContext.Operations.AddNotificationMessage("Не удалось добавить тип оплаты, так как не настроен default_pin " + Properties.Settings.Default.default_pin, "Sberbank");
                PluginContext.Log.Error(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Current screen in Front.exe. It can be different type of screens.
        /// IScreen interface provide base properties which available for all screens.  
        /// </summary>
        public static IScreen CurrentScreen { get; set; }

        /// <summary>
        /// Keeps the latest screen in CurrentScreen, and hides the Helper window when the order
        /// edit screen opens.
        /// </summary>
        public void OnNext(IScreen value)
        {
            CurrentScreen = value;
            if (value is IOrderEditScreen)
            {
                Helper.Hide();
            }
        }

        /// <summary>
        /// Errors from the observed screen and order streams are ignored.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        /// <summary>
        /// Completion of the observed streams is ignored as well.
        /// </summary>
        public void OnCompleted()
        {
        }

        /// <summary>
        /// Subscribed only under fz54. Only updates that leave an order billed or storned trigger
        /// the cancellation of codes whose payment type the order does not carry.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            if (value.EventType == EntityEventType.Update)
            {
                if (value.Entity.Status == OrderStatus.Billed || value.Entity.Status == OrderStatus.Storned)
                {
                    CheckOrderAndReturn(value.Entity.Id);
                }
            }
        }

        /// <summary>
        /// Does nothing when the process already has a WPF Application; then ownsUiDispatcher stays
        /// false.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (System.Windows.Application.Current != null)
                return;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the Application running after its windows close,
                    // until ShutdownUiDispatcher ends it.
                    var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };

                    System.Windows.StartupEventHandler startupHandler = null;
                    // The handler signals that Run has started and unhooks itself, so it fires
                    // only once.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };

                    app.Startup += startupHandler;
                    app.Run();
                });
                // WPF needs an STA thread, so the apartment state is set before the thread starts.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // Blocks the constructor until the Application has raised Startup. The event is
                // disposed only after Set has already happened.
                uiThreadStartedSignal.WaitOne();
                ownsUiDispatcher = true;
            }
        }

        private static void ShutdownUiDispatcher()
        {
            // Only the Application this plugin started is shut down; a host's own is left running.
            if (ownsUiDispatcher)
                System.Windows.Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }
    }
}
