using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.TallaRel.Models
{
    /// <summary>
    /// An order line as the loyalty calculation reads it. modifiers is null when there are none.
    /// </summary>
    public class CardItem
    {
        public Guid productId { get; set; }
        public decimal price { get; set; }
        public string type { get; set; }
        public decimal amount { get; set; }
        public Guid id { get; set; }
        public List<CardModifier> modifiers { get; set; }
    }
}
