/*
 * Ordered sale-handling stages; Paid is an alias of PaymentAdded, value 2.
 */
namespace Resto.Front.Api.ZennoRa.Enums
{
    public enum SaleHandleStage
    {
        Default = 0,

        OrderCreated = 1,

        PaymentAdded = 2,

        Paid = PaymentAdded
    }
}
