// Stand-in of the front program: the notifications it raises to the plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;

namespace FrontHost
{
    /// <summary>Handlers that answer with a part of the cheque being printed.</summary>
    public class ChequePrinting<TCheque> : IChequePrintingNotification<TCheque> where TCheque : class
    {
        private readonly List<Func<Guid, TCheque>> handlers = new List<Func<Guid, TCheque>>();

        public IDisposable Subscribe(Func<Guid, TCheque> handler)
        {
            lock (handlers) handlers.Add(handler);
            return Disposable.Create(() => { lock (handlers) handlers.Remove(handler); });
        }

        /// <summary>Calls every handler; a handler that throws is logged, as the front does.</summary>
        public List<TCheque> Raise(Guid orderId)
        {
            List<Func<Guid, TCheque>> copy;
            lock (handlers) copy = handlers.ToList();
            var result = new List<TCheque>();
            foreach (var handler in copy)
            {
                try
                {
                    var cheque = handler(orderId);
                    if (cheque != null) result.Add(cheque);
                }
                catch (Exception e)
                {
                    Host.Log.Error("cheque printing handler: " + e);
                }
            }
            return result;
        }
    }

    /// <summary>An observable whose observers are called one by one; one that throws is logged and the others still run.</summary>
    public class Notification<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (observers) observers.Add(observer);
            return Disposable.Create(() => { lock (observers) observers.Remove(observer); });
        }

        /// <summary>Calls the observers; with rethrow, one that throws stops the rest and the caller gets its exception.</summary>
        public void Raise(T value, bool rethrow = false)
        {
            List<IObserver<T>> copy;
            lock (observers) copy = observers.ToList();
            foreach (var observer in copy)
            {
                try
                {
                    observer.OnNext(value);
                }
                catch (Exception e)
                {
                    Host.Log.Error("notification handler: " + e);
                    if (rethrow) throw;
                }
            }
        }
    }

    public class NotificationService : INotificationService
    {
        public readonly ChequePrinting<BillCheque> BillChequePrintingHandlers = new ChequePrinting<BillCheque>();
        public readonly ChequePrinting<CashCheque> CashChequePrintingHandlers = new ChequePrinting<CashCheque>();
        public readonly Notification<EntityChangedEventArgs<IOrder>> OrderChangedSubject = new Notification<EntityChangedEventArgs<IOrder>>();
        public readonly Notification<(IOrder order, IUser user)> OrderBillCancelledSubject = new Notification<(IOrder order, IUser user)>();
        public readonly Notification<IScreen> ScreenChangedSubject = new Notification<IScreen>();
        public readonly Notification<ICafeSession> CafeSessionOpeningSubject = new Notification<ICafeSession>();
        public readonly Notification<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChangedSubject = new Notification<(CultureInfo culture, CultureInfo uiCulture)>();
        public readonly Notification<(IOrder order, IUser user, IOperationService operations)> NavigatingToPaymentScreenSubject = new Notification<(IOrder order, IUser user, IOperationService operations)>();
        public readonly Notification<(IOrder order, IUser user)> OrderStornedSubject = new Notification<(IOrder order, IUser user)>();

        public IChequePrintingNotification<BillCheque> BillChequePrinting => BillChequePrintingHandlers;
        public IChequePrintingNotification<CashCheque> CashChequePrinting => CashChequePrintingHandlers;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => OrderChangedSubject;
        public IObservable<(IOrder order, IUser user)> OrderBillCancelled => OrderBillCancelledSubject;
        public IObservable<IScreen> ScreenChanged => ScreenChangedSubject;
        public IObservable<ICafeSession> CafeSessionOpening => CafeSessionOpeningSubject;
        public IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged => CurrentCultureChangedSubject;
        public IObservable<(IOrder order, IUser user, IOperationService operations)> NavigatingToPaymentScreen => NavigatingToPaymentScreenSubject;
        public IObservable<(IOrder order, IUser user)> OrderStorned => OrderStornedSubject;
    }
}
