/*
 * JSON body with optional from and to timestamps, either of which may be null or absent.
 */
using Newtonsoft.Json;
using System;

namespace Resto.Front.Api.ZennoRa.Models
{
    public class DateRangeRequest
    {
        [JsonProperty("from")]
        public DateTime? From { get; set; }

        [JsonProperty("to")]
        public DateTime? To { get; set; }
    }
}
