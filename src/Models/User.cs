/*
 * Identifies a user by GUID only, as used in TipSettings.exclude_users.
 */
using System;

namespace Brarovo.Front.Api.TallaRel.Models
{
    public class User
    {
        public Guid id { get; set; }
    }
}
