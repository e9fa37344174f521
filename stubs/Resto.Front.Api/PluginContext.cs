// Stand-in of the front's plug-in API (Resto.Front.Api): the entry points the plug-ins call.
// Only the members that the parts call; FrontHost (stubs/FrontHost) sets the services.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api
{
    /// <summary>
    /// Holds the host services in static properties that are read back as assigned. Shutdown finds
    /// the plug-in's assembly with Assembly.GetCallingAssembly and hands it and the reason to
    /// ShutdownHandler; it does nothing when no handler is set. NoInlining keeps the method a real
    /// call, because inlining it into the caller could make GetCallingAssembly report a different
    /// assembly. The interfaces only declare members and hold no behaviour of their own.
    /// ExternalOperationContext wraps the raw argument text, which converts implicitly to a string
    /// or, through Guid.Parse, to a Guid.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }
        /// <summary>What Shutdown does with the calling plug-in's assembly and the reason; FrontHost sets it.</summary>
        public static Action<Assembly, string> ShutdownHandler { get; set; }

        /// <summary>Stops the calling plug-in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Shutdown(string reason = null) => ShutdownHandler?.Invoke(Assembly.GetCallingAssembly(), reason);
    }

    /// <summary>The receipt printer handed to payment processors and plug-in menu buttons.</summary>
    public interface IReceiptPrinter
    {
        bool Print(Data.Cheques.ReceiptSlip slip);
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>Data a payment processor keeps with a payment between its calls (e.g. for a later return).</summary>
    public interface IPaymentDataContext
    {
        void SetRollbackData<T>(T data);
        T GetRollbackData<T>();
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }

    public interface IIntegrationService
    {
        /// <summary>A folder of the calling plug-in's own.</summary>
        string GetDataStorageDirectoryPath();
    }

    /// <summary>A notification whose handler answers with a cheque part for the order being printed.</summary>
    public interface IChequePrintingNotification<TCheque>
    {
        IDisposable Subscribe(Func<Guid, TCheque> handler);
    }

    public interface INotificationService
    {
        IChequePrintingNotification<BillCheque> BillChequePrinting { get; }
        IChequePrintingNotification<CashCheque> CashChequePrinting { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder order, IUser user)> OrderBillCancelled { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<ICafeSession> CafeSessionOpening { get; }
        IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; }
        IObservable<(IOrder order, IUser user, IOperationService operations)> NavigatingToPaymentScreen { get; }
        /// <summary>Raised before a closed order is storned; a handler that throws stops the storno.</summary>
        IObservable<(IOrder order, IUser user)> OrderStorned { get; }
    }

    /// <summary>The argument of an external operation registered without type arguments.</summary>
    public sealed class ExternalOperationContext
    {
        public ExternalOperationContext(string argument) { orderId = new ExternalOperationArgument(argument); }
        public ExternalOperationArgument orderId { get; }
    }

    /// <summary>The raw argument text, readable as a string or as an order id.</summary>
    public struct ExternalOperationArgument
    {
        private readonly string value;
        public ExternalOperationArgument(string value) { this.value = value; }
        public static implicit operator string(ExternalOperationArgument argument) => argument.value;
        /// <summary>
        /// Guid.Parse throws a FormatException for text that is not a GUID and an
        /// ArgumentNullException for a null argument, so only an argument holding an order id may
        /// be read as a Guid.
        /// </summary>
        public static implicit operator Guid(ExternalOperationArgument argument) => Guid.Parse(argument.value);
        public override string ToString() => value;
    }

    public interface IOperationService
    {
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool flag = false, int order = 0);
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool isPrepayment, FiscalPaymentTypeGroup fiscalGroup);
        IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<ExternalOperationContext, string> handler);
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<(TRequest request, IOperationService operations), TResponse> handler);
        IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IOrder TryGetOrderById(Guid orderId);
        IOrder GetOrderById(Guid orderId);
        ICredentials AuthenticateByPin(string pin);
        void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, object additionalData = null);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials);
        void AddNotificationMessage(string message, string source, object extra = null);
        void AddWarningMessage(string message, string source, object extra = null);
        void AddErrorMessage(string message, string source);
        IDisposable AddButtonToPluginsMenu(string buttonName, Action<(UI.IViewManager vm, IReceiptPrinter printer)> callback);
        ITerminalSettings GetHostTerminalSettings();
        IEnumerable<IPointOfSale> GetHostTerminalPointsOfSale();
        IPrinterRef GetReportPrinter();
        Data.Organization.IRestaurant GetHostRestaurant();
        void Print(IPrinterRef printer, XElement document, bool throwOnError = false);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        IEnumerable<IReserve> GetReserves();
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        CheckSplitResult NeedToSplitOrderBeforePayment(IOrder order);
        IDeliveryOrder GetDeliveryOrderById(Guid orderId);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
    }
}
