/*
 * Stand-in for the front host's API: the data the host hands to a plug-in (orders, products,
 * payment types, tables, terminals, users), the plug-in attribute, the exceptions a plug-in
 * catches and the view a menu button receives. Only the members the plug-in calls are here.
 */
using System;

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// Names the licence module the host checks for the plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        string Number { get; }

        string Name { get; }
    }

    public interface IProductSize
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed,
        Deleted
    }

    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        OrderStatus Status { get; }

        decimal ResultSum { get; }
    }

    public interface IOrderType
    {
        string Name { get; }
    }

    public static class OrderItemCourse
    {
        public const int NotSetIndex = -1;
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

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface ITable
    {
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        string Name { get; }
    }

    public class CardPaymentItemAdditionalData
    {
        public string CardNumber { get; set; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    /// <summary>
    /// The front user an operation is done as.
    /// </summary>
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>
    /// The entity was changed by someone else since it was read.
    /// </summary>
    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message)
        {
        }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);

        void ShowErrorPopup(string title, string message);

        /// <summary>
        /// Returns the chosen day, or null when the user cancels.
        /// </summary>
        DateTime? ShowCalendarPopup(DateTime initialDate, string title, DateTime minDate, DateTime maxDate);
    }

    public interface IReceiptPrinter
    {
    }
}
