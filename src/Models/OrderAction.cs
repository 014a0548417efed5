/*
 * An action on one order at one table: whether it is deleted or closed, plus a DeleteOldTables
 * flag.
 */
using System;

namespace Brarovo.Front.Api.TallaRel.Models
{
    public class OrderAction
    {
        public Guid OrderId { get; set; }
        public Guid TableId { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsClosed { get; set; }
        public bool DeleteOldTables { get; set; }
    }
}
