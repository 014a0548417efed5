/*
 * Holds an error flag and its message, both publicly settable.
 */
namespace Brarovo.Front.Api.TallaRel
{
    class ErrorResponse
    {
        public bool error { get; set; }

        public string error_message { get; set; }
    }
}
