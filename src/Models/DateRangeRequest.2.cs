using System;
using System.Linq;
using Newtonsoft.Json;

namespace Resto.Front.Api.ZennoRa.Models
{
    /// <summary>
    /// Optional date bounds serialized as "from" and "to". Either may be null.
    /// </summary>
    public class DateRangeRequest
    {
        [JsonProperty("from")]
        public DateTime? From { get; set; }
        [JsonProperty("to")]
        public DateTime? To { get; set; }
    }
}
