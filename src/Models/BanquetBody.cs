using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.TallaRel.Models
{
    /// <summary>
    /// The data of hold_booking and confirm_prepayment. date is the day, time the time of day and duration
    /// the length in minutes.
    /// </summary>
    public class BanquetBody
    {
        public string inn { get; set; }
        public string phone { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string bonus_card { get; set; }
        public DateTime date { get; set; }
        public TimeSpan time { get; set; }
        public int duration { get; set; }
        public List<Guid> table_id_list { get; set; }
        public string event_type { get; set; }
        public string comment { get; set; }
        public int guest_count { get; set; }
        public Guid booking_id { get; set; }
        public decimal prepayment_amount { get; set; }
        public string email { get; set; }
        public bool? internet_payment { get; set; }
    }
}
