/*
 * An organization entry with response type, id, name and code as plain strings.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class Organization
    {
        public string responseType { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public string code { get; set; }
    }
}
