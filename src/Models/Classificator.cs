/*
 * Name and inn pair. hold_booking answers with one of these.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class Classificator
    {
        public string name { get; set; }
        public string inn { get; set; }
    }
}
