/*
 * One payment of an order: its type and sum.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class PaymentsInfo
    {
        public string type { get; set; }
        public decimal sum { get; set; }
    }
}
