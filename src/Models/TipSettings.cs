/*
 * Tip settings with two sets of restaurant id, secret key and checksum, plus a list of users to
 * exclude.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.TallaRel.Models
{
    public class TipSettings
    {
        public string restaurant_id { get; set; }
        public string secret_key { get; set; }
        public string checksum { get; set; }
        public string restaurant_id2 { get; set; }
        public string secret_key2 { get; set; }
        public string checksum2 { get; set; }
        /// <summary>
        /// Starts empty rather than null when not assigned.
        /// </summary>
        public List<User> exclude_users { get; set; } = new List<User>();
    }
}
