// Stand-in of the front program: what a cashier does, one method per action. The console
// (Program.cs) and the tests call these.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Devices;

namespace FrontHost
{
    public static class Cashier
    {
        private static OperationService Ops => Host.Operations;

        /// <summary>Creates an order from items written name:price[:amount[:tax%]].</summary>
        public static Order CreateOrder(params string[] items)
        {
            var order = Ops.NewOrder();
            foreach (var text in items)
            {
                var parts = text.Split(':');
                order.ProductItems.Add(new ProductItem
                {
                    Product = new Product { Name = parts[0].Replace('_', ' ') },
                    Price = decimal.Parse(parts[1], CultureInfo.InvariantCulture),
                    Amount = parts.Length > 2 ? decimal.Parse(parts[2], CultureInfo.InvariantCulture) : 1,
                    TaxPercent = parts.Length > 3 ? decimal.Parse(parts[3], CultureInfo.InvariantCulture) : (decimal?)null
                });
            }
            Host.Notifications.OrderChangedSubject.Raise(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Created));
            return order;
        }

        public static Order FindOrder(string numberOrId)
        {
            lock (Ops.Sync)
                return Ops.Orders.FirstOrDefault(o => o.Number.ToString() == numberOrId || o.Id.ToString() == numberOrId)
                    ?? throw new InvalidOperationException("No order " + numberOrId);
        }

        public static PaymentType FindPaymentType(string name)
        {
            name = name.Replace('_', ' ');
            lock (Ops.Sync)
                return Ops.PaymentTypes.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(t.PaymentSystemKey, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("No payment type " + name);
        }

        /// <summary>Prints the bill: the plug-ins' BillChequePrinting answers go after its footer.</summary>
        public static XElement PrintBill(Order order)
        {
            var bill = new XElement("bill", new XAttribute("order", order.Number), new XElement("sum", order.ResultSum));
            foreach (var cheque in Host.Notifications.BillChequePrintingHandlers.Raise(order.Id))
                if (cheque.AfterFooter != null) bill.Add(cheque.AfterFooter);
            // The order is billed once its bill is printed.
            order.Status = OrderStatus.Bill;
            Ops.ReceiptPrinter.Print(bill);
            Host.Notifications.OrderChangedSubject.Raise(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
            return bill;
        }

        public static void CancelBill(Order order)
        {
            order.Status = OrderStatus.New;
            Host.Notifications.OrderBillCancelledSubject.Raise((order, Ops.Cashier));
            Host.Notifications.OrderChangedSubject.Raise(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
        }

        /// <summary>Adds a payment as the front's payment screen does: CollectData, the item, then OnPaymentAdded.</summary>
        public static PaymentItem AddPayment(Order order, string paymentType, decimal? sum = null)
        {
            var type = FindPaymentType(paymentType);
            var processor = Ops.ProcessorOf(type);
            var context = new PaymentDataContext();
            processor?.CollectData(order.Id, type.Id, Ops.Cashier, Ops.ReceiptPrinter, new ViewManager(), context);
            var item = new PaymentItem { Type = type, Sum = sum ?? order.ResultSum - order.PaymentItems.Sum(p => p.Sum), Context = context };
            lock (Ops.Sync) order.PaymentItems.Add(item);
            processor?.OnPaymentAdded(order, item, Ops.Cashier, Ops, Ops.ReceiptPrinter, new ViewManager(), context);
            return item;
        }

        /// <summary>Pays the order: each plug-in payment is paid silently when its processor can, else through Pay; then the order closes.</summary>
        public static XElement Pay(Order order)
        {
            foreach (var item in order.PaymentItems.Where(p => !p.IsProcessed).ToList())
            {
                var processor = Ops.ProcessorOf(item.Type);
                if (processor != null)
                {
                    if (processor.CanPaySilently(item.Sum, order.Id, item.Type.Id, new PaymentDataContext()))
                        processor.PaySilently(item.Sum, order, item, Guid.NewGuid(), new PointOfSale(), Ops.Cashier, Ops.ReceiptPrinter, new PaymentDataContext());
                    else
                        processor.Pay(item.Sum, order, item, Guid.NewGuid(), new PointOfSale(), Ops.Cashier, Ops, Ops.ReceiptPrinter, new ViewManager(), item.Context);
                }
                item.IsProcessed = true;
            }
            return Ops.Close(order);
        }

        /// <summary>Pays one plug-in payment of the order silently, as the front does without a cashier's screen.</summary>
        public static void PaySilently(Order order, string paymentType)
        {
            var item = order.PaymentItems.First(p => p.Type == FindPaymentType(paymentType));
            Ops.ProcessorOf(item.Type).PaySilently(item.Sum, order, item, Guid.NewGuid(), new PointOfSale(), Ops.Cashier, Ops.ReceiptPrinter, new PaymentDataContext());
            item.IsProcessed = true;
        }

        /// <summary>Returns a plug-in payment of the order; on success the item leaves the order.</summary>
        public static void ReturnPayment(Order order, string paymentType, bool emergency = false, bool silently = true)
        {
            var type = FindPaymentType(paymentType);
            var item = order.PaymentItems.First(p => p.Type == type);
            var processor = Ops.ProcessorOf(type);
            if (emergency && silently)
                processor.EmergencyCancelPaymentSilently(item.Sum, order.Id, type.Id, Guid.NewGuid(), new PointOfSale(), Ops.Cashier, Ops.ReceiptPrinter, item.Context);
            else if (emergency)
                processor.EmergencyCancelPayment(item.Sum, order.Id, type.Id, Guid.NewGuid(), new PointOfSale(), Ops.Cashier, Ops.ReceiptPrinter, new ViewManager(), item.Context);
            else
                processor.ReturnPayment(item.Sum, order.Id, type.Id, Guid.NewGuid(), new PointOfSale(), Ops.Cashier, Ops.ReceiptPrinter, new ViewManager(), item.Context);
            lock (Ops.Sync) order.PaymentItems.Remove(item);
        }

        /// <summary>Returns a plug-in payment of the order silently, as the front does without a cashier's screen; the item leaves the order.</summary>
        public static void ReturnPaymentSilently(Order order, string paymentType)
        {
            var type = FindPaymentType(paymentType);
            var item = order.PaymentItems.First(p => p.Type == type);
            Ops.ProcessorOf(type).ReturnPaymentSilently(item.Sum, order.Id, type.Id, Guid.NewGuid(), new PointOfSale(), Ops.Cashier, Ops.ReceiptPrinter, item.Context);
            lock (Ops.Sync) order.PaymentItems.Remove(item);
        }

        /// <summary>Closes the order with cash for what is left to pay.</summary>
        public static XElement CloseWithCash(Order order)
        {
            var rest = order.ResultSum - order.PaymentItems.Sum(p => p.Sum);
            if (rest > 0)
                lock (Ops.Sync) order.PaymentItems.Add(new PaymentItem { Type = FindPaymentType("Cash"), Sum = rest, IsProcessed = true });
            return Pay(order);
        }

        /// <summary>Deletes a payment of the order as the payment screen does: the processor is told first (OnPaymentDeleting).</summary>
        public static void DeletePayment(Order order, string paymentType)
        {
            var type = FindPaymentType(paymentType);
            var item = order.PaymentItems.First(p => p.Type == type);
            Ops.ProcessorOf(type)?.OnPaymentDeleting(order, item, Ops.Cashier, Ops, Ops.ReceiptPrinter, new ViewManager(), item.Context);
            lock (Ops.Sync) order.PaymentItems.Remove(item);
        }

        /// <summary>Closes the order with its payments as they stand (the cash cheque, the cheque tasks), as the front does once they went through.</summary>
        public static XElement Close(Order order)
        {
            return Ops.Close(order);
        }

        /// <summary>Stornos a closed order; a plug-in that throws from OrderStorned stops it (the exception reaches the caller).</summary>
        public static void Storno(Order order)
        {
            Host.Notifications.OrderStornedSubject.Raise((order, Ops.Cashier), rethrow: true);
            order.Status = OrderStatus.Storned;
            Host.Notifications.OrderChangedSubject.Raise(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
        }

        public static void Delete(Order order)
        {
            order.Status = OrderStatus.Deleted;
            Host.Notifications.OrderChangedSubject.Raise(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
        }

        public static void OpenCafeSession()
        {
            Host.Notifications.CafeSessionOpeningSubject.Raise(new CafeSession());
        }

        /// <summary>Switches the front's screen; "pay" goes to the payment screen of the given order (NavigatingToPaymentScreen first), "order" to its edit screen (the order is locked until the next switch).</summary>
        public static void SwitchScreen(string name, Order order = null)
        {
            Ops.EditedOrder = name == "order" ? order : null;
            if (name == "pay")
                Host.Notifications.NavigatingToPaymentScreenSubject.Raise((order, Ops.Cashier, Ops));
            Screen screen = name == "pay" ? new OrderPayScreen { Name = name, Order = order } : name == "order" ? new OrderEditScreen { Name = name, Order = order } : new Screen { Name = name };
            Host.Notifications.ScreenChangedSubject.Raise(screen);
        }

        /// <summary>Presses a plug-in's button in the plug-ins menu.</summary>
        public static void PressPluginButton(string caption)
        {
            Action<(Resto.Front.Api.UI.IViewManager vm, IReceiptPrinter printer)> callback;
            lock (Ops.Sync)
                if (!Ops.PluginMenuButtons.TryGetValue(caption, out callback))
                    throw new InvalidOperationException("No plug-in button " + caption);
            callback((new ViewManager(), Ops.ReceiptPrinter));
        }

        /// <summary>Changes the front's culture (and UI culture); the plug-ins hear CurrentCultureChanged.</summary>
        public static void ChangeCulture(CultureInfo culture, CultureInfo uiCulture)
        {
            Host.Notifications.CurrentCultureChangedSubject.Raise((culture, uiCulture));
        }

        /// <summary>Opens the cash register's session: the cheque-task processors' BeforeOpenSession, then AfterOpenSession.</summary>
        public static void OpenCashRegisterSession()
        {
            List<IChequeTaskProcessor> processors;
            lock (Ops.Sync) processors = Ops.ChequeTaskProcessors.ToList();
            foreach (var processor in processors)
                processor.BeforeOpenSession(Ops.CashRegister, Ops.Cashier, new ViewManager());
            foreach (var processor in processors)
                processor.AfterOpenSession(Ops.CashRegister, new PostResult(), new ViewManager());
        }

        /// <summary>Calls an external operation as another program on the terminal would.</summary>
        public static object CallExternalOperation(string serviceName, string operationName, string argument)
        {
            Func<string, object> call;
            lock (Ops.Sync)
                if (!Ops.ExternalOperations.TryGetValue(serviceName + "/" + operationName, out call))
                    throw new InvalidOperationException($"No external operation {serviceName}/{operationName}");
            return call(argument);
        }
    }
}
