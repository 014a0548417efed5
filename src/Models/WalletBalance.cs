/*
 * A wallet entry with id, name, an integer type code and a decimal balance.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class WalletBalance
    {
        public string id { get; set; }
        public string name { get; set; }
        public int type { get; set; }
        public decimal balance { get; set; }
    }
}
