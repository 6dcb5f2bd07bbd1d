/*
 * Formats plugin log lines and forwards them to PluginContext.Log at Info, Warn or Error level.
 * Every public method prefixes its text with "[ClassName:Caller]", where the caller name is filled
 * in by the compiler through CallerMemberName. Overloads that take an order, a kitchen order or
 * their Guid ids route the text through private builders, which append a short order tag in
 * parentheses. Shorter overloads delegate to fuller ones and pass caller on explicitly, so the
 * logged name stays that of the original call site. No state is shared beyond the class name fixed
 * at construction.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.ZennoRa.Extensions;
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.ZennoRa.Logger
{
    /// <summary>
    /// Each instance is bound to one class name, usually one logger per consuming class, and adds
    /// no synchronization of its own.
    /// </summary>
    public class PluginLogger
    {
        /// <summary>
        /// Set once in the constructor and printed before the colon in every prefix, e.g.
        /// "[OrderSync:OnChanged]".
        /// </summary>
        private readonly string _className;
        public PluginLogger(string className)
        {
            _className = className;
        }
        /// <summary>
        /// The caller parameter is normally left out, so the compiler supplies the calling method
        /// or property name.
        /// </summary>
        public void Info(string message, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {message}");
        }

        /// <summary>
        /// With message "Saved", this logs "[Cls:Caller] Saved (O-…)", where the id part comes from
        /// ToTrimString(4).
        /// </summary>
        public void InfoOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        /// <summary>
        /// A null id leaves the message bare, as a null order does.
        /// </summary>
        public void InfoOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {(orderId.HasValue ? BuildMessageWithOrderId(message, orderId.Value) : message)}");
        }

        /// <summary>
        /// A null order leaves the message unchanged, because BuildMessageWithOrder returns it as
        /// is.
        /// </summary>
        public void InfoOrder(string message, Data.Orders.IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }

        /// <summary>
        /// BuildMessageWithOrder("", null) returns "", so the logged line is just the prefix and a
        /// trailing space, marking that the caller was reached.
        /// </summary>
        public void InfoCallerOnly([CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", null)}");
        }

        /// <summary>
        /// With a non-null order, the text is only the order tag, e.g. "[Cls:Caller] O #12-…"; with
        /// a null order, only the prefix remains.
        /// </summary>
        public void InfoOrderCallerOnly(Data.Orders.IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", order)}");
        }

        public void InfoOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId("", orderId)}");
        }

        /// <summary>
        /// Kitchen orders use the "KO" tag so their lines can be told apart from ordinary "O" order
        /// lines.
        /// </summary>
        public void InfoKOrder(string message, Data.Kitchen.IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
        }

        public void InfoKOrderCallerOnly(Data.Kitchen.IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder("", order)}");
        }

        /// <summary>
        /// Because Guid is a value type, there is no null case here; Guid.Empty is still formatted
        /// into a tag.
        /// </summary>
        public void InfoKOrderId(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
        }

        public void InfoKOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId("", orderId)}");
        }

        /// <summary>
        /// The exception is not passed separately; its full ToString() text, including any stack
        /// trace, is appended after ". Ex: " in the same warning line.
        /// </summary>
        public void Warn(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {message}{(ex == null ? "" : ". Ex: " + ex.ToString())}");
        }

        /// <summary>
        /// Passes caller explicitly; otherwise the four-argument overload would record this
        /// method's name, "WarnOrder", instead of the real caller.
        /// </summary>
        public void WarnOrder(string message, Data.Orders.IOrder order, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, order, null, caller);
        }

        public void WarnOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, null, caller);
        }

        public void WarnKOrder(string message, Data.Kitchen.IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, order, null, caller);
        }

        public void WarnKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// An exception given as null adds nothing; otherwise its text follows the order-tagged
        /// message.
        /// </summary>
        public void WarnOrder(string message, Data.Orders.IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}{(ex == null ? "" : ". Ex: " + ex.ToString())}");
        }

        public void WarnOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : ". Ex: " + ex.ToString())}");
        }

        public void WarnKOrder(string message, Data.Kitchen.IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}{(ex == null ? "" : ". Ex: " + ex.ToString())}");
        }

        public void WarnKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}{(ex == null ? "" : ". Ex: " + ex.ToString())}");
        }

        /// <summary>
        /// Unlike Warn, this hands the exception to Log.Error as its own argument instead of
        /// flattening it into the text.
        /// </summary>
        public void Error(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            // The split keeps a null exception from ever being passed to the two-argument
            // Log.Error overload.
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {message}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {message}", ex);

        }

        /// <summary>
        /// Like the Warn wrappers, this forwards caller so the four-argument overload logs the
        /// original member name.
        /// </summary>
        public void ErrorOrder(string message, Data.Orders.IOrder order, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, order, null, caller);
        }

        public void ErrorKOrder(string message, Data.Kitchen.IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, order, null, caller);
        }

        public void ErrorOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, null, caller);
        }

        public void ErrorKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, orderId, null, caller);
        }

        public void ErrorOrder(string message, Data.Orders.IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}", ex);

        }

        public void ErrorOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);

        }

        /// <summary>
        /// A missing id falls back to the plain Error path, so the line carries no tag at all
        /// rather than a tag for an empty id.
        /// </summary>
        public void ErrorOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            // Caller is passed on in both branches so that neither branch logs this method's own
            // name.
            if (orderId.HasValue)
                ErrorOrder(message, orderId.Value, ex, caller);
            else
                Error(message, ex, caller);
        }

        public void ErrorKOrder(string message, Data.Kitchen.IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}", ex);

        }

        public void ErrorKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
            else
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}", ex);

        }

        /// <summary>
        /// Combines the message with an order tag: a null order yields the message, an empty
        /// message yields the tag alone, and otherwise the result is "message (tag)". For example,
        /// "Closed" with order number 7 gives "Closed (O #7-…)".
        /// </summary>
        private string BuildMessageWithOrder(string message, Data.Orders.IOrder order = null)
        {
            if (order == null)
                return message;

            // Computed only after the null check, because BuildOrderMessage reads Number and Id
            // from the order.
            string orderMessage = BuildOrderMessage(order);
            // Without this, an empty message would produce a leading space and parentheses around
            // the tag.
            if (string.IsNullOrEmpty(message))
                return orderMessage;

            return string.IsNullOrEmpty(orderMessage) ? message : $"{message} ({orderMessage})";
        }

        /// <summary>
        /// Has no null branch, so a non-empty message always gets the "(O-…)" suffix.
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid orderId)
        {
            string orderMessage = BuildOrderIdMessage(orderId);
            if (string.IsNullOrEmpty(message))
                return orderMessage;

            return  $"{message} ({orderMessage})";
        }

        /// <summary>
        /// Follows the same rules as BuildMessageWithOrder, but with the kitchen-order tag builder.
        /// </summary>
        private string BuildMessageWithKitchenOrder(string message, Data.Kitchen.IKitchenOrder order = null)
        {
            if (order == null)
                return message;

            string orderMessage = BuildKitchenOrderMessage(order);
            if (string.IsNullOrEmpty(message))
                return orderMessage;

            return string.IsNullOrEmpty(orderMessage) ? message : $"{message} ({orderMessage})";
        }

        /// <summary>
        /// Like BuildMessageWithOrderId, but with the "KO-" prefix.
        /// </summary>
        private string BuildMessageWithKitchenOrderId(string message, Guid orderId)
        {
            string orderMessage = BuildKitchenOrderIdMessage(orderId);
            if (string.IsNullOrEmpty(message))
                return orderMessage;

            return $"{message} ({orderMessage})";
        }

        /// <summary>
        /// The default null argument makes this return an empty string, although callers here pass
        /// it only non-null orders.
        /// </summary>
        private string BuildOrderMessage(Data.Orders.IOrder order = null)
        {
            if (order == null)
                return "";

            // Includes both the order number and the Id as shortened by ToTrimString(4), so an
            // order can be found by either value.
            return $"O #{order.Number}-{order.Id.ToTrimString(4)}";
        }

        /// <summary>
        /// No order number is available from an id alone, so the tag has only the "O-" prefix and
        /// the shortened id.
        /// </summary>
        private string BuildOrderIdMessage(Guid orderId)
        {
            return $"O-{orderId.ToTrimString(4)}";
        }

        private string BuildKitchenOrderMessage(Data.Kitchen.IKitchenOrder order = null)
        {
            if (order == null)
                return "";

            return $"KO #{order.Number}-{order.Id.ToTrimString(4)}";
        }

        /// <summary>
        /// Pairs with BuildKitchenOrderMessage; a kitchen order logged by object shows "KO #n-…",
        /// while one logged by id shows "KO-…".
        /// </summary>
        private string BuildKitchenOrderIdMessage(Guid orderId)
        {
            return $"KO-{orderId.ToTrimString(4)}";
        }
    }
}
