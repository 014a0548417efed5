/*
 * Hides five Request members with new ones so that data can be any object, and adds error_code.
 * Code holding it through a Request reference uses the base members.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class Response : Request
    {
        public new string method { get; set; }
        public new string id { get; set; }
        public new object data { get; set; }
        public new bool success { get; set; }
        public new string description { get; set; }
        public string error_code { get; set; }
    }
}
