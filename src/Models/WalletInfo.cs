/*
 * A wallet id with its maximum sum and whether it can hold money.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class WalletInfo
    {
        public string id { get; set; }
        public double maxSum { get; set; }
        public bool canHoldMoney { get; set; }
    }
}
