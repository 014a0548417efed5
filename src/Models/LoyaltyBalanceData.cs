/*
 * Loyalty balance details: bonus amount, application limit and an SMS confirmation flag.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class LoyaltyBalanceData
    {
        public decimal? bonus { get; set; }
        public double max_to_apply { get; set; }
        public bool sms_confirmation { get; set; }
    }
}
