/*
 * A modifier with the same price, discount, VAT, quantity and result-sum fields as Item, plus a
 * number. Values are stored exactly as given.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class Modifier
    {
        public string id { get; set; }
        public string number { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public decimal quantity { get; set; }
        public decimal vat { get; set; }
        public decimal base_price { get; set; }
        public decimal price { get; set; }
        public decimal discount { get; set; }
        public decimal result_sum { get; set; }
        public string thumb { get; set; }
    }
}
