/*
 * Implements the host's payment-processor interface for WebMoney: CollectData and Pay either issue
 * a QR code for the customer to scan, or read the customer's own code and submit a token payment,
 * then poll the provider until it reports a non-zero paid sum. Per-order records in Storage,
 * looked up by order id and status (New or Paid), carry everything between calls. A record's
 * number is what later checks and refunds are sent with, and its stored qr decides whether Pay
 * reuses an issued code. Helper.Show and Helper.Hide drive the customer display around each step,
 * OnPaymentAdded rewrites the payment item's sum afterwards, and refunds go by the stored number
 * or by the provider response kept in the payment context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using QRCoder;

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
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.WebMoneyPlugin.Helpers;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;
using Settings = Resto.Front.Api.WebMoneyPlugin.Properties.Settings;


namespace Resto.Front.Api.WebMoneyPlugin
{
    /// <summary>
    /// Derives from MarshalByRefObject so the host can call it through a proxy across an
    /// application-domain boundary. Apart from the disposables stack and the static logger it holds
    /// no state; everything that must survive between calls lives in Storage or the payment
    /// context.
    /// </summary>
    public sealed class WebMoneyPaymentProcessorDeposit : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        #region Константы

        /// <summary>
        /// Ключ платежной системы (для API), неизменен
        /// </summary>
        private const string paymentSystemKey = "WebMoney";

        /// <summary>
        /// Имя для отображения в плагине
        /// </summary>
        private const string paymentSystemName = "WebMoney";

        #endregion

        /// <summary>
        /// Disposables released by Dispose in reverse order of being pushed.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        private static readonly PluginLogger _logger = new PluginLogger("WebMoneyPaymentProcessorDeposit");

        /// <summary>
        /// Обработка времени жизни обратного вызова.
        /// </summary>
        /// <returns>
        /// Время жизни обратного вызова.
        /// </returns>
        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting lifetime service never expires this object, so the
            // proxy held by the host does not go stale after the default lease time.
            return null;
        }


        #region IPaymentProcessor

        /// <summary>
        /// Ключ платежной системы
        /// </summary>
        public string PaymentSystemKey
        {
            get { return paymentSystemKey; }
        }

        /// <summary>
        /// Текстовое представление платежной системы, понятное человеку
        /// </summary>
        public string PaymentSystemName
        {
            get { return paymentSystemName; }
        }

        /// <summary>
        /// Событие, которое происходит единожды при проведении заказа.
        /// Вызывается при выборе способа оплаты в окне заказа после выбора 
        /// способа, но до добавления OrderPaymentItem.
        /// Если способ оплаты активен, будет вызван соответствующий метод IPaymentService.
        /// </summary>
        /// <param name="cashier">Текущий пользователь. В 5.4 всегда равен CashierManager.CurrentUser.</param>
        /// <param name="viewManager">IViewManager.</param>
        /// <param name="printer">Объект, который можно использовать для распечатки с помощью функций POS-принтера.</param>
        /// <param name="orderId">Id заказа, к которому прикрепляется платеж.</param>
        /// <param name="paymentTypeId">Id способа оплаты.</param>
        /// <param name="context">Контекст платежной операции.</param>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // Clears any QR left on the customer display by an earlier attempt before the cashier
            // picks an action.
            Helper.Hide();
            // The interactive choice only runs when use_fz54 is off and fast-food mode is off; in
            // every other case the method returns with nothing collected.
            if (WebMoneyPlugin.use_fz54 == false)
            {
                if(Settings.Default.IsFastfood == true)
                    return;
                // ShowChooserPopup returns the index of the chosen entry, 0 to 2 here, or a
                // negative number when the popup is dismissed, which aborts with a payment
                // failure.
                var result = viewManager.ShowChooserPopup("Выберите действие",
                    new List<string> {"Проверить оплату по QR коду", "Распечатать/отобразить новый QR код", "Оплата по коду клиента"});
                if (result < 0)
                    throw new PaymentActionFailedException("Действие отменено", false);
                switch (result)
                {
                    case 0:
                    {
                        // Option 0 checks a QR issued earlier by option 1. It needs a New record,
                        // whose stored number is what the provider is asked about. No card window
                        // is passed, and the returned sum is not inspected here.
                        var data = Storage.GetData(orderId, OrderStatusEnum.New);
                        if (data == null)
                            throw new PaymentActionFailedException("Заказ не создан", false);
                        WebMoney.CheckPayment(orderId, data.number, viewManager, context, null);
                        break;
                    }
                    case 1:
                    {
                        // Each PTypes entry has the form code|label. The label after the pipe is
                        // shown to the cashier, and the code before it, taken at the same index,
                        // is sent to GetQrCode. Every entry must contain a pipe, or Split('|')[1]
                        // throws.
                        var types = Settings.Default.PTypes.Cast<string>().Select(a => a.Split('|')[1]).ToList();
                        var typeIndex =
                            viewManager.ShowChooserPopup("Выберите тип оплаты", types);
                        if (typeIndex < 0)
                            throw new PaymentActionFailedException("Действие отменено", false);
                        var type = Settings.Default.PTypes.Cast<string>().Select(a => a.Split('|')[0]).ToList()[typeIndex];
                        // The provider number is the current time as 12 digits (ddMMyyyyHHmm)
                        // followed by the order number, with leading zeros trimmed. On days 01 to
                        // 09 the day's zero is dropped, so the time prefix is 11 digits; for order
                        // 42 the number ends in 42 after those digits.
                        var number = DateTime.Now.ToString("ddMMyyyyHHmm") +
                                     PluginContext.Operations.GetOrderById(orderId).Number;
                        number = number.TrimStart('0');
                        Storage.RejectData(orderId);
                        // The code is requested for the order's current ResultSum, and the same
                        // sum is stored on the record; Pay later discards the record when asked to
                        // pay a different amount.
                        var qr = WebMoney.GetQrCode(orderId,
                            PluginContext.Operations.GetOrderById(orderId).ResultSum, type, number);
                        // The slip carries the QR payload in a qrcode element and is printed only
                        // when print_on_slip is set; the customer display is updated either way.
                        if (Settings.Default.print_on_slip == true)
                            printer.Print(new ReceiptSlip {Doc = new XElement("qrcode", qr)});
                        Helper.Show(qr, PluginContext.Operations.GetOrderById(orderId).ResultSum);
                        // The New record stores number and type but no qr, so Pay's reuse shortcut
                        // does not apply to it. It is found again by option 0 or by Pay's status
                        // lookups.
                        Storage.AddData(new WebmoneyData
                        {
                            orderId = orderId,
                            number = number,
                            status = OrderStatusEnum.New,
                            sum = PluginContext.Operations.GetOrderById(orderId).ResultSum,
                            type = type
                        });
                        Storage.Save();
                        // Throwing here keeps the payment from being added now. The cashier is
                        // told to process the order and check again, and option 0 then polls with
                        // the number just saved.
                        throw new PaymentActionFailedException("Проведите заказ и проверьте оплату снова", false);
                    }
                    case 2:
                    {
                        // Option 2 records a New client record with no number. The customer's code
                        // is scanned later in Pay, which then adds a record carrying the
                        // provider's order id.
                        PluginContext.Operations.AddNotificationMessage(
                            "Выберите сумму к оплате и нажмите оплатить",
                            "Webmoney");
                        Storage.AddData(new WebmoneyData
                        {
                            orderId = orderId,
                            status = OrderStatusEnum.New,
                            sum = PluginContext.Operations.GetOrderById(orderId).ResultSum,
                            type = "client"
                        });
                        Storage.Save();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the payment item exists and rewrites its sum, authenticating the change with
        /// the PIN from SettingsSecretWrapper. Any exception is logged with the order and not
        /// rethrown, so a failure here never reaches the caller.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // In fast-food mode the item is left exactly as added.
                if (Settings.Default.IsFastfood == true)
                    return;
                // With use_fz54 on, the order's ResultSum is passed as the first and third amounts
                // and zero as the second.
                if (WebMoneyPlugin.use_fz54 == true)
                    operations.ChangePaymentItemSum(order.ResultSum, 0, order.ResultSum, paymentItem, order,
                        operations.AuthenticateByPin(SettingsSecretWrapper.Pin));
                else
                {
                    // Otherwise the amount comes from the provider response saved as rollback data
                    // in the payment context and is passed in all three amount positions. Without
                    // saved data, the item is left unchanged.
                    var data = context.GetRollbackData<W3sresponse>();
                    if (data != null)
                    {
                        operations.ChangePaymentItemSum(data.Invoices.Amount, data.Invoices.Amount,
                            data.Invoices.Amount, paymentItem, order, operations.AuthenticateByPin(SettingsSecretWrapper.Pin));
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on payment added", order, e, "OnPaymentAdded");
            }
            finally
            {
                _logger.Info("Finally for OnPaymentAdded", "OnPaymentAdded");
            }
        }

        /// <summary>
        /// Yields null when no id is given, otherwise whatever TryGetOrderById returns for it.
        /// </summary>
        private static IOrder GetOrderSafe(Guid? orderId)
        {
            return orderId.HasValue ? PluginContext.Operations.TryGetOrderById(orderId.Value) : null;
        }

        /// <summary>
        /// Проведение платежа
        /// </summary>
        /// <param name="sum">Сумма платежа</param>
        /// <param name="order">Заказ, к которому привязывается платеж</param>
        /// <param name="paymentItem">Добавленный платеж</param>
        /// <param name="transactionId">Уникальный идентификатор операции. - ID OPERATION. Нужно использовать в качестве NRN CARD</param>
        /// <param name="pointOfSale">Текущая точка продаж</param>
        /// <param name="cashier">Текущий кассир</param>
        /// <param name="operationService">Для совершения операции оплаты на сервере (add payment item/ delete payment item)</param>
        /// <param name="printer">Обеспечивает функции печати.</param>
        /// <param name="viewManager">Обеспечивает взаимодействие с пользователем.</param>
        /// <param name="context">Обеспечивает хранение данных во время операций оплаты или отплаты.</param>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // The finally block clears the customer display however Pay ends: success,
            // cancellation, timeout or error.
            try
            {
                Helper.Hide();
            // Looks for a New record first and falls back to a Paid one.
            var data = Storage.GetData(order.Id, OrderStatusEnum.New) ?? Storage.GetData(order.Id, OrderStatusEnum.Paid);
            if (data != null)
            {
                // A record for a different amount is discarded entirely. For example, a QR issued
                // for 500 is dropped when 450 is now being paid, so a fresh code or token payment
                // is made for the current sum.
                if (data.sum != sum)
                {
                    Storage.RejectData(order.Id);
                    data = null;
                    Storage.RemoveData(order.Id);
                }
                else if (data.status == OrderStatusEnum.Paid)
                {
                    // The same amount is already marked Paid, so the payment succeeds without
                    // contacting the provider.
                    _logger.InfoOrder("Payment success", order, "Pay");
                    return;
                }
            }
            if (Settings.Default.IsFastfood == false && data?.status == OrderStatusEnum.Paid)
            {
                _logger.InfoOrder("Payment success", order, "Pay");
                return;
            }

            string number = null;
            // A record that already holds a qr, stored by an earlier Pay for the same sum, goes
            // straight to polling with its stored number, so retrying Pay does not create a second
            // code.
            if (data?.qr == null)
            {
                int action = -1;
                // Fast-food mode lets the cashier choose between issuing a QR (0) and scanning the
                // customer's code (1). The number is built as in CollectData: time digits plus
                // order number, leading zeros trimmed. Any other mode always takes the scan path.
                if (Settings.Default.IsFastfood == true)
                {
                    number = DateTime.Now.ToString("ddMMyyyyHHmm") + order.Number;
                    number = number.TrimStart('0');
                    action = viewManager.ShowChooserPopup("Выберите действие",
                        new List<string> {"Оплата по QR коду", "Оплата по коду клиента"});
                }
                else
                {
                    _logger.InfoOrder("Pay :: Fast_food is disabled.", order, "Pay");
                    action = 1;
                }

                if (action < 0)
                    throw new PaymentActionFailedException("Действие отменено", false);
                // Issues the QR for exactly the sum being paid, using the number built above, and
                // stores the code in qr so that a retried Pay reuses it.
                if (action == 0)
                {
                    _logger.InfoOrder("Pay :: Action for not fast_food webmoney.", order, "Pay");
                    var types = Settings.Default.PTypes.Cast<string>().Select(a => a.Split('|')[1]).ToList();
                    var typeIndex =
                        viewManager.ShowChooserPopup("Выберите тип оплаты", types);
                    if (typeIndex < 0)
                        throw new PaymentActionFailedException("Действие отменено", false);
                    var type = Settings.Default.PTypes.Cast<string>().Select(a => a.Split('|')[0]).ToList()[
                        typeIndex];
                    Storage.RejectData(order.Id);
                    var qr = WebMoney.GetQrCode(order.Id, sum, type, number);
                    // Without a record, a new one is created. Otherwise it is made the new code's
                    // open request: number, qr, sum, type and status are overwritten on the object
                    // Storage returned. Either way Storage.Save runs before the code is printed or
                    // shown.
                    if (data == null)
                    {
                        data = new WebmoneyData
                        {
                            number = number,
                            orderId = order.Id,
                            status = OrderStatusEnum.New,
                            sum = sum,
                            type = type,
                            qr = qr
                        };
                        Storage.AddData(data);
                    }
                    else
                    {
                        data.number = number;
                        data.status = OrderStatusEnum.New;
                        data.qr = qr;
                        data.sum = sum;
                        data.type = type;
                    }

                    Storage.Save();
                    var slip = new ReceiptSlip();
                    _logger.InfoOrder(qr, order, "Pay");
                    slip.Doc = new XElement("qrcode", qr);
                    _logger.InfoOrder(qr, order, "Pay");
                    if (Settings.Default.print_on_slip == true)
                        printer.Print(slip);
                    Helper.Show(qr, sum);
                }

                if (action == 1)
                {
                    // Outside fast-food mode, a Paid record found at this point ends the payment
                    // without scanning. The lookup overwrites data, so a New record from
                    // CollectData is not carried into this path.
                    if (Settings.Default.IsFastfood == false)
                    {
                        data = Storage.GetData(order.Id, OrderStatusEnum.Paid);
                        if (data != null)
                        {
                            _logger.InfoOrder("Payment success", order, "Pay");
                            return;
                        }
                    }

                    // The scanner input arrives as a card-style dialog result, and its Track2
                    // holds the scanned customer code. Cancelling, or any result that is not a
                    // CardInputDialogResult, leaves track null and aborts.
                    var dialog =
                        viewManager.ShowInputDialog("Считайте QR код покупателя", InputDialogTypes.NumbersAndLettersOnly) as
                            CardInputDialogResult;
                    var track = dialog?.Track2;
                    if (track == null)
                        throw new PaymentActionFailedException("Не считан код", false);
                    Storage.RejectData(order.Id);
                    // The provider's order id from the token_payment response becomes the record's
                    // number, which the polling below checks. If the response or that element is
                    // missing, the payment fails at once.
                    number = WebMoney.TokenPayment(track, sum)?.TokenPayment?.Orderid
                         ?? throw new PaymentActionFailedException("Не удалось разобрать ответ");
                    data = new WebmoneyData
                    {
                        number = number,
                        orderId = order.Id,
                        status = OrderStatusEnum.New,
                        sum = sum,
                        type = "client",
                    };
                    Storage.AddData(data);
                    Storage.Save();
                }
            }
            // During polling, a modal CardWindow is shown on the UI thread while this thread asks
            // the provider every 15 seconds for up to 10 minutes, which is about 40 attempts.
            var start = DateTime.Now;
            var cts = new CancellationTokenSource();
            CardWindow card = null;
            CancellationToken token = cts.Token;
            _logger.InfoOrder("Pay :: Open CardWindow.", order, "Pay");
            // The task's Dispatcher.Invoke blocks until the modal window closes, and closing it
            // cancels the token. The card variable stays null until the UI thread creates the
            // window, which is why the closes below use card?. A close after success also cancels,
            // but Pay has already returned by then.
            var cardWindowOpen = new Task(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        card = new CardWindow();
                        card.ShowDialog();
                        cts.Cancel();
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorOrder("Error on opening CardWindow", order, e, "Pay");
                    }
                });
            });
            cardWindowOpen.Start();
            _logger.InfoOrder("Pay :: Open Task start CardWindow.", order, "Pay");
            while (true)
            {
                // Checked once per pass, so a cancel takes effect only after the current sleep of
                // up to 15 seconds.
                if (token.IsCancellationRequested)
                    throw new PaymentActionFailedException("Операция отменена", false);
                try
                {
                    // CheckPayment also receives the window. A non-zero sum ends the payment
                    // successfully, after the window is closed on the UI thread.
                    var paidSum = WebMoney.CheckPayment(order.Id, data.number, viewManager, context, card);
                    _logger.InfoOrder($"Pay :: while cycle : {paidSum}.", order, "Pay");
                    if (paidSum != decimal.Zero)
                    {
                        Application.Current.Dispatcher.Invoke(() => { card?.Close(); });
                        _logger.InfoOrder($"Pay :: payment successful. Sum : {paidSum}", order, "Pay");
                        return;
                    }
                    
                    // A zero sum is raised as an exception so that unpaid results and real errors
                    // share the catch below: both are logged and retried.
                    throw new Exception($"Pay :: payment not suceesful. Sum : {paidSum}");
                }
                catch (Exception e)
                {
                    _logger.ErrorOrder(e.Message, order, e, "Pay");
                    // Once 10 minutes have passed since start, the window is closed and the caught
                    // exception is rethrown, failing the payment; before that the loop sleeps 15
                    // seconds and tries again.
                    if (DateTime.Now.Subtract(start).TotalMinutes >= 10)
                    {
                        Application.Current.Dispatcher.Invoke(() => { card?.Close(); });
                        throw;
                    }
                    Thread.Sleep(TimeSpan.FromSeconds(15));
                }
            }
            }
            finally 
            {
                Helper.Hide();
            }
        }

        /// <summary>
        /// Отмена ошибочной операции
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // An emergency cancel is handled exactly as a refund of the same sum.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Возврат оплаченой операции.
        /// </summary>
        /// <param name="sum">Сумма возврата платежа</param>
        /// <param name="orderId">Id заказа</param>
        /// <param name="paymentTypeId">Id способа оплаты</param>
        /// <param name="transactionId">Id операции</param>
        /// <param name="pos">Текущая точка продаж</param>
        /// <param name="cashier">Текущий кассир</param>
        /// <param name="printer">Обеспечивает функции печати.</param>
        /// <param name="viewManager">Обеспечивает взаимодействие с пользователем.</param>
        /// <param name="context">Обеспечивает хранение данных во время операций оплаты или возврата.</param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pos,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // orderId must have a value, because .Value on an empty Guid? throws
            // InvalidOperationException before anything else runs. The refund normally uses the
            // number of the order's Paid record.
            var webOrder = Storage.GetData(orderId.Value, OrderStatusEnum.Paid);
            // Provider response saved as rollback data in the payment context, if any.
            var rollbackData = context.GetRollbackData<W3sresponse>();
            // When there is no Paid record with a number, the invoice order id from that response
            // is used instead, wrapped in a temporary record for the requested sum.
            if (webOrder == null || string.IsNullOrEmpty(webOrder.number))
            {
                if (rollbackData != null)
                {
                    _logger.InfoOrder("Data from context", orderId.Value, "ReturnPayment");
                    webOrder = new WebmoneyData
                        {number = rollbackData.Invoices.Orderid, status = OrderStatusEnum.New, sum = sum, orderId = orderId.Value};
                }
            }
            // With neither a Paid record nor a saved response there is nothing to refund against,
            // so the refund is refused.
            if(webOrder == null)
                throw new PaymentActionFailedException("Невозможно совершить возврат", false);
            // WebMoney.ReturnPayment reports the outcome as a bool, and false becomes a payment
            // failure.
            var payment = WebMoney.ReturnPayment(orderId.Value, sum, webOrder.number);
            if (payment == false)
                throw new PaymentActionFailedException("Не удалось осуществить возврат чека", false);

        }

        /// <summary>
        /// Освобождение пользовательских ресурсов.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0) subscriptions.Pop().Dispose();
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        return false;
        }

        /// <summary>
        /// Refunds without an order and all silent operations throw NotSupportedException, and
        /// CanPaySilently always answers false.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            
            // Returns at once, and the cleanup runs on a pool thread 3 seconds later. If the
            // order-edit screen is no longer current, the order's record is rejected and its
            // stored qr cleared, so the next Pay requests a new code instead of reusing the old
            // one.
            Task.Run(() =>
            {
                Thread.Sleep(TimeSpan.FromSeconds(3));
                if (!(WebMoneyPlugin.CurrentScreen is IOrderEditScreen))
                {
                    Storage.RejectData(order.Id);
                    var data = Storage.GetData(order.Id);
                    if (data != null)
                    {
                        data.qr = null;
                        Storage.Save();
                    }
                }
            });
        }

        #endregion
    }
}
