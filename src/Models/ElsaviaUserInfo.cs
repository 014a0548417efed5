/*
 * Holds a user's identifiers, name, role, page title and page description as plain strings,
 * without logic.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class ElsaviaUserInfo
    {
        public string extId { get; set; }
        public string msisdn { get; set; }
        public string name { get; set; }
        public string pageTitle { get; set; }
        public string pageDescription { get; set; }
        public string role { get; set; }
    }
}
