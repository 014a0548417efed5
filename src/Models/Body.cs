using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.TallaRel.Models
{
    /// <summary>
    /// The data of a service request. Each method reads only its own fields; the others stay at their
    /// defaults.
    /// </summary>
    public class Body
    {
        public Guid? order_id { get; set; }
        public Guid? table_id { get; set; }
        public decimal sum { get; set; }
        public decimal bonus_to_apply { get; set; }
        public List<CreateItem> items { get; set; }
        public string email { get; set; }
        public string type { get; set; }
        public string identifier { get; set; }
        public string text { get; set; }
        public DateTime? timestamp { get; set; }
        public Config config { get; set; }
    }
}
