using System;

namespace Brarovo.Front.Api.TallaRel.Models
{
    /// <summary>
    /// A requested order line: the item id and how much of it.
    /// </summary>
    public class CreateItem
    {
        public Guid id { get; set; }
        public decimal quantity { get; set; }
    }
}
