using System.Collections.Generic;

namespace Brarovo.Front.Api.TallaRel.Models
{
    /// <summary>
    /// The loyalty calculation of an order: for each way to pay, the wallets and how much of each may be
    /// spent.
    /// </summary>
    public class CalculateResponse
    {
        public List<AvailablePayment> availablePayments { get; set; }
    }

    public class AvailablePayment
    {
        public List<WalletInfo> walletInfos { get; set; }
    }
}
