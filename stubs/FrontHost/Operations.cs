// Stand-in of the front program: the operations it offers the plug-ins (IOperationService),
// over the orders and payment types it keeps in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;

namespace FrontHost
{
    public class OperationService : IOperationService
    {
        public readonly object Sync = new object();
        public readonly List<Order> Orders = new List<Order>();
        public readonly List<PaymentType> PaymentTypes = new List<PaymentType> { new PaymentType { Name = "Cash" } };
        public readonly Dictionary<string, IPaymentProcessor> PaymentProcessors = new Dictionary<string, IPaymentProcessor>();
        public readonly List<IChequeTaskProcessor> ChequeTaskProcessors = new List<IChequeTaskProcessor>();
        public readonly Dictionary<string, Func<string, object>> ExternalOperations = new Dictionary<string, Func<string, object>>();
        public readonly List<Reserve> Reserves = new List<Reserve>();
        public readonly List<string> Messages = new List<string>();
        public readonly Printer ReportPrinter = new Printer { Name = "Report printer" };
        public readonly Printer ReceiptPrinter = new Printer { Name = "Receipt printer" };
        public readonly User Cashier = new User { Name = "Cashier" };
        public readonly CashRegister CashRegister = new CashRegister();
        public readonly Restaurant Restaurant = new Restaurant();
        public readonly TerminalSettings TerminalSettings = new TerminalSettings();
        /// <summary>The plug-ins' menu buttons, by caption.</summary>
        public readonly Dictionary<string, Action<(Resto.Front.Api.UI.IViewManager vm, IReceiptPrinter printer)>> PluginMenuButtons = new Dictionary<string, Action<(Resto.Front.Api.UI.IViewManager vm, IReceiptPrinter printer)>>();
        /// <summary>The order open on the edit screen: it is locked, a plug-in's change or payment of it throws EntityAlreadyInUseException.</summary>
        public Order EditedOrder;
        private int lastNumber;

        public Order NewOrder()
        {
            lock (Sync)
            {
                var order = new Order { Number = ++lastNumber };
                Orders.Add(order);
                return order;
            }
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
        {
            lock (Sync) ChequeTaskProcessors.Add(processor);
            return Disposable.Create(() => { lock (Sync) ChequeTaskProcessors.Remove(processor); });
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool isPrepayment, FiscalPaymentTypeGroup fiscalGroup)
        {
            return RegisterPaymentSystem(processor);
        }

        /// <summary>Keeps the processor and gives its system a payment type named as the system, as a back office would.</summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool flag = false, int order = 0)
        {
            lock (Sync)
            {
                PaymentProcessors[processor.PaymentSystemKey] = processor;
                if (!PaymentTypes.Any(t => t.PaymentSystemKey == processor.PaymentSystemKey))
                    PaymentTypes.Add(new PaymentType { Name = processor.PaymentSystemName, PaymentSystemKey = processor.PaymentSystemKey });
            }
            return Disposable.Create(() => { lock (Sync) PaymentProcessors.Remove(processor.PaymentSystemKey); });
        }

        public IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<ExternalOperationContext, string> handler)
        {
            return AddExternalOperation(serviceName, operationName, argument => handler(new ExternalOperationContext(argument)));
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<(TRequest request, IOperationService operations), TResponse> handler)
        {
            return AddExternalOperation(serviceName, operationName, argument => handler((ExternalArgument<TRequest>(argument), this)));
        }

        private static T ExternalArgument<T>(string argument)
        {
            if (typeof(T) == typeof(string)) return (T)(object)argument;
            if (typeof(T) == typeof(Guid)) return (T)(object)Guid.Parse(argument);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(argument);
        }

        private IDisposable AddExternalOperation(string serviceName, string operationName, Func<string, object> call)
        {
            var key = serviceName + "/" + operationName;
            lock (Sync) ExternalOperations[key] = call;
            return Disposable.Create(() => { lock (Sync) ExternalOperations.Remove(key); });
        }

        public IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey)
        {
            lock (Sync) return PaymentTypes.Where(t => t.PaymentSystemKey == paymentSystemKey).ToList();
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (Sync) return Orders.FirstOrDefault(o => o.Id == orderId);
        }

        public IOrder GetOrderById(Guid orderId)
        {
            return TryGetOrderById(orderId) ?? throw new InvalidOperationException("Order " + orderId + " not found");
        }

        /// <summary>Sign-in stand-in: any PIN gives the cashier's credentials.</summary>
        public ICredentials AuthenticateByPin(string pin)
        {
            return Cashier;
        }

        /// <summary>Processes a payment item as a prepayment: the plug-in that serves its type is asked to pay silently.</summary>
        public void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, object additionalData = null)
        {
            var item = (PaymentItem)paymentItem;
            ProcessPayment((Order)order, item);
            item.IsPrepay = true;
            Host.Log.Info($"Prepay of {item.Sum} processed on order {order.Number}");
        }

        /// <summary>Processes every payment item not yet processed, then closes the order.</summary>
        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials)
        {
            var o = (Order)order;
            if (o == EditedOrder) throw new EntityAlreadyInUseException($"Order {o.Number} is open on the terminal");
            foreach (var item in o.PaymentItems.Where(p => !p.IsProcessed).ToList())
                ProcessPayment(o, item);
            if (o.PaymentItems.Sum(p => p.Sum) < o.ResultSum)
                throw new InvalidOperationException($"Order {o.Number}: payments {o.PaymentItems.Sum(p => p.Sum)} do not cover {o.ResultSum}");
            Close(o);
        }

        /// <summary>A plug-in's payment is paid silently by its processor; cash needs nothing.</summary>
        public void ProcessPayment(Order order, PaymentItem item)
        {
            var processor = ProcessorOf(item.Type);
            if (processor != null && !item.IsProcessed)
                processor.PaySilently(item.Sum, order, item, Guid.NewGuid(), new PointOfSale(), Cashier, ReceiptPrinter, new PaymentDataContext());
            item.IsProcessed = true;
        }

        public IPaymentProcessor ProcessorOf(IPaymentType type)
        {
            var key = (type as PaymentType)?.PaymentSystemKey;
            lock (Sync) return key != null && PaymentProcessors.TryGetValue(key, out var processor) ? processor : null;
        }

        /// <summary>Prints the fiscal cheque (with what CashChequePrinting adds), runs the cheque-task processors and closes the order.</summary>
        public XElement Close(Order order)
        {
            var cheque = new XElement("cheque", new XAttribute("order", order.Number), new XElement("sum", order.ResultSum));
            foreach (var cash in Host.Notifications.CashChequePrintingHandlers.Raise(order.Id))
                if (cash.AfterCheque != null) cheque.Add(cash.AfterCheque);
            var task = new ChequeTask { OrderId = order.Id };
            List<IChequeTaskProcessor> processors;
            lock (Sync) processors = ChequeTaskProcessors.ToList();
            foreach (var processor in processors)
                processor.BeforeDoCheckAction(task, CashRegister, new CashRegisterChequeExtensions(), new ViewManager());
            ReceiptPrinter.Print(cheque);
            foreach (var processor in processors)
                processor.AfterDoCheckAction(task, new PostResult(), CashRegister, new ViewManager());
            order.Status = OrderStatus.Closed;
            Host.Notifications.OrderChangedSubject.Raise(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
            return cheque;
        }

        /// <summary>
        /// The front shows this notification to the cashier on its screen. This stub only adds a
        /// line tagged "notification" to Messages and the log, and it ignores extra.
        /// </summary>
        public void AddNotificationMessage(string message, string source, object extra = null)
        {
            AddMessage("notification", message, source);
        }

        /// <summary>
        /// The front shows the warning on its screen. Here it is only recorded in Messages and the
        /// log, tagged "warning", and extra is ignored.
        /// </summary>
        public void AddWarningMessage(string message, string source, object extra = null)
        {
            AddMessage("warning", message, source);
        }

        /// <summary>
        /// The front shows the error on its screen. This stub only records it in Messages and the
        /// log, tagged "error".
        /// </summary>
        public void AddErrorMessage(string message, string source)
        {
            AddMessage("error", message, source);
        }

        public IDisposable AddButtonToPluginsMenu(string buttonName, Action<(Resto.Front.Api.UI.IViewManager vm, IReceiptPrinter printer)> callback)
        {
            lock (Sync) PluginMenuButtons[buttonName] = callback;
            return Disposable.Create(() => { lock (Sync) PluginMenuButtons.Remove(buttonName); });
        }

        public ITerminalSettings GetHostTerminalSettings()
        {
            return TerminalSettings;
        }

        /// <summary>
        /// The front lists the points of sale set up for its terminal. This stub always gives a
        /// one-element array holding a new PointOfSale, so every caller sees a single point of
        /// sale.
        /// </summary>
        public IEnumerable<IPointOfSale> GetHostTerminalPointsOfSale()
        {
            return new[] { new PointOfSale() };
        }

        private void AddMessage(string kind, string message, string source)
        {
            var line = $"{kind} [{source}] {message}";
            lock (Messages) Messages.Add(line);
            Host.Log.Info(line);
        }

        public IPrinterRef GetReportPrinter()
        {
            return ReportPrinter;
        }

        public IRestaurant GetHostRestaurant()
        {
            return Restaurant;
        }

        public void Print(IPrinterRef printer, XElement document, bool throwOnError = false)
        {
            ((Printer)printer).Print(document);
        }

        public IEditSession CreateEditSession()
        {
            return new EditSession();
        }

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            var changed = ((EditSession)editSession).Apply(this);
            foreach (var order in changed)
                Host.Notifications.OrderChangedSubject.Raise(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
        }

        public IEnumerable<IReserve> GetReserves()
        {
            lock (Sync) return Reserves.ToList();
        }

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var session = new EditSession();
            session.ChangePaymentItemSum(sum, minSum, maxSum, paymentItem, order);
            SubmitChanges(session, credentials);
        }

        /// <summary>One point of sale serves every order: no split is needed.</summary>
        public CheckSplitResult NeedToSplitOrderBeforePayment(IOrder order)
        {
            return new CheckSplitResult { CheckSplitRequiredResult = CheckSplitRequiredResult.SplitNotRequired, PointOfSale = new PointOfSale() };
        }

        public IDeliveryOrder GetDeliveryOrderById(Guid orderId)
        {
            return TryGetOrderById(orderId) as IDeliveryOrder ?? throw new InvalidOperationException("Delivery order " + orderId + " not found");
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var session = new EditSession();
            session.DeletePaymentItem(paymentItem, order);
            SubmitChanges(session, credentials);
        }
    }

    /// <summary>Changes gathered by a plug-in, applied to the orders on SubmitChanges.</summary>
    public class EditSession : IEditSession
    {
        private readonly List<Action> changes = new List<Action>();
        private readonly HashSet<Order> orders = new HashSet<Order>();

        private static Order OrderOf(IOrderStub order) => (Order)Host.Operations.GetOrderById(((IOrder)order).Id);

        private static PaymentItem ItemOf(Order order, IPaymentItemStub item) =>
            order.PaymentItems.FirstOrDefault(p => p.Id == ((PaymentItem)item).Id) ?? throw new InvalidOperationException("Payment item not on the order");

        private void Change(IOrderStub order, Action<Order> change)
        {
            changes.Add(() =>
            {
                var o = OrderOf(order);
                if (o == Host.Operations.EditedOrder) throw new EntityAlreadyInUseException($"Order {o.Number} is open on the terminal");
                change(o);
                orders.Add(o);
            });
        }

        public void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order)
        {
            if (paymentItem == null) throw new ArgumentNullException(nameof(paymentItem));
            Change(order, o => o.PaymentItems.Remove(ItemOf(o, paymentItem)));
        }

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub paymentItem, IOrderStub order)
        {
            Change(order, o => ItemOf(o, paymentItem).Sum = sum);
        }

        public void ChangeReserveGuestsCount(int count, IReserveStub reserve)
        {
            changes.Add(() => ((Reserve)reserve).GuestsCount = count);
        }

        public void ChangeEstimatedOrderGuestsCount(int count, IOrderStub order)
        {
            Change(order, o => o.GuestsInfo.Count = count);
        }

        public IPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, object paymentAdditionalData, object paymentItemAdditionalData, IPaymentType paymentType, IOrderStub order, object extra = null)
        {
            var item = new PaymentItem { Type = paymentType, Sum = sum, IsProcessed = isProcessed };
            Change(order, o => o.PaymentItems.Add(item));
            return item;
        }

        public IPaymentItemStub AddPaymentItem(decimal sum, object paymentAdditionalData, IPaymentType paymentType, IOrderStub order, object extra = null)
        {
            var item = new PaymentItem { Type = paymentType, Sum = sum };
            Change(order, o => o.PaymentItems.Add(item));
            return item;
        }

        public IEnumerable<Order> Apply(OperationService operations)
        {
            lock (operations.Sync)
                foreach (var change in changes)
                    change();
            return orders;
        }
    }
}
