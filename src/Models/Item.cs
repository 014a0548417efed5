/*
 * Describes one order line: identity, name, VAT, prices, discount, quantity, result sum, guest
 * name and modifiers. Nothing here is computed or checked.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.TallaRel.Models
{
    public class Item
    {
        public string id { get; set; }
        public string name { get; set; }
        public decimal vat { get; set; }
        public decimal result_sum { get; set; }
        public string description { get; set; }
        public decimal quantity { get; set; }
        public decimal base_price { get; set; }
        public string thumb { get; set; }
        public decimal discount { get; set; }
        public decimal price { get; set; }
        public string inn { get; set; }
        public string guest_name { get; set; }
        /// <summary>
        /// Starts empty rather than null when not assigned.
        /// </summary>
        public List<Modifier> modifiers { get; set; } = new List<Modifier>();
    }
}
