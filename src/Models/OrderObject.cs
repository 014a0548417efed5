/*
 * An order id paired with whether that order is paid.
 */
using System;

namespace Brarovo.Front.Api.TallaRel.Models
{
    public class OrderObject
    {
        public Guid Id { get; set; }
        public bool IsPaid { get; set; }
    }
}
