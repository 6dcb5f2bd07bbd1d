/*
 * Stand-in for the front host's API: the entry points a plug-in reaches through PluginContext.
 * It holds only the types and members that the plug-in calls; the host that loads the plug-in
 * implements the interfaces and sets the context before it creates the plug-in.
 */
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api
{
    /// <summary>
    /// Set by the host before the plug-in is created.
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }

        public static INotificationService Notifications { get; set; }

        public static ILog Log { get; set; }

        public static IPluginIntegrationService Integration { get; set; }
    }

    /// <summary>
    /// A plug-in is created by the host and disposed when the host unloads it.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exception);
    }

    public interface IPluginIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening { get; }

        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing { get; }
    }

    public interface IOperationService
    {
        bool IsAllCafeSessionsOpen();

        ICredentials AuthenticateByPin(string pin);

        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);

        IDisposable RegisterExternalOperation<TRequest, TResponse>(string pluginName, string operationName, Func<(TRequest Data, TResponse Result, int State, Guid ObjKey), TResponse> handler);

        TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string pluginName, string operationName, TRequest request, ITerminal terminal);

        IEnumerable<ITerminal> GetTerminals();

        ITerminal GetHostTerminal();

        IEnumerable<IPaymentType> GetPaymentTypes();

        IEnumerable<IProduct> GetAllProducts();

        IEnumerable<ITable> GetTables();

        IEnumerable<IOrderType> GetOrderTypes();

        IEnumerable<IOrder> GetOrders(bool includeDeleted, bool includeClosed);

        IOrder GetOrderById(Guid orderId);

        IEditSession CreateEditSession();

        IEditResult SubmitChanges(IEditSession session, ICredentials credentials);

        void AddPaymentItem(decimal sum, CardPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials);

        void PayOrder(IOrder order, bool printCheque, ICredentials credentials);

        void DeleteOrder(IOrder order, ICredentials credentials);
    }
}
