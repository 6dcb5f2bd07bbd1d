using System;

namespace Resto.Front.Api.ZennoRa.Models
{
    /// <summary>
    /// One drink sale from the telemetry export. Property names are the JSON keys, so renaming one
    /// breaks deserialization unless a JsonProperty is added.
    /// </summary>
    public class TewoSale
    {
        public int id { get; set; }
        public int machine_id { get; set; }
        public int drink_id { get; set; }
        public string stock_id { get; set; }
        public string code_ext { get; set; }
        public int quantity { get; set; }
        public double value { get; set; }
        public DateTime date { get; set; }
        public string payment_type { get; set; }
        public DateTime slip_timestamp { get; set; }
        public string check_number { get; set; }
        public string terminal { get; set; }
        public string merchant { get; set; }
        public string link_num { get; set; }
        public string card_num { get; set; }
        public string card_type { get; set; }
        public string operation_id { get; set; }
        public int slip_sum { get; set; }
        public int comission { get; set; }
        /// <summary>
        /// Typed object, so it holds whatever JSON value arrives.
        /// </summary>
        public object sale_point_client_code { get; set; }
        public string cashbox { get; set; }
        public string processing_type { get; set; }
        public string payment_type_name { get; set; }
    }
}
