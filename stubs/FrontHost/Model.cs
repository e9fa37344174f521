// Stand-in of the front program: the in-memory orders, payment types, printers and users it keeps.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;

namespace FrontHost
{
    public class Product : IProduct
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class ModifierItem : IOrderModifierItem
    {
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public decimal ResultSum => Price * Amount;
        public decimal? TaxPercent { get; set; }
    }

    public class ProductItem : IOrderProductItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public decimal ResultSum => Price * Amount + AssignedModifiers.Sum(m => m.ResultSum);
        public decimal? TaxPercent { get; set; }
        public List<ModifierItem> Modifiers { get; } = new List<ModifierItem>();
        [JsonIgnore] public IEnumerable<IOrderModifierItem> AssignedModifiers => Modifiers;
    }

    public class Guests : IGuests
    {
        public int Count { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        /// <summary>The key of the plug-in payment system that serves this type; null for cash.</summary>
        public string PaymentSystemKey { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsProcessed { get; set; }
        public bool IsPrepay { get; set; }
        [JsonIgnore] public PaymentDataContext Context { get; set; } = new PaymentDataContext();
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; } = OrderStatus.New;
        public List<ProductItem> ProductItems { get; } = new List<ProductItem>();
        public List<PaymentItem> PaymentItems { get; } = new List<PaymentItem>();
        public decimal ResultSum => ProductItems.Where(i => !i.Deleted).Sum(i => i.ResultSum);
        [JsonIgnore] public IEnumerable<IOrderItem> Items => ProductItems.ToList();
        [JsonIgnore] public IReadOnlyList<IPaymentItem> Payments => PaymentItems.ToList();
        public Guests GuestsInfo { get; } = new Guests { Count = 1 };
        [JsonIgnore] public IGuests Guests => GuestsInfo;
        public bool IsFastFoodOrder { get; set; }
        public DateTime OpenTime { get; } = DateTime.Now;
        public decimal ProcessedPaymentsSum => PaymentItems.Where(p => p.IsProcessed).Sum(p => p.Sum);
    }

    public class Reserve : IReserve
    {
        public IOrder Order { get; set; }
        public int GuestsCount { get; set; }
    }

    public class Printer : IPrinterRef, IReceiptPrinter
    {
        public string Name { get; set; }
        /// <summary>Every document this printer printed, in order.</summary>
        public List<XElement> Printed { get; } = new List<XElement>();

        /// <summary>
        /// Unlike a real receipt printer, this one prints nothing: it only keeps the slip's
        /// document in Printed and returns true for any slip.
        /// </summary>
        public bool Print(ReceiptSlip slip)
        {
            lock (Printed) Printed.Add(slip.Doc);
            return true;
        }

        public void Print(XElement document)
        {
            lock (Printed) Printed.Add(document);
        }
    }

    public class User : IUser, ICredentials
    {
        public string Name { get; set; }
    }

    public class PointOfSale : IPointOfSale
    {
        public ICashRegisterInfo CashRegister => Host.Operations.CashRegister;
        public string Name { get; set; } = "Main";
    }

    /// <summary>
    /// The company name, address and tax id are fixed values here, where the front gives those of
    /// its own restaurant.
    /// </summary>
    public class Restaurant : IRestaurant
    {
        public Guid DepartmentId { get; } = Guid.NewGuid();
        public string CompanyName { get; set; } = "Restaurant";
        public string LegalAddress { get; set; } = "1 Main Street";
        public string TaxId { get; set; } = "FR00123456789";
    }

    public class CashRegister : ICashRegisterInfo
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; } = "Cash register 1";
    }

    public class TerminalSettings : ITerminalSettings
    {
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
        public CultureInfo UICulture { get; set; } = CultureInfo.CurrentUICulture;
    }

    public class CafeSession : ICafeSession
    {
    }

    public class Screen : IScreen
    {
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    public class OrderPayScreen : Screen, IOrderPayScreen
    {
        public IOrder Order { get; set; }
    }

    public class OrderEditScreen : Screen, IOrderEditScreen
    {
        public IOrder Order { get; set; }
    }

    /// <summary>Kept with one payment item from CollectData to its return, as the front keeps it.</summary>
    public class PaymentDataContext : Resto.Front.Api.IPaymentDataContext
    {
        private object rollbackData;

        public void SetRollbackData<T>(T data) => rollbackData = data;

        public T GetRollbackData<T>() => rollbackData is T data ? data : default(T);
    }

    /// <summary>The front's popups: each takes the cashier's next answer (command 'answer'); with none left the popup is closed.</summary>
    public class ViewManager : Resto.Front.Api.UI.IViewManager
    {
        public static readonly Queue<string> Answers = new Queue<string>();

        private static string NextAnswer(string popup)
        {
            string answer;
            lock (Answers) answer = Answers.Count > 0 ? Answers.Dequeue() : null;
            FrontHost.Host.Log.Info($"popup '{popup}': {answer ?? "closed"}");
            return answer;
        }

        /// <summary>The answer is an index or an item's text.</summary>
        public int ShowChooserPopup(string title, List<string> items)
        {
            var answer = NextAnswer(title + ": " + string.Join(" | ", items));
            return answer == null ? -1 : int.TryParse(answer, out var index) ? index : items.IndexOf(answer);
        }

        /// <summary>What the cashier (or a scanner) types, as a card-style result.</summary>
        public InputDialogResult ShowInputDialog(string title, InputDialogTypes type)
        {
            var answer = NextAnswer(title);
            return answer == null ? null : new CardInputDialogResult(answer);
        }
    }
}
