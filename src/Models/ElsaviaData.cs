/*
 * Holds an id, inn and name as plain strings with no logic.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class ElsaviaData
    {
        public string id { get; set; }
        public string inn { get; set; }
        public string name { get; set; }
    }
}
