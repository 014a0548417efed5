/*
 * A correlation id together with a list of organizations.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.TallaRel.Models
{
    public class OrganizationResponse
    {
        public string correlationId { get; set; }
        public List<Organization> organizations { get; set; }
    }
}
