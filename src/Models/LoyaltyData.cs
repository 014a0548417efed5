/*
 * Groups a loyalty balance, client data and a discount string.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class LoyaltyData
    {
        public LoyaltyBalanceData balance { get; set; }
        public LoyaltyClientData client { get; set; }
        public string discount { get; set; }
    }
}
