/*
 * Connects the terminal to QR payment. A bill print or an external call creates a payment link for
 * the order's outstanding sum, which is stored through Storage, printed and shown on a customer
 * display. A timer, which fastfood mode does not start, polls every stored NEW record. Once a
 * record reads PAID, the timer adds the QR payment type to the order and either pays the order or
 * books a prepayment. Cash cheques and closed orders send unpaid links to CancelAndReturn, and a
 * cafe session opening clears the store. PaymentType relies on the static paymentProcessor, so it
 * returns null until the constructor creates the processor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.SberbankQrPlugin.Helpers;
using Newtonsoft.Json;
using Resto.Front.Api.UI;
using System.Diagnostics;
using System.Net;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;
using Resto.Front.Api.SberbankQrV3Plugin;
using Resto.Front.Api.SberbankQrPlugin.Properties;
using System.Windows;

namespace Resto.Front.Api.SberbankQrPlugin
{
   [PluginLicenseModuleId(21040818)]
   public class SberbankQrPlugin : IFrontPlugin
   {
      private static readonly PluginLogger _logger = new PluginLogger("SberbankQrPlugin");

      /// <summary>
      /// Holds every subscription and registration made in the constructor; Dispose pops them, so
      /// they are released in the reverse order of creation.
      /// </summary>
      private readonly Stack<IDisposable> subscriptions;

      /// <summary>
      /// Volatile so that the timer callback, which runs on a thread-pool thread, sees the flag set
      /// by Dispose and stops polling.
      /// </summary>
      private volatile bool disposed = false;

      private Timer timer;

      /// <summary>
      /// 1 while a polling pass runs; a tick that comes meanwhile returns at once.
      /// </summary>
      private int polling;
      private static SberbankPaymentProcessor paymentProcessor;

      /// <summary>
      /// Set once this plugin has started its own WPF Application; only that one is shut down.
      /// </summary>
      private static bool ownsUiDispatcher;

      /// <summary>
      /// Resolved on every read: the first active type under the processor's key, or null when the
      /// processor does not exist yet or the lookup returns nothing.
      /// </summary>
      public static IPaymentType PaymentType
      {
        get
        {
            var paymentSystem = paymentProcessor?.PaymentSystemKey;
            if (paymentSystem == null)
              return null;

            var types = PluginContext.Operations.GetActivePaymentTypes(paymentSystem);
            if (types == null)
              return null;

            return types.FirstOrDefault();
        }
      }

      /// <summary>
      /// The flag is set first, so a tick that starts during teardown returns at once; then the
      /// timer stops, the subscriptions are released and the UI dispatcher ends.
      /// </summary>
      public void Dispose()
      {
         disposed = true;
         if (timer != null)
         {
            timer.Dispose();
            timer = null;
         }

         while (subscriptions.Count > 0)
         {
            subscriptions.Pop().Dispose();
         }

         ShutdownUiDispatcher();
      }

      public SberbankQrPlugin()
      {
         subscriptions = new Stack<IDisposable>();
         _logger.Info("SberbankQrPlugin started...");
         LogSettings();
         subscriptions.Push(
             PluginContext.Notifications
               .BillChequePrinting
               .Subscribe(BillCheque));

         subscriptions.Push(
             PluginContext.Notifications
               .CafeSessionOpening
               .Subscribe(_ =>
               {
                  // Stored link records belong to the previous session, so all of them are dropped
                  // and the emptied store is written.
                  Storage.RemoveAllData();
                  Storage.Save();
               }));

         subscriptions.Push(
             PluginContext.Notifications
               .CashChequePrinting
               .Subscribe(CashCheque));

         if (!Settings.Default.fastfood)
         {
            // The first tick runs at once, then repeats every configured interval.
            timer = new Timer(state_callback, null, TimeSpan.FromSeconds(0), Settings.Default.interval);
         }

         // Applies to every later HTTPS connection in the whole process, not only to this plugin's
         // connections.
         ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

         subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<Guid, string>("SbpPluginOperations", "GetSbpPaymentUrl", context =>
         {
            var orderId = context.Item1;
            _logger.InfoOrder("GetSbpPaymentUrl", orderId);

            var watch = new Stopwatch();
            watch.Start();
            // Checks every 100 ms for up to 3 seconds, about 30 tries, for a NEW record stored by
            // the bill printing path. The URL is returned as soon as one appears; otherwise the
            // call fails with NOT FOUND.
            while (watch.Elapsed < TimeSpan.FromSeconds(3))
            {
               SberbankData data = Storage.GetData(orderId, OrderStatusEnum.NEW);

               if (data == null)
               {
                  Thread.Sleep(100);
               }
               else
               {
                  _logger.InfoOrder("GetSbpPaymentUrl: " + data?.response?.status.order_form_url, orderId);
                  return data.response?.status.order_form_url;
               }
            }

            _logger.InfoOrder("GetSbpPaymentUrl exception: payment url was not found", orderId);

            throw new Exception("NOT FOUND");
         }));

         subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("SbpPluginOperations", "CancelSBPPayment", context =>
         {
            _logger.Info("CancelSBPPayment");
            // Only sets a static flag on the processor and answers with an empty string.
            SberbankPaymentProcessor.Cancel = true;
            return "";
         }));

         subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<Guid, string>("SbpPluginOperations", "SmartGetSbpPaymentUrl", context =>
         {
            var orderId = context.Item1;
            _logger.InfoOrder("SmartGetSbpPaymentUrl", orderId);

            // Creates the link at once instead of waiting for a bill print; in fastfood mode
            // BillCheque makes nothing, so only an earlier record can supply a URL.
            BillCheque(orderId);

            var data = Storage.GetData(orderId);

            if (data != null)
            {
               return data.response?.status.order_form_url;
            }

            throw new Exception("NOT FOUND");
         }));

         subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("SbpPluginOperations", "GetSbpPrepaymentPaymentUrl", context =>
         {
            var args = context.Item1;
            _logger.Info("GetSbpPrepaymentPaymentUrl: " + args);
            var request = JsonConvert.DeserializeObject<GetSbpPrepaymentPaymentUrlRequest>(args);

            // The QR payment is set to the requested sum before the link is made, because GetSum
            // returns an existing QR payment's sum as it is: a request for 500 gives a payment of
            // 500, so the link is also for 500.
            SetType(PaymentType, request.orderId, request.sum, request.sum, request.sum, PluginContext.Operations, false);

            BillCheque(request.orderId);

            var data = Storage.GetData(request.orderId);

            if (data != null)
            {
               // Marks the record so that the timer books it as a prepayment rather than paying
               // the whole order.
               data.prepayment = true;
               Storage.Save();
               return data.response?.status.order_form_url;
            }

            throw new Exception("NOT FOUND");
         }));

         // Until this line runs, PaymentType returns null.
         paymentProcessor = new SberbankPaymentProcessor();

         subscriptions.Push(
            PluginContext.Operations.RegisterPaymentSystem(
               paymentProcessor,
               false,
               default(FiscalPaymentTypeGroup)
            )
         );

         Helper.Hide();
         InitializeUiDispatcher();
      }

      /// <summary>
      /// Writes every setting to the log in one line. Passwords, the client secret and tokens pass
      /// through MaskSecret, so only whether each one is set is logged. A failure is logged and
      /// does not stop the constructor.
      /// </summary>
      private void LogSettings()
      {
         try
         {
            _logger.Info("Current settings: " +
                         $"{nameof(Settings.Default.interval)} = {Settings.Default.interval}, " +
                         $"certificate_path = {Settings.Default.certificate_path}, " +
                         $"{nameof(Settings.Default.fastfood)} = {Settings.Default.fastfood}, " +
                         $"id_qr = {Settings.Default.id_qr}, " +
                         $"terminal_id = {Settings.Default.terminal_id}, " +
                         $"certificate_password = {MaskSecret(Settings.Default.certificate_password)}, " +
                         $"client_id = {Settings.Default.client_id}, " +
                         $"client_secret = {MaskSecret(Settings.Default.client_secret)}, " +
                         $"qrsize = {Settings.Default.qrsize}, " +
                         $"{nameof(Settings.Default.qr_display_type)} = {Settings.Default.qr_display_type}, " +
                         $"qr_display_com = {Settings.Default.qr_display_com}, " +
                         $"customer_qr_type = {Settings.Default.customer_qr_type}, " +
                         $"customer_qr_url = {Settings.Default.customer_qr_url}, " +
                         $"{nameof(Settings.Default.print_on_precheque)} = {Settings.Default.print_on_precheque}, " +
                         $"{nameof(Settings.Default.print_on_receipt_printer)} = {Settings.Default.print_on_receipt_printer}, " +
                         $"before_qr_text = {Settings.Default.before_qr_text}, " +
                         $"before_qr_size = {Settings.Default.before_qr_size}, " +
                         $"after_qr_text = {Settings.Default.after_qr_text}, " +
                         $"after_qr_size = {Settings.Default.after_qr_size}, " +
                         $"{nameof(Settings.Default.after_qr_empty_lines)} = {Settings.Default.after_qr_empty_lines}, " +
                         $"server_scope = {Settings.Default.server_scope}, " +
                         $"token_create_scope = {Settings.Default.token_create_scope}, " +
                         $"token_status_scope = {Settings.Default.token_status_scope}, " +
                         $"token_revoke_scope = {Settings.Default.token_revoke_scope}, " +
                         $"token_cancel_scope = {Settings.Default.token_cancel_scope}, " +
                         $"token_create = {MaskSecret(Settings.Default.token_create)}, " +
                         $"{nameof(Settings.Default.token_create_expires)} = {Settings.Default.token_create_expires}, " +
                         $"token_status = {MaskSecret(Settings.Default.token_status)}, " +
                         $"{nameof(Settings.Default.token_status_expires)} = {Settings.Default.token_status_expires}, " +
                         $"token_revoke = {MaskSecret(Settings.Default.token_revoke)}, " +
                         $"{nameof(Settings.Default.token_revoke_expires)} = {Settings.Default.token_revoke_expires}, " +
                         $"token_cancel = {MaskSecret(Settings.Default.token_cancel)}, " +
                         $"{nameof(Settings.Default.token_cancel_expires)} = {Settings.Default.token_cancel_expires}, " +
                         $"token_payload = {MaskSecret(Settings.Default.token_payload)}, " +
                         $"{nameof(Settings.Default.token_payload_expires)} = {Settings.Default.token_payload_expires}");
         }
         catch (Exception ex)
         {
            _logger.Error("Error on log settings", ex);
         }
      }

      /// <summary>
      /// Gives &lt;empty&gt; for null or empty text and &lt;set&gt; for anything else, so the value
      /// itself never reaches the log.
      /// </summary>
      internal static string MaskSecret(string value)
      {
         return string.IsNullOrEmpty(value) ? "<empty>" : "<set>";
      }

      /// <summary>
      /// Runs when a cash cheque prints. If the order has no payment of the QR type, its link goes
      /// to CancelAndReturn; the display is cleared in either case. Returning null leaves the
      /// cheque unchanged, and errors are only logged.
      /// </summary>
      public CashCheque? CashCheque(Guid orderId)
      {
         try
         {
            if (Settings.Default.fastfood)
               return null;

            _logger.InfoOrder("CashCheque", orderId);

            var order = PluginContext.Operations.GetOrderById(orderId);
            Storage.GetData(orderId);

            if (order.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id) == null)
               SberbankQr.CancelAndReturn(orderId);

            Helper.Hide();
         }
         catch (Exception ex)
         {
            _logger.ErrorOrder("Error on cash cheque printing", orderId, ex);
         }
         return null;
      }

      /// <summary>
      /// One polling pass over the stored NEW records. The state is requested first, then the order
      /// is checked. A record with no response or no order_id, or whose order no longer exists,
      /// becomes CANCELED. A closed order goes to CancelAndReturn. A null state waits for the next
      /// tick. A tick that comes while the previous pass still runs is skipped.
      /// </summary>
      private void state_callback(object? s)
      {
         if (disposed || Interlocked.Exchange(ref polling, 1) == 1)
            return;
         try
         {
            foreach (var data in Storage.GetData(OrderStatusEnum.NEW).Where(a => a.status == OrderStatusEnum.NEW))
            {
               if (data.response == null || string.IsNullOrEmpty(data.response.status.order_id))
               {
                  data.status = OrderStatusEnum.CANCELED;
                  Storage.Save();
                  continue;
               }

               OrderResponse? order = SberbankQr.GetState(data.response);

               var realorder = PluginContext.Operations.TryGetOrderById(data.orderId);
               if (realorder == null)
               {
                  data.status = OrderStatusEnum.CANCELED;
                  Storage.Save();
                  continue;
               }

               if (realorder.Status == OrderStatus.Closed)
               {
                  SberbankQr.CancelAndReturn(realorder.Id);
                  continue;
               }

               if (order == null)
                  continue;

               // Only PAID leads to action; any other state leaves the record NEW, to be checked
               // again on the next tick.
               if (order.status?.order_state == "PAID")
               {
                  try
                  {
                     // The sum-0 call deletes any existing QR item, and the item is then added
                     // back as an external prepayment item for the stored sum, which ProcessPrepay
                     // books.
                     if (data.prepayment)
                     {
                        SetType(PaymentType, data.orderId, 0, 0, 0, PluginContext.Operations, false);
                        SetType(PaymentType, data.orderId, data.sum, data.sum, data.sum, PluginContext.Operations, true);
                        data.status = OrderStatusEnum.PAID;
                        data.auth_code = order.status.order_operation_params.FirstOrDefault()?.auth_code;
                        data.operation_id = order.status.order_operation_params.FirstOrDefault()?.operation_id;
                        Storage.Save();
                        _logger.InfoOrder("Process prepay", data.orderId);
                        PluginContext.Operations.ProcessPrepay(PluginContext.Operations.GetOrderById(data.orderId), 
                           PluginContext.Operations.GetOrderById(data.orderId).Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id), CredentialsHelper.GetCredentials(), null);
                        PluginContext.Operations.AddNotificationMessage($"Order {realorder.Number.ToString()} was paid", "Sberbank");
                     }
                     else
                     {
                        // For full payment, the QR item is set to the stored sum, then PayOrder
                        // pays the order with it.
                        SetType(PaymentType, data.orderId, data.sum, data.sum, data.sum, PluginContext.Operations, false);
                        data.status = OrderStatusEnum.PAID;
                        data.auth_code = order.status.order_operation_params.FirstOrDefault()?.auth_code;
                        data.operation_id = order.status.order_operation_params.FirstOrDefault()?.operation_id;
                        Storage.Save();
                        PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(data.orderId), true, CredentialsHelper.GetCredentials());
                        PluginContext.Operations.AddNotificationMessage($"Order {realorder.Number.ToString()} was paid", "Sberbank");
                     }
                  }
                  catch (EntityAlreadyInUseException ex)
                  {
                     _logger.WarnOrder("Order is locked, the Sberbank QR payment cannot be added until the order mode is closed", data.orderId, ex);
                     PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты сбербанк QR необходимо выйти из режима заказа", "SberbankQR");
                  }
                  catch (Exception ex)
                  {
                     _logger.ErrorOrder("Error on process paid order", data.orderId, ex);
                  }
               }
            }
         }
         catch (Exception ex)
         {
            _logger.Error("Error on check orders state", ex);
         }
         finally
         {
            polling = 0;
         }
      }

      /// <summary>
      /// Runs when a bill prints and from the external operations. Any earlier link for the order
      /// goes to CancelAndReturn; a new link is then made for the outstanding sum, stored, shown
      /// and printed. Nothing is made in fastfood mode or when the sum is 0.
      /// </summary>
      public BillCheque? BillCheque(Guid orderId)
      {
         try
         {
            if (Settings.Default.fastfood)
               return null;

            if (Storage.GetData(orderId) != null)
            {
               SberbankQr.CancelAndReturn(orderId);
            }

            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            decimal sum = GetSum(order);
            if (sum == 0)
               return null;

            var result = SberbankQr.GenerateQR(orderId, out var request, sum);
            if (result != null)
            {
               // Printed layout inside doc: the before text in an element named by before_qr_size,
               // then the qrcode element with a size attribute, then the after text in an element
               // named by after_qr_size.
               var xml = new XElement("doc");
               var before_qr = new XElement(Settings.Default.before_qr_size);
               before_qr.Add(new XElement("center", Settings.Default.before_qr_text));
               var after_qr = new XElement(Settings.Default.after_qr_size);
               after_qr.Add(new XElement("center", Settings.Default.after_qr_text));
               xml.Add(before_qr);

               var qr = new XElement("qrcode", result.status.order_form_url);
               qr.SetAttributeValue("size", Settings.Default.qrsize);
               xml.Add(qr);
               xml.Add(after_qr);
               // Keeps the response, sum and request so that the timer and the external calls can
               // find the link by order id.
               Storage.AddData(new SberbankData { orderId = orderId, response = result, sum = sum, request = request });
               Storage.Save();
               Helper.Show(result.status.order_form_url, sum);

               if (Settings.Default.print_on_receipt_printer)
               {
                  PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), xml);
               }

               if (Settings.Default.print_on_precheque)
               {
                  _logger.InfoOrder("Printing on precheque: " + result.status.order_form_url, orderId);
                  // The layout goes after the bill footer; without print_on_precheque the bill
                  // prints unchanged.
                  return new BillCheque
                  {
                     AfterFooter = xml
                  };
               }
            }
         }
         catch (Exception ex)
         {
            _logger.ErrorOrder("Error on print bill cheque", orderId, ex);
         }


         return null;
      }

      /// <summary>
      /// Starts from ResultSum and subtracts payments in their listed order, but returns the first
      /// QR-type payment's sum as soon as it appears. Example: ResultSum 1000 with cash 300 gives
      /// 700; with cash 300 followed by QR 500 it gives 500.
      /// </summary>
      private decimal GetSum(IOrder order)
      {
         decimal sum = order.ResultSum;
         foreach (var payment in order.Payments)
         {
            if (payment.Type.Id == PaymentType.Id)
               return payment.Sum;

            sum = sum - payment.Sum;
         }
         return sum;
      }

      /// <summary>
      /// With an existing item of the type, a sum of 0 deletes it and any other sum changes its
      /// sum, minimum and maximum. With no item, a nonzero sum adds an external prepayment item or
      /// a regular payment item. A sum of 0 with no item changes nothing and submits nothing.
      /// </summary>
      public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool prepayment = false)
      {
         var order = PluginContext.Operations.GetOrderById(orderId);
         var session = operations.CreateEditSession();
         var exists = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
         if (exists != null)
         {
            if (sum == 0)
            {
               _logger.InfoOrder("Delete type " + exists.Type.Name, order);
               session.DeletePaymentItem(exists, order);
            }
            else
            {
               _logger.InfoOrder("Change type " + exists.Type.Name, order);
               session.ChangePaymentItemSum(sum, min, max, exists, order);
            }
            operations.SubmitChanges(session, CredentialsHelper.GetCredentials());
         }
         else if (sum != 0)
         {
            if (prepayment)
            {
               _logger.InfoOrder("add prepayment type " + type.Name, order);
               session.AddExternalPaymentItem(sum, false, null, null, type, order, null);
               operations.SubmitChanges(session, CredentialsHelper.GetCredentials());
            }
            else
            {
               _logger.InfoOrder("add type " + type.Name, order);
               session.AddPaymentItem(sum, null, type, order);
               operations.SubmitChanges(session, CredentialsHelper.GetCredentials());
            }
         }
      }

      /// <summary>
      /// When the host has no WPF Application, one runs on a new STA thread, as WPF requires. The
      /// caller waits until Startup fires, so Application.Current is set on return.
      /// OnExplicitShutdown keeps the Application alive after windows close until
      /// ShutdownUiDispatcher ends it.
      /// </summary>
      private static void InitializeUiDispatcher()
      {
         if (Application.Current != null)
            return;

         using (var uiThreadStartedSignal = new ManualResetEvent(false))
         {
            var thread = new Thread(() =>
            {
               var app = new Application
               {
                  ShutdownMode = ShutdownMode.OnExplicitShutdown
               };

               StartupEventHandler? startupHandler = null;
               startupHandler = (_, _) =>
               {
                  uiThreadStartedSignal.Set();
                  app.Startup -= startupHandler!;
               };

               app.Startup += startupHandler;
               app.Run();
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            uiThreadStartedSignal.WaitOne();
            ownsUiDispatcher = true;
         }
      }

      /// <summary>
      /// Queues the shutdown on the UI dispatcher the plugin started and returns without waiting
      /// for it; a host's own Application is left running.
      /// </summary>
      private static void ShutdownUiDispatcher()
      {
         if (ownsUiDispatcher)
            Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
      }
   }
}
