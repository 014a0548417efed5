using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.TallaRel.Models
{
    /// <summary>
    /// Внешнии данные
    /// </summary>
    public class ExternalData
    {
        /// <summary>
        /// Идентификатор основного заказа (счета)
        /// </summary>
        public Guid MainOrderId { get; set; }

        /// <summary>
        /// Разделен по фискальным регистраторам
        /// </summary>
        public bool SplitByCashRegisters { get; set; }

        /// <summary>
        /// Список идентификаторов заказов, которые разделены по фискальным регистраторам
        /// </summary>
        public List<Guid> SplittedOrdersIds { get; set; } = new List<Guid>();

        /// <summary>
        /// Список идентификаторов дочерних заказов, которые разделены по фискальным регистраторам
        /// </summary>
        public List<Guid> ChildOrders { get; set; } = new List<Guid>();
    }
}
