/*
 * Reply envelope with a boolean success flag, a description and data holding two integer counters.
 */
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

    public class HandleSalesExtOperationResponseData
    {
        /// <summary>
        /// An int here, unlike the boolean Success on the envelope, although both use the JSON key
        /// success.
        /// </summary>
        [JsonProperty("success")]
        public int Success { get; set; }

        [JsonProperty("errors")]
        public int Errors { get; set; }
    }
}
