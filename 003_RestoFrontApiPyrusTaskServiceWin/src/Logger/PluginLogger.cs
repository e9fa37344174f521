using System;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.callaTix.Extensions;

namespace Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger
{
    /// <summary>
    /// Обертка логгера.
    /// </summary>
    public class PluginLogger
    {
        /// <summary>
        /// Each line is prefixed as "[ClassName:Caller]", for example "[QRService:GenerateNewQR]
        /// New Qr: ...".
        /// </summary>
        private readonly string _className;

        /// <summary>
        /// Создает экземпляр логгера для класса.
        /// </summary>
        public PluginLogger(string className)
        {
            _className = className;
        }

        /// <summary>
        /// Записать информационное сообщение.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void Info(string message, [CallerMemberName] string caller = "")
        {
            // CallerMemberName fills caller with the calling member's name at compile time; pass
            // it explicitly only when forwarding it.
            PluginContext.Log.Info($"[{_className}:{caller}] {message}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием заказа.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="orderId">Id заказа.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void InfoOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием заказа.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="order">Заказ.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void InfoOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием заказа.
        /// Используется когда нет доступных параметров для записи в сообщение.
        /// </summary>
        /// <param name="caller">Вызывающий метод.</param>
        public void InfoCallerOnly([CallerMemberName] string caller = "")
        {
            // No order is passed here, so BuildMessageWithOrder returns the empty message and the
            // line is only the prefix.
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(string.Empty)}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием заказа.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void InfoOrderCallerOnly(IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(string.Empty, order)}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием заказа.
        /// </summary>
        /// <param name="orderId">Id заказа.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void InfoOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(string.Empty, orderId)}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием кухонного заказа.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="order">Кухонный заказ.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void InfoKOrder(string message, IKitchenOrder order,
            [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием кухонного заказа.
        /// Используется когда нет доступных параметров для записи в сообщение.
        /// </summary>
        /// <param name="order">Кухонный заказ.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void InfoKOrderCallerOnly(IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(string.Empty, order)}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием кухонного заказа.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="orderId">Id кухонного заказа.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void InfoKOrderId(string message, Guid orderId,
            [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием кухонного заказа.
        /// </summary>
        /// <param name="orderId">Id кухонного заказа.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void InfoKOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(string.Empty, orderId)}");
        }

        /// <summary>
        /// Записать сообщение с указанием предупреждения и ошибки.
        /// </summary>
        /// <param name="message">Текст ошибки.</param>
        /// <param name="ex">Ошибка.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void Warn(string message, Exception ex = null,
            [CallerMemberName] string caller = "")
        {
            // The exception goes into the text through its ToString, because only Error has an
            // overload that takes the exception.
            PluginContext.Log.Warn($"[{_className}:{caller}] {message}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием предупреждения и заказа.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="order">Заказ.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void WarnOrder(string message, IOrder order,
            [CallerMemberName] string caller = "")
        {
            // The caller is passed on explicitly so the log names the original method and not this
            // overload.
            WarnOrder(message, order, null, caller);
        }

        /// <summary>
        /// Записать информационное сообщение с указанием предупреждения и заказа.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="orderId">Id заказа.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void WarnOrder(string message, Guid orderId,
            [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// Записать информационное сообщение с указанием предупреждения и кухонного заказа.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="order">Кухонный заказ.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void WarnKOrder(string message, IKitchenOrder order,
            [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, order, null, caller);
        }

        /// <summary>
        /// Записать информационное сообщение с указанием предупреждения и кухонного заказа.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="orderId">Id кухонного заказа.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void WarnKOrder(string message, Guid orderId,
            [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// Записать информационное сообщение с указанием предупреждения, заказа и ошибки.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="order">Заказ.</param>
        /// <param name="ex">Ошибка.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void WarnOrder(string message, IOrder order, Exception ex,
            [CallerMemberName] string caller = "")
        {
            // The order is placed after the message in parentheses, for example "Closed (Order #12
            // 'a1b2c3d4')".
            PluginContext.Log.Warn(
                $"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием предупреждения, заказа и ошибки.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="orderId">Id заказа.</param>
        /// <param name="ex">Ошибка.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void WarnOrder(string message, Guid orderId, Exception ex,
            [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn(
                $"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием предупреждения, кухонного заказа и ошибки.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="order">Кухонный заказ.</param>
        /// <param name="ex">Ошибка.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void WarnKOrder(string message, IKitchenOrder order, Exception ex,
            [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn(
                $"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием предупреждения, кухонного заказа и ошибки.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="orderId">Id кухонного заказа.</param>
        /// <param name="ex">Ошибка.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void WarnKOrder(string message, Guid orderId, Exception ex,
            [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn(
                $"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        /// <summary>
        /// Записать информационное сообщение с указанием ошибки.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="ex">Ошибка.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void Error(string message, Exception ex = null,
            [CallerMemberName] string caller = "")
        {
            // Without an exception, the single-argument overload is used so no null exception
            // reaches the host log.
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {message}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {message}", ex);
        }

        /// <summary>
        /// Записать информационное сообщение с указанием ошибки и заказа.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="order">Заказ.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void ErrorOrder(string message, IOrder order,
            [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, order, null, caller);
        }

        /// <summary>
        /// Записать информационное сообщение с указанием ошибки и кухонного заказа.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="order">Кухонный заказ.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void ErrorKOrder(string message, IKitchenOrder order,
            [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, order, null, caller);
        }

        /// <summary>
        /// Записать информационное сообщение с указанием ошибки и Id заказа.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="orderId">Id заказа.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void ErrorOrder(string message, Guid orderId,
            [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// Записать информационное сообщение с указанием ошибки и Id кухонного заказа.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="orderId">Id кухонного заказа.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void ErrorKOrder(string message, Guid orderId,
            [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// Записать информационное сообщение с указанием ошибки, заказа и ошибки.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="order">Заказ.</param>
        /// <param name="ex">Ошибка.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void ErrorOrder(string message, IOrder order, Exception ex,
            [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}", ex);
        }

        /// <summary>
        /// Записать информационное сообщение с указанием ошибки, заказа и ошибки.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="orderId">Id заказа.</param>
        /// <param name="ex">Ошибка.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void ErrorOrder(string message, Guid orderId, Exception ex,
            [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
        }

        /// <summary>
        /// Записать информационное сообщение с указанием ошибки, кухонного заказа и ошибки.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="order">Кухонный заказ.</param>
        /// <param name="ex">Ошибка.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void ErrorKOrder(string message, IKitchenOrder order, Exception ex,
            [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}", ex);
        }

        /// <summary>
        /// Записать информационное сообщение с указанием ошибки, кухонного заказа и ошибки.
        /// </summary>
        /// <param name="message">Текст сообщения.</param>
        /// <param name="orderId">Id кухонного заказа.</param>
        /// <param name="ex">Ошибка.</param>
        /// <param name="caller">Вызывающий метод.</param>
        public void ErrorKOrder(string message, Guid orderId, Exception ex,
            [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}", ex);
        }

        /// <summary>
        /// With no order the message is returned as it is; with an empty message only the order
        /// text remains.
        /// </summary>
        private string BuildMessageWithOrder(string message, IOrder order = null)
        {
            if (order == null)
                return message;

            var orderMessage = BuildOrderMessage(order);

            if (string.IsNullOrEmpty(message))
                return orderMessage;

            if (string.IsNullOrEmpty(orderMessage))
                return message;

            return $"{message} ({orderMessage})";
        }

        /// <summary>
        /// The id is always appended; with an empty message the result is only "Order '...'".
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid orderId)
        {
            var orderMessage = BuildOrderIdMessage(orderId);

            return string.IsNullOrEmpty(message) ? orderMessage : $"{message} ({orderMessage})";
        }

        private string BuildMessageWithKitchenOrder(string message, IKitchenOrder order = null)
        {
            if (order == null)
                return message;

            var orderMessage = BuildKitchenOrderMessage(order);

            if (string.IsNullOrEmpty(message))
                return orderMessage;

            if (string.IsNullOrEmpty(orderMessage))
                return message;

            return $"{message} ({orderMessage})";
        }

        private string BuildMessageWithKitchenOrderId(string message, Guid orderId)
        {
            var orderMessage = BuildKitchenOrderIdMessage(orderId);

            return string.IsNullOrEmpty(message) ? orderMessage : $"{message} ({orderMessage})";
        }

        private string BuildOrderMessage(IOrder order = null)
        {
            if (order == null)
                return string.Empty;

            // Only the first 8 characters of the id are shown, enough to tell orders apart in a
            // log.
            return $"Order #{order.Number} '{order.Id.ToTrimString(8)}'";
        }

        private string BuildOrderIdMessage(Guid orderId)
        {
            return $"Order '{orderId.ToTrimString(8)}'";
        }

        private string BuildKitchenOrderMessage(IKitchenOrder order = null)
        {
            if (order == null)
                return string.Empty;

            return $"KOrder #{order.Number} '{order.Id.ToTrimString(8)}'";
        }

        private string BuildKitchenOrderIdMessage(Guid orderId)
        {
            return $"KOrder '{orderId.ToTrimString(8)}'";
        }
    }
}
