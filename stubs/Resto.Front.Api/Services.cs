// Stand-in of the front's plug-in API (Resto.Front.Api): editors, devices, UI, exceptions, attributes.
using System;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>
    /// Declares the editor, cheque-device and view-manager contracts as bodiless interfaces, with
    /// the marker stub interfaces that the edit session passes around. Each exception only forwards
    /// its message to Exception, and the attributes only keep the values their constructors
    /// receive. The empty static classes exist so their namespaces can be imported.
    /// </summary>
    public interface IOrderStub
    {
    }

    public interface IPaymentItemStub
    {
    }

    public interface IReserveStub
    {
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>Changes gathered by a plug-in and applied by SubmitChanges.</summary>
    public interface IEditSession
    {
        void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub paymentItem, IOrderStub order);
        void ChangeReserveGuestsCount(int count, IReserveStub reserve);
        void ChangeEstimatedOrderGuestsCount(int count, IOrderStub order);
        IPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, object paymentAdditionalData, object paymentItemAdditionalData, IPaymentType paymentType, IOrderStub order, object extra = null);
        IPaymentItemStub AddPaymentItem(decimal sum, object paymentAdditionalData, IPaymentType paymentType, IOrderStub order, object extra = null);
    }
}

namespace Resto.Front.Api.Devices
{
    public interface IChequeTaskProcessor
    {
        bool IsPrimary { get; }
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser cashier, IViewManager viewManager);
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void BeforeOpenSession(ICashRegisterInfo device, IUser cashier, IViewManager viewManager);
        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser cashier, IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser cashier, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>Index of the item the cashier picks; negative when the popup is closed.</summary>
        int ShowChooserPopup(string title, System.Collections.Generic.List<string> items);
        Data.View.InputDialogResult ShowInputDialog(string title, Data.View.InputDialogTypes type);
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>The parts import this namespace; none of its members is called.</summary>
    public static class ApiExtensions
    {
    }
}

namespace Resto.Front.Api.OperationContexts
{
    /// <summary>The parts import this namespace; none of its members is called.</summary>
    public static class OperationContextsNamespace
    {
    }
}

namespace Resto.Front.Api.Data.Packing
{
    /// <summary>The parts import this namespace; none of its members is called.</summary>
    public static class PackingNamespace
    {
    }
}

namespace Resto.Front.Api.XmlModel
{
    /// <summary>The parts import this namespace; none of its members is called.</summary>
    public static class XmlModelNamespace
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
        public PaymentActionFailedException(string message, bool canRetry) : base(message) { CanRetry = canRetry; }
        public bool CanRetry { get; }
    }

    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException(string message = null) : base(message) { }
        public PaymentActionCancelledException(string message, bool canRetry) : base(message) { }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message = null) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message = null) : base(message) { }
    }

    public class PluginSettingsException : Exception
    {
        public PluginSettingsException(string message) : base(message) { }
    }

    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message = null) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message = null) : base(message) { }
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message = null) : base(message) { }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }
}
