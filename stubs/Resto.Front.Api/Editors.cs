/*
 * Stand-in for the front host's API: the edit session a plug-in fills with changes, the stubs
 * that stand for entities created in it before they are submitted, the result of a submit, and
 * the operation helpers a plug-in imports from Resto.Front.Api.Extensions.
 */
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Editors.Stubs;
using System;

namespace Resto.Front.Api.Editors.Stubs
{
    public interface INewOrderStub
    {
    }

    public interface INewOrderGuestStub
    {
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>
    /// Collects changes; nothing is applied until IOperationService.SubmitChanges.
    /// </summary>
    public interface IEditSession
    {
        INewOrderStub CreateOrder(ITable table);

        INewOrderGuestStub AddOrderGuest(string name, INewOrderStub order);

        void SetOrderType(IOrderType orderType, INewOrderStub order);

        void ChangeOrderOriginName(string originName, INewOrderStub order);

        void AddOrderProductItem(decimal amount, IProduct product, INewOrderStub order, INewOrderGuestStub guest, IProductSize size, int course, decimal price);

        void AddOrderExternalData(string key, string value, bool isPublic, INewOrderStub order);
    }

    public interface IEditResult
    {
        /// <summary>
        /// The submitted state of an order created in the session.
        /// </summary>
        IOrder Get(INewOrderStub order);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>
        /// Like GetOrderById, but null when the order cannot be had.
        /// </summary>
        public static IOrder TryGetOrderById(this IOperationService operations, Guid orderId)
        {
            try
            {
                return operations.GetOrderById(orderId);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
