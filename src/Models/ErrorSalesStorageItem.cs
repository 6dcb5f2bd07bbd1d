using System;
using Newtonsoft.Json;

namespace Resto.Front.Api.ZennoRa.Models
{
    /// <summary>
    /// One stored sale with its handling stage. OrderId is nullable.
    /// </summary>
    public class ErrorSalesStorageItem: IStorageItem
    {
        [JsonProperty("orderId")]
        public Guid? OrderId { get; set; }

        [JsonProperty("sale")]
        public TewoSale Sale { get; set; }

        [JsonProperty("stage")]
        public SaleHandleStage Stage { get; set; }
    }
}
