/*
 * Wraps the single token string of a response.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class TokenResponse
    {
        public string token { get; set; }
    }
}
