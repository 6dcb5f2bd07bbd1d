/*
 * Shapes for an error-sales reply (success flag, description and an array of sales), and for a
 * stored record that pairs a sale with its order id and a stage value.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZennoRa.Enums;
using System;

namespace Resto.Front.Api.ZennoRa.Models
{
    public class ErrorSalesExtOperationResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("data")]
        public ErrorSalesExtOperationResponseData Data { get; set; }
    }

    public class ErrorSalesExtOperationResponseData
    {
        [JsonProperty("sales")]
        public TewoSale[] Sales { get; set; }
    }

    /// <summary>
    /// Implements IStorageItem so ListStorage can store, find and sync these records by OrderId; a
    /// record with a null OrderId is stored but never synced.
    /// </summary>
    public class ErrorSalesStorageItem : IStorageItem
    {
        [JsonProperty("orderId")]
        public Guid? OrderId { get; set; }

        [JsonProperty("sale")]
        public TewoSale Sale { get; set; }

        [JsonProperty("stage")]
        public SaleHandleStage Stage { get; set; }
    }
}
