/*
 * One sale row from the beverage export, deserialized by GetSales with property names that match
 * the JSON keys.
 */
using System;

namespace Resto.Front.Api.ZennoRa.Models
{

    public class TewoSale
    {
        public int id { get; set; }
        public int machine_id { get; set; }
        public int drink_id { get; set; }
        public string stock_id { get; set; }
        public string code_ext { get; set; }
        public int quantity { get; set; }
        public double value { get; set; }
        /// <summary>
        /// Non-nullable, so a missing date leaves DateTime's default value.
        /// </summary>
        public DateTime date { get; set; }
        public string payment_type { get; set; }
        public DateTime slip_timestamp { get; set; }
        public string check_number { get; set; }
        public string terminal { get; set; }
        public string merchant { get; set; }
        public string link_num { get; set; }
        /// <summary>
        /// card_num is one of the keys masked by TeWo before logging.
        /// </summary>
        public string card_num { get; set; }
        public string card_type { get; set; }
        public string operation_id { get; set; }
        public int slip_sum { get; set; }
        public int comission { get; set; }
        /// <summary>
        /// Declared as object, so it takes whatever JSON value arrives: a primitive, or a JSON
        /// object or array.
        /// </summary>
        public object sale_point_client_code { get; set; }
        public string cashbox { get; set; }
        public string processing_type { get; set; }
        public string payment_type_name { get; set; }
    }
}
