using Newtonsoft.Json;

namespace Resto.Front.Api.ZennoRa.Models
{
    /// <summary>
    /// Reply envelope with a success flag, a description text and, under "data", an array of sales.
    /// </summary>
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
}
