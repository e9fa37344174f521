namespace Resto.Front.Api.WebMoneyPlugin
{
    using Newtonsoft.Json.Linq;
    using QRCoder;
    using Resto.Front.Api.Attributes;
    using Resto.Front.Api.Attributes.JetBrains;
    using Resto.Front.Api.Data.Cheques;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Screens;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Data.View;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.Extensions;
    using Resto.Front.Api.UI;
    using Resto.Front.Api.WebMoneyPlugin.Properties;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using System.Xml.Serialization;

    public sealed class WebMoneyPaymentProcessorDeposit : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Отдает постоянное null время жизни службы, чтобы одиекты маршала можно было оставить живыми
        /// до момента вызова Dispose.
        /// </summary>
        /// <returns>Неистекающее время аренды.</returns>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region [ -- Const -- ]
        private const string paymentSystemKey = "WebMoney";

        private const string paymentSystemName = "WebMoney";
        #endregion

        #region [ -- IPaymentProcessor – -- ]
        public string PaymentSystemKey
        {
            get
            {
                return paymentSystemKey;
            }
        }

        public string PaymentSystemName
        {
            get
            {
                return paymentSystemName;
            }
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            Helper.Hide();
            // This flow runs only when use_fz54 is off and the plugin is not in fastfood mode. In
            // every other case CollectData does nothing and Pay drives the whole flow.
            if (!WebMoneyPlugin.use_fz54)
            {
                if (!Settings.Default.IsFastfood)
                {
                    int? menu = viewManager.ShowChooserPopup(
                        "Выберите действие",
                        new List<string> {
                           "Проверить оплату по QR коду",
                           "Распечатать/отобразить новый QR код",
                           "Оплата по коду клиента"
                       }, -1, ButtonWidth.Threefold);

                    // ShowChooserPopup returns a negative index on cancel. Throwing here aborts
                    // adding the payment.
                    if (menu < 0)
                    {
                        throw new PaymentActionFailedException("Действие отменено");
                    }

                    switch (menu)
                    {
                        case 0:
                            WebmoneyData webmoneyData = Storage.GetData(orderId, OrderStatusEnum.New);
                            if (webmoneyData == null)
                            {
                                throw new PaymentActionFailedException("Заказ не создан");
                            }

                            WebMoney.CheckPayment(orderId, webmoneyData.number, viewManager, context, null);
                            break;
                        case 1:
                            // Each PTypes entry has the form "code|caption". Captions are shown to
                            // the cashier, and the code at the same index is sent to the service.
                            // An entry without '|' throws IndexOutOfRangeException.
                            var types = Settings.Default.PTypes.Cast<string>().Select(a => a.Split('|')[1]).ToList();
                            int? idType = viewManager.ShowChooserPopup("Выберите тип оплаты", types, -1, ButtonWidth.Threefold);
                            if (idType < 0)
                            {
                                throw new PaymentActionFailedException("Действие отменено");
                            }

                            // idType is the same index into the same list, so the code and the
                            // caption stay aligned as long as PTypes does not change between the
                            // two reads.
                            string sType = Settings.Default.PTypes.Cast<string>().Select(a => a.Split('|')[0]).ToList()[idType.Value];

                            string number = DateTime.Now.ToString("ddMMyyyyHHmm") + PluginContext.Operations.GetOrderById(orderId).Number.ToString();
                            number = number.TrimStart('0');

                            // The previous remote order is rejected before a new QR is issued, so
                            // a stale code cannot be paid as well.
                            Storage.RejectData(orderId);
                            string qr = WebMoney.GetQrCode(orderId, PluginContext.Operations.GetOrderById(orderId).ResultSum, sType, number);
                            if (Settings.Default.print_on_slip)
                            {
                                printer.Print(new ReceiptSlip
                                {
                                    Doc = new XElement("qrcode", qr)
                                });
                            };
                            Helper.Show(qr, PluginContext.Operations.GetOrderById(orderId).ResultSum);
                            Storage.AddData(new WebmoneyData { orderId = orderId, number = number, status = OrderStatusEnum.New, sum = PluginContext.Operations.GetOrderById(orderId).ResultSum, type = sType });
                            Storage.Save();
                            // This throw is deliberate. The payment is not added now, and the
                            // cashier has to run the check option after the guest pays.
                            throw new PaymentActionFailedException("Проведите заказ и проверьте оплату снова");
                        case 2:
                            PluginContext.Operations.AddNotificationMessage("Выберите сумму к оплате и нажмите оплатить", "Webmoney");
                            // No number is stored yet. Pay fills it in from the token response
                            // after scanning the guest's code.
                            Storage.AddData(new WebmoneyData { orderId = orderId, status = OrderStatusEnum.New, sum = PluginContext.Operations.GetOrderById(orderId).ResultSum, type = "client" });
                            Storage.Save();
                            break;
                    }
                }
            }
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                if (Settings.Default.IsFastfood)
                    return;
                if (WebMoneyPlugin.use_fz54)
                {
                    // In use_fz54 mode the payment item is forced to the full order sum using the
                    // PIN from settings.
                    operations.ChangePaymentItemSum(order.ResultSum, 0m, order.ResultSum,
                        paymentItem,
                        order, operations.AuthenticateByPin(Settings.Default.default_pin));
                }
                else
                {
                    // The rollback data is the service response stored by the payment check. Its
                    // invoice amount replaces the item sum so that the item matches what was
                    // actually paid.
                    W3sresponse resp = context.GetRollbackData<W3sresponse>();
                    if (resp != null)
                    {

                        operations.ChangePaymentItemSum(resp.Invoices.Amount, resp.Invoices.Amount, resp.Invoices.Amount,
                            paymentItem,
                            order, operations.AuthenticateByPin(Settings.Default.default_pin));
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
            }
            finally
            {
                PluginContext.Log.Info("Finally for OnPaymentAdded");
            }
        }

        /// <summary>
        /// This returns null both when no id is given and when the order is not found.
        /// </summary>
        private static IOrder GetOrderSafe(Guid? orderId)
        {
            return orderId != null ? PluginContext.Operations.TryGetOrderById(orderId.Value) : null;
        }

        public void Pay(decimal sum,
            [NotNull] IOrder order,
            [NotNull] IPaymentItem paymentItem,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            try
            {
                Helper.Hide();
                // A pending (New) record is preferred over a Paid one. Either record is reused
                // only if its sum matches the sum being paid now.
                WebmoneyData webmoneyData = Storage.GetData(order.Id, OrderStatusEnum.New) ?? Storage.GetData(order.Id, OrderStatusEnum.Paid);
                if (webmoneyData != null)
                {
                    // A record for a different sum belongs to an earlier attempt. Its remote order
                    // is rejected and the local record is dropped so that a fresh code is created.
                    if (webmoneyData.sum != sum)
                    {
                        Storage.RejectData(order.Id);
                        webmoneyData = null;
                        Storage.RemoveData(order.Id);
                    }
                    else
                    {
                        if (webmoneyData.status == OrderStatusEnum.Paid)
                        {
                            PluginContext.Log.Info("Payment success");
                            return;
                        }
                    }
                }
                // In table mode a Paid record with a matching sum means the money was already
                // confirmed, for example through CollectData. In fastfood mode this check does not
                // apply, because a Paid record has already returned above.
                if (!Settings.Default.IsFastfood && webmoneyData?.status == OrderStatusEnum.Paid)
                {
                    PluginContext.Log.Info("Payment success");
                    return;
                }
                string number = null;

                // A stored QR means a code was already shown for this sum, so the menu is skipped
                // and polling resumes for the existing order number.
                if (webmoneyData?.qr == null)
                {
                    int menu = -1;
                    if (Settings.Default.IsFastfood)
                    {
                        // The order number is the time to the minute followed by the POS order
                        // number. For example, 05.03.2024 14:07 with order 12 gives "050320241407"
                        // + "12" = "05032024140712", and after trimming the leading zero it
                        // becomes "5032024140712". Two requests for the same order within one
                        // minute produce the same number.
                        number = DateTime.Now.ToString("ddMMyyyyHHmm") + order.Number.ToString();
                        number = number.TrimStart('0');

                        menu = viewManager.ShowChooserPopup(
                            "Выберите действие",
                            new List<string> {
                           "Оплата по QR коду",
                           "Оплата по коду клиента"
                            }, -1, ButtonWidth.Threefold);
                    }
                    else
                    {
                        // Outside fastfood mode the QR was already issued from CollectData, so
                        // only the guest-code branch is reachable here.
                        menu = 1;
                    }

                    if (menu < 0)
                    {
                        throw new PaymentActionFailedException("Действие отменено");
                    }

                    if (menu == 0)
                    {
                        var types = Settings.Default.PTypes.Cast<string>().Select(a => a.Split('|')[1]).ToList();
                        int? idType = viewManager.ShowChooserPopup("Выберите тип оплаты", types, -1, ButtonWidth.Threefold);
                        if (idType < 0)
                        {
                            throw new PaymentActionFailedException("Действие отменено");
                        }

                        string sType = Settings.Default.PTypes.Cast<string>().Select(a => a.Split('|')[0]).ToList()[idType.Value];

                        // Any earlier remote order for this POS order is rejected before a new QR
                        // is requested, so only one code can be paid.
                        Storage.RejectData(order.Id);
                        string qr = WebMoney.GetQrCode(order.Id, sum, sType, number);
                        if (webmoneyData == null)
                        {
                            webmoneyData = new WebmoneyData { number = number, orderId = order.Id, status = OrderStatusEnum.New, sum = sum, type = sType, qr = qr };
                            Storage.AddData(webmoneyData);
                        }
                        else
                        {
                            webmoneyData.qr = qr;
                            webmoneyData.sum = sum;
                            webmoneyData.type = sType;
                        }
                        Storage.Save();

                        ReceiptSlip receiptSlip = new ReceiptSlip();
                        PluginContext.Log.Info(qr);
                        receiptSlip.Doc = new XElement("qrcode", qr);
                        PluginContext.Log.Info(qr);
                        if (Settings.Default.print_on_slip)
                        {
                            printer.Print(receiptSlip);
                        };
                        Helper.Show(qr, sum);
                    }

                    if (menu == 1)
                    {
                        if (!Settings.Default.IsFastfood)
                        {
                            webmoneyData = Storage.GetData(order.Id, OrderStatusEnum.Paid);
                            if (webmoneyData != null)
                            {
                                PluginContext.Log.Info("Payment success");
                                return;
                            }
                        }

                        string trackData = (viewManager.ShowInputDialog("Считайте QR код покупателя", InputDialogTypes.Card) as CardInputDialogResult)?.Track2;

                        if (trackData == null)
                        {
                            throw new PaymentActionFailedException("Не считан код");
                        }

                        Storage.RejectData(order.Id);
                        // If the token payment returns no order id, number stays null, and later
                        // status checks then run with a null number.
                        number = WebMoney.TokenPayment(trackData, sum)?.TokenPayment?.Orderid;
                        webmoneyData = new WebmoneyData { number = number, orderId = order.Id, status = OrderStatusEnum.New, sum = sum, type = "client" };
                        Storage.AddData(webmoneyData);
                        Storage.Save();
                    }

                }

                DateTime st = DateTime.Now;

                CancellationTokenSource source = new CancellationTokenSource();
                CardWindow card = null;
                CancellationToken token = source.Token;

                PluginContext.Log.Info("Pay :: Open CardWindow.");


                // The window is shown modally on the WPF dispatcher while this thread keeps
                // polling. ShowDialog returns only when the window closes, and the Cancel that
                // follows is what stops the loop above.
                Task task = new Task(() =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            card = new CardWindow();
                            card.ShowDialog();
                            source.Cancel();
                        }
                        catch (Exception e)
                        {
                            PluginContext.Log.Info(e.ToString());
                        }
                    });
                });

                task.Start();

                PluginContext.Log.Info("Pay :: Open Task start CardWindow.");

                while (true)
                {
                    // This is checked before each poll, so closing the window can take up to one
                    // 15-second sleep to take effect.
                    if (token.IsCancellationRequested)
                    {
                        throw new PaymentActionFailedException("Операция отменена");
                    }
                    try
                    {
                        // Polls every 15 seconds until the status is non-zero, the cashier closes
                        // the window, or 10 minutes have passed since the start. Each zero status
                        // is thrown and caught below, so a failed check and an unpaid order are
                        // handled the same way.
                        decimal status = WebMoney.CheckPayment(order.Id, webmoneyData.number, viewManager, context, card);
                        PluginContext.Log.Info($"Pay :: while cycle : {status}.");

                        if (status != Decimal.Zero)
                        {
                            // A successful poll closes the window itself. That closing also runs
                            // source.Cancel, but the method has already returned by then.
                            Application.Current.Dispatcher.Invoke(new Action(() => { card?.Close(); }));
                            PluginContext.Log.Info($"Pay :: payment suceesful. Sum : {status}");
                            return;
                        }
                        else
                        {
                            throw new Exception($"Pay :: payment not suceesful. Sum : {status}");
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Info(ex.Message);
                        // Errors are swallowed for the first 10 minutes so that network or status
                        // failures only retry. After that the last exception is rethrown and the
                        // payment fails.
                        if ((DateTime.Now - st).TotalMinutes >= 10)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() => { card?.Close(); }));
                            throw;
                        }
                    }
                    Thread.Sleep(TimeSpan.FromSeconds(15));
                }
            }
            finally
            {
                Helper.Hide();
            }
        }

        public void EmergencyCancelPayment(decimal sum, [CanBeNull] Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // An emergency cancel is handled exactly as a normal refund.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Only a Paid local record counts here. Without one, the order number is taken from
            // the rollback data saved at payment time. orderId must not be null, because .Value
            // throws otherwise.
            WebmoneyData wmd = Storage.GetData(orderId.Value, OrderStatusEnum.Paid);
            W3sresponse resp = context.GetRollbackData<W3sresponse>();
            if (wmd == null || string.IsNullOrEmpty(wmd.number))
            {
                if (resp != null)
                {
                    PluginContext.Log.Info($"Data from context ");
                    wmd = new WebmoneyData
                    {
                        number = resp.Invoices.Orderid,
                        status = OrderStatusEnum.New,
                        sum = sum,
                        orderId = orderId.Value
                    };
                }
            }
            if (wmd == null)
            {
                throw new PaymentActionFailedException("Невозможно совершить возврат");
            }
            // The refund goes through the service using the stored order number. A false result is
            // turned into a payment failure so that the POS keeps the payment.
            if (!WebMoney.ReturnPayment(orderId.Value, sum, wmd.number))
            {
                throw new PaymentActionFailedException("Не удалось осуществить возврат чека");
            }
        }
        #endregion

        #region [ -- IDisposable – -- ]

        public void Dispose()
        {
            // Subscriptions are disposed in reverse order of registration, because the stack pops
            // the most recent one first.
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }
        #endregion

        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        #region [ -- Not implemented – -- ]
        public bool OnPreliminaryPaymentEditing(IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager)
        {
            throw new NotImplementedException();
        }
        public void PaySilently(decimal sum,
            [NotNull] IOrder order,
            [NotNull] IPaymentItem paymentItem,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }
        public void EmergencyCancelPaymentSilently(decimal sum,
          Guid? orderId,
          Guid paymentTypeId,
          Guid transactionId,
          IPointOfSale pointOfSale,
          IUser cashier,
          IReceiptPrinter printer,
          IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        public bool CanPaySilently(decimal sum,
          Guid? orderId,
          Guid paymentTypeId,
          IPaymentDataContext context)
        {
            return false;
        }
        public void ReturnPaymentSilently(decimal sum,
          Guid? orderId,
          Guid paymentTypeId,
          Guid transactionId,
          IPointOfSale pointOfSale,
          IUser cashier,
          IReceiptPrinter printer,
          IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        public void OnPaymentDeleting(IOrder order,
          IPaymentItem paymentItem,
          IUser cashier,
          IOperationService operationService,
          IReceiptPrinter printer,
          IViewManager viewManager,
          IPaymentDataContext context)
        {
            // This runs in the background so the deletion is not blocked. After 3 seconds, if the
            // order edit screen is still open, nothing is rejected, so a deletion that is undone
            // keeps the QR valid.
            Task.Run(() =>
            {
                // через 3 секунды, чтобы дать возможность отменить платеж
                Thread.Sleep(TimeSpan.FromSeconds(3));
                if (!(WebMoneyPlugin.CurrentScreen is IOrderEditScreen))
                {
                    Storage.RejectData(order.Id);
                    WebmoneyData wmd = Storage.GetData(order.Id);
                    if (wmd != null)
                    {
                        // Clearing qr makes the next Pay issue a new code instead of resuming the
                        // rejected one.
                        wmd.qr = null;
                        Storage.Save();
                    }
                }
            });
        }
        #endregion
    }

    [XmlRoot(ElementName = "invoices")]
    public class Invoice
    {

        [XmlElement(ElementName = "invoiceid")]
        public string Invoiceid { get; set; }
        [XmlElement(ElementName = "state")]
        public int State { get; set; }
        [XmlElement(ElementName = "orderid")]
        public string Orderid { get; set; }
        [XmlElement(ElementName = "wmid")]
        public string Wmid { get; set; }
        [XmlElement(ElementName = "internalorderid")]
        public string Internalorderid { get; set; }
        [XmlElement(ElementName = "amount")]
        public decimal Amount { get; set; }
    }

    [XmlRoot(ElementName = "w3s.response")]
    public class W3sresponse
    {
        [XmlElement(ElementName = "retval")]
        public string Retval { get; set; }
        [XmlElement(ElementName = "retdesc")]
        public string Retdesc { get; set; }
        [XmlElement(ElementName = "reqn")]
        public string Reqn { get; set; }
        [XmlElement(ElementName = "invoices")]
        public Invoice Invoices { get; set; }
        [XmlElement(ElementName = "generate_qr_code")]
        public QR QR { get; set; }
        [XmlElement(ElementName = "token_payment")]
        public TokenPayment TokenPayment { get; set; }
    }

    [XmlRoot(ElementName = "generate_qr_code")]
    public class QR
    {
        [XmlElement(ElementName = "qr")]
        public string Qr { get; set; }
        [XmlElement(ElementName = "orderid")]
        public string Orderid { get; set; }
    }
    [XmlRoot(ElementName = "token_payment")]
    public class TokenPayment
    {
        [XmlElement(ElementName = "invoice_id")]
        public string Invoiceid { get; set; }
        [XmlElement(ElementName = "order_id")]
        public string Orderid { get; set; }
    }

    public static class Helper
    {
        /// <summary>
        /// qr_display_type selects the display: 1 is Display, 2 is the CustomerQr window, 3 is
        /// Mertech, and 4 is Qr3. Any other value shows nothing. Serial errors are turned into a
        /// warning instead of failing the payment.
        /// </summary>
        public static void Hide()
        {
            if (Settings.Default.qr_display_type == 1)
            {
                try
                {
                    Display.Instance.Clear();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", "Tinkoff");
                }
            }
            if (Settings.Default.qr_display_type == 2)
            {
                CustomerQr.Hide();
            }
            if (Settings.Default.qr_display_type == 3)
            {
                try
                {
                    Mertech.Instance.Clear();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
                }
            }
            if (Settings.Default.qr_display_type == 4)
            {
                try
                {
                    // Qr3 is cleared first and then switched off, in this order.
                    Qr3.Instance.Clear();
                    Qr3.Instance.Off();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
                }
            }
        }
        /// <summary>
        /// Errors are only logged, so a display that does not work never stops the payment flow.
        /// </summary>
        public static void Show(string qr, decimal sum)
        {
            try
            {
                if (Settings.Default.qr_display_type == 1)
                {
                    Display.Instance.SendQr(qr);
                }
                if (Settings.Default.qr_display_type == 2)
                {
                    // For the window display, the QR is rendered locally at 20 pixels per module
                    // with the Q error-correction level and passed on as GIF bytes.
                    using (Bitmap qrImage = new QRCode(new QRCodeGenerator().CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q)).GetGraphic(20))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        qrImage.Save(ms, ImageFormat.Gif);
                        var bitmapData = ms.ToArray();
                        CustomerQr.Show(Settings.Default.PrechequeText, sum, bitmapData);
                    }
                }
                if (Settings.Default.qr_display_type == 3)
                {
                    Mertech.Instance.SendQr(qr);
                }
                if (Settings.Default.qr_display_type == 4)
                {
                    Qr3.Instance.SendQr(qr);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }

    public class Display
    {
        private System.IO.Ports.SerialPort sp;

        private static Display _instance;
        /// <summary>
        /// This is created lazily on first use and is not thread-safe. The port name is read once,
        /// so changing qr_display_com takes effect only after a restart. If the port fails to open,
        /// the constructor throws, _instance stays null, and the next call tries again.
        /// </summary>
        public static Display Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Display(Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }


        private Display(string com)
        {
            sp = new System.IO.Ports.SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();
            // The reader loop runs for the lifetime of the process and only logs lines from the
            // device. ReadLine blocks until a newline arrives.
            Task.Run(async () =>
            {
                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
                }
            });
        }


        private void Send(string command)
        {
            // Send waits until the device output has been drained by the reader before writing. If
            // data keeps arriving, this wait does not end.
            while (sp.BytesToRead > 0)
            {
                Thread.Sleep(100);
            }
            PluginContext.Log.Info("Com write: " + command);
            // Commands are newline-terminated. Clear therefore sends "img=" followed by two
            // newlines.
            sp.Write(command + "\n");
        }


        public void SendQr(string qr)
        {
            Send("qr=" + qr);
        }


        public void Clear()
        {
            Send("img=\n");
        }
    }

    public class Mertech
    {
        private System.IO.Ports.SerialPort sp;

        private static Mertech _instance;
        public static Mertech Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Mertech(Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }


        private Mertech(string com)
        {
            sp = new System.IO.Ports.SerialPort(com);
            sp.BaudRate = 115200;
            sp.DataBits = 8;
            // Both buffers are 4096 bytes. The read timeout is 200 ms, and no read is made in this
            // class.
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.ReadTimeout = 200;
            sp.Open();
        }

        private void Send(byte[] command)
        {
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                // The length is counted in UTF-8 bytes, not in characters.
                var b = Encoding.UTF8.GetBytes(qr);

                List<byte> l = new List<byte>();
                // The frame is three header bytes, a two-byte big-endian payload length, the UTF-8
                // QR text, and three trailer bytes. For example, a 300-byte payload gives the
                // length bytes 0x01 0x2C. Payloads longer than 65535 bytes lose their high bits.
                l.Add(0x02);
                l.Add(0xF2);
                l.Add(0x02);
                l.Add((byte)((b.Length >> 8) & 0xFF));
                l.Add((byte)(b.Length & 0xFF));
                l.AddRange(b);
                l.Add(0x02);
                l.Add(0xF2);
                l.Add(0x03);

                Send(l.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }


        public void Clear()
        {
            try
            {
                // This is a fixed command sequence, sent as is.
                Send(new byte[] { 0x02, 0xF0, 0x03, 0x43, 0x4c, 0x53, 0x03 });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }

    public class Qr3
    {
        private System.IO.Ports.SerialPort sp;

        private static Qr3 _instance;
        public static Qr3 Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Qr3(Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }


        private Qr3(string com)
        {
            sp = new System.IO.Ports.SerialPort(com);
            // This runs at 9600 baud. Like Display, it has a background loop that logs every line
            // the device sends back.
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.Open();
            Task.Run(async () =>
            {
                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
                }
            });
        }


        private void Send(byte[] command)
        {
            // Every outgoing command, including the QR text, is written to the log.
            PluginContext.Log.Info(Encoding.UTF8.GetString(command));
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                List<byte> l = new List<byte>();
                // Commands are bracketed tags terminated with CR LF, and the QR text follows the
                // tag directly.
                l.AddRange(Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
                Send(l.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }


        public void Version()
        {
            try
            {
                List<byte> l = new List<byte>();
                l.AddRange(Encoding.UTF8.GetBytes("[V]\r\n"));
                Send(l.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public void Clear()
        {
            try
            {
                List<byte> l = new List<byte>();
                l.AddRange(Encoding.UTF8.GetBytes("[CQ]\r\n"));
                Send(l.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public void Off()
        {
            try
            {
                List<byte> l = new List<byte>();
                l.AddRange(Encoding.UTF8.GetBytes("[OFF]\r\n"));
                Send(l.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
