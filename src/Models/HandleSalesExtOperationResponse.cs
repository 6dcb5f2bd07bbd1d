using Newtonsoft.Json;

namespace Resto.Front.Api.ZennoRa.Models
{
    public class HandleSalesExtOperationResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("data")]
        public HandleSalesExtOperationResponseData Data { get; set; }
    }

    /// <summary>
    /// Here Success and Errors are counts, unlike the bool Success on the envelope.
    /// </summary>
    public class HandleSalesExtOperationResponseData
    {
        [JsonProperty("success")]
        public int Success { get; set; }
        [JsonProperty("errors")]
        public int Errors { get; set; }
    }
}
