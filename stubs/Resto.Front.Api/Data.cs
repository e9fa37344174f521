// Stand-in of the front's plug-in API (Resto.Front.Api): data types the plug-ins read.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType { Created, Updated, Removed, Update = Updated }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType) { Entity = entity; EventType = eventType; }
        public T Entity { get; }
        public EntityEventType EventType { get; }
    }

    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted, Storned, Billed = Bill }

    public enum CheckSplitRequiredResult { SplitNotRequired, SplitImpossible }

    /// <summary>Whether the order must be split among points of sale before it is paid.</summary>
    public class CheckSplitResult
    {
        public CheckSplitRequiredResult CheckSplitRequiredResult { get; set; }
        public Organization.IPointOfSale PointOfSale { get; set; }
    }

    public interface IProduct
    {
        string Name { get; }
        string Description { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IEnumerable<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IEnumerable<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        decimal Amount { get; }
        IEnumerable<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IGuests
    {
        int Count { get; }
    }

    public interface IOrder : Editors.Stubs.IOrderStub
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        IEnumerable<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IGuests Guests { get; }
        bool IsFastFoodOrder { get; }
        DateTime OpenTime { get; }
        decimal ProcessedPaymentsSum { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder
    {
        Guid Id { get; }
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType : Common.IEntity
    {
        string Name { get; }
    }

    public interface IPaymentItem : Editors.Stubs.IPaymentItemStub
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    /// <summary>The fiscal group a plug-in's payment type is registered under.</summary>
    public enum FiscalPaymentTypeGroup
    {
        Default
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        public XElement AfterFooter { get; set; }
    }

    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }

    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.Data.Print
{
    public interface IPrinterRef
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderPayScreen : IScreen
    {
        IOrder Order { get; }
    }

    public interface IOrderEditScreen : IScreen
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        string Name { get; }
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
        Device.ICashRegisterInfo CashRegister { get; }
        string Name { get; }
    }

    public interface ITerminalSettings
    {
        System.Globalization.CultureInfo Culture { get; }
        System.Globalization.CultureInfo UICulture { get; }
    }

    public interface IRestaurant
    {
        Guid DepartmentId { get; }
        string CompanyName { get; }
        string LegalAddress { get; }
        string TaxId { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IReserve : Editors.Stubs.IReserveStub
    {
        IOrder Order { get; }
        int GuestsCount { get; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public interface ICafeSession
    {
    }

    public enum InputDialogTypes { Card, NumbersAndLettersOnly }

    /// <summary>What an input dialog returns; null when the cashier cancels it.</summary>
    public class InputDialogResult
    {
    }

    public class CardInputDialogResult : InputDialogResult
    {
        public CardInputDialogResult(string track2) { Track2 = track2; }
        public string Track2 { get; }
        /// <summary>All a reader or scanner read; a scanner reads one track.</summary>
        public string FullCardTrack => Track2;
    }
}

namespace Resto.Front.Api.Data.Quote
{
    public interface IQuote
    {
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
        Guid Id { get; }
        string Name { get; }
    }

    public class BeforeDoCheckActionResult
    {
    }

    public class CashRegisterChequeExtensions
    {
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeTask
    {
        public Guid OrderId { get; set; }
    }
}
