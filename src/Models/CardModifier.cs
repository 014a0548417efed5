/*
 * Property holder with no logic: product id, optional group id, amount, price and id.
 */
using System;

namespace Brarovo.Front.Api.TallaRel.Models
{
    public class CardModifier
    {
        public Guid productId { get; set; }
        public decimal amount { get; set; }
        public Guid? productGroupId { get; set; }
        public decimal price { get; set; }
        public Guid id { get; set; }
    }
}
