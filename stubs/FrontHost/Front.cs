/*
 * Stand-in for the front host that loads the plug-in: a plain in-memory front whose products,
 * payment types, tables, order types, users and orders left open come from front.json. It implements the operations,
 * notifications and data folder the plug-in reaches through PluginContext; edit sessions collect
 * new orders and SubmitChanges adds them to the front.
 */
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;

namespace Resto.Front.Api.FrontHost
{
    public class Product : IProduct
    {
        public string Number { get; set; }

        public string Name { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public string Name { get; set; }
    }

    public class Table : ITable
    {
        public int Number { get; set; }
    }

    public class OrderType : IOrderType
    {
        public string Name { get; set; }
    }

    public class User : ICredentials
    {
        public string Name { get; set; }

        public string Pin { get; set; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public class Guest : INewOrderGuestStub
    {
        public string Name { get; set; }
    }

    public class Order : IOrder, INewOrderStub
    {
        public Guid Id { get; } = Guid.NewGuid();

        public int Number { get; set; }

        public OrderStatus Status { get; set; }

        public decimal ResultSum => Items.Sum(i => i.Amount * i.Price);

        public ITable Table { get; set; }

        public IOrderType OrderType { get; set; }

        public string OriginName { get; set; }

        public List<Guest> Guests { get; } = new List<Guest>();

        public List<(IProduct Product, decimal Amount, decimal Price)> Items { get; } = new List<(IProduct, decimal, decimal)>();

        public List<(IPaymentType PaymentType, decimal Sum, string CardNumber)> Payments { get; } = new List<(IPaymentType, decimal, string)>();

        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Builds new orders apart from the front; they join it only on SubmitChanges, which hands the
    /// session back as its own result.
    /// </summary>
    public class EditSession : IEditSession, IEditResult
    {
        public List<Order> NewOrders { get; } = new List<Order>();

        public INewOrderStub CreateOrder(ITable table)
        {
            var order = new Order { Table = table };
            NewOrders.Add(order);
            return order;
        }

        public INewOrderGuestStub AddOrderGuest(string name, INewOrderStub order)
        {
            var guest = new Guest { Name = name };
            ((Order)order).Guests.Add(guest);
            return guest;
        }

        public void SetOrderType(IOrderType orderType, INewOrderStub order)
        {
            ((Order)order).OrderType = orderType;
        }

        public void ChangeOrderOriginName(string originName, INewOrderStub order)
        {
            ((Order)order).OriginName = originName;
        }

        /// <summary>
        /// Only the product, amount and price are kept here; the guest, size and course are
        /// dropped, unlike the iiko front, which puts the item on that guest with that size and
        /// course.
        /// </summary>
        public void AddOrderProductItem(decimal amount, IProduct product, INewOrderStub order, INewOrderGuestStub guest, IProductSize size, int course, decimal price)
        {
            ((Order)order).Items.Add((product, amount, price));
        }

        public void AddOrderExternalData(string key, string value, bool isPublic, INewOrderStub order)
        {
            ((Order)order).ExternalData[key] = value;
        }

        public IOrder Get(INewOrderStub order)
        {
            return (Order)order;
        }
    }

    public class Front : IOperationService, INotificationService, IPluginIntegrationService
    {
        private readonly Terminal hostTerminal = new Terminal();
        private readonly Subject<(IReceiptPrinter printer, IViewManager vm)> opening = new Subject<(IReceiptPrinter printer, IViewManager vm)>();
        private readonly Subject<(IReceiptPrinter printer, IViewManager vm)> closing = new Subject<(IReceiptPrinter printer, IViewManager vm)>();

        public List<Product> Products { get; set; } = new List<Product>();

        public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();

        public List<Table> Tables { get; set; } = new List<Table>();

        public List<OrderType> OrderTypes { get; set; } = new List<OrderType>();

        public List<User> Users { get; set; } = new List<User>();

        /// <summary>
        /// Guarded by locking the list itself, since workers and the command loop both reach it.
        /// </summary>
        public List<Order> Orders { get; } = new List<Order>();

        public List<(string Caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> Callback)> Buttons { get; } = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();

        /// <summary>
        /// External operations by name, taking and answering the text the host passes.
        /// </summary>
        public Dictionary<string, Func<object, object>> ExternalOperations { get; } = new Dictionary<string, Func<object, object>>();

        public bool SessionOpen { get; set; } = true;

        public string DataStorageDirectoryPath { get; set; }

        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening => opening;

        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing => closing;

        public void OpenSession(IViewManager view)
        {
            SessionOpen = true;
            // The printer is always null in this stub, whereas the iiko front hands session
            // handlers a receipt printer along with the view.
            opening.OnNext((null, view));
        }

        public void CloseSession(IViewManager view)
        {
            SessionOpen = false;
            closing.OnNext((null, view));
        }

        public string GetDataStorageDirectoryPath()
        {
            return DataStorageDirectoryPath;
        }

        public bool IsAllCafeSessionsOpen()
        {
            return SessionOpen;
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            return Users.FirstOrDefault(u => u.Pin == pin);
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            Buttons.Add(button);
            return Disposable.Create(() => Buttons.Remove(button));
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string pluginName, string operationName, Func<(TRequest Data, TResponse Result, int State, Guid ObjKey), TResponse> handler)
        {
            // Operations are keyed by operation name alone here, so pluginName is ignored and a
            // later registration under the same name replaces the earlier one, whereas the iiko
            // front tells operations apart by plug-in and name; each call here gets a default
            // result, state 0 and a new object key.
            ExternalOperations[operationName] = data => handler(((TRequest)data, default(TResponse), 0, Guid.NewGuid()));
            return Disposable.Create(() => ExternalOperations.Remove(operationName));
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string pluginName, string operationName, TRequest request, ITerminal terminal)
        {
            // Every call fails in this stub, since it knows only the host terminal; the iiko front
            // passes the request to the named plug-in's operation on the given terminal.
            throw new NotSupportedException("This front has no other terminal");
        }

        public IEnumerable<ITerminal> GetTerminals()
        {
            return new[] { hostTerminal };
        }

        public ITerminal GetHostTerminal()
        {
            return hostTerminal;
        }

        public IEnumerable<IPaymentType> GetPaymentTypes()
        {
            return PaymentTypes;
        }

        public IEnumerable<IProduct> GetAllProducts()
        {
            return Products;
        }

        public IEnumerable<ITable> GetTables()
        {
            return Tables;
        }

        public IEnumerable<IOrderType> GetOrderTypes()
        {
            return OrderTypes;
        }

        public IEnumerable<IOrder> GetOrders(bool includeDeleted, bool includeClosed)
        {
            lock (Orders)
            {
                return Orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed)).ToList();
            }
        }

        public IOrder GetOrderById(Guid orderId)
        {
            lock (Orders)
            {
                return Orders.FirstOrDefault(o => o.Id == orderId) ?? throw new KeyNotFoundException($"Order {orderId} not found");
            }
        }

        public IEditSession CreateEditSession()
        {
            return new EditSession();
        }

        public IEditResult SubmitChanges(IEditSession session, ICredentials credentials)
        {
            var editSession = (EditSession)session;
            lock (Orders)
            {
                foreach (var order in editSession.NewOrders)
                {
                    order.Number = Orders.Count + 1;
                    Orders.Add(order);
                }
            }

            return editSession;
        }

        public void AddPaymentItem(decimal sum, CardPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            lock (Orders)
            {
                ((Order)order).Payments.Add((paymentType, sum, additionalData?.CardNumber));
            }
        }

        /// <summary>
        /// Closes the order once its payments cover its sum.
        /// </summary>
        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials)
        {
            lock (Orders)
            {
                var paid = (Order)order;
                if (paid.Payments.Sum(p => p.Sum) < paid.ResultSum)
                {
                    throw new PaymentActionFailedException($"Order #{paid.Number} is not fully paid");
                }

                paid.Status = OrderStatus.Closed;
            }
        }

        public void DeleteOrder(IOrder order, ICredentials credentials)
        {
            lock (Orders)
            {
                ((Order)order).Status = OrderStatus.Deleted;
            }
        }
    }
}
