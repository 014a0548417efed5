/*
 * A loyalty client's name, phone and birthday, with birthday kept as an untyped object.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class LoyaltyClientData
    {
        public string name { get; set; }
        public string phone { get; set; }
        public object birthday { get; set; }
    }
}
