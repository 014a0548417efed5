using System.Collections.Generic;

namespace Brarovo.Front.Api.TallaRel.Models
{
    /// <summary>
    /// The loyalty customer. The same class carries the booking status (booking_id, paid) that
    /// update_booking_status sends.
    /// </summary>
    public class ClientResponse
    {
        public string id { get; set; }
        public string name { get; set; }
        public string surname { get; set; }
        public string phone { get; set; }
        public string birthday { get; set; }
        public List<WalletBalance> walletBalances { get; set; }
        public string booking_id { get; set; }
        public bool paid { get; set; }
    }
}
