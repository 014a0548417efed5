/*
 * Error flag with its message, properties named in snake_case as written.
 */
using Newtonsoft.Json;

class ErrorResponse
{
    public bool error { set; get; }
    public string error_message { set; get; }
}
