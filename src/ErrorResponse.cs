/// <summary>
/// Carries an error flag and message as two settable properties.
/// </summary>
class ErrorResponse
{
    public bool error { get; set; }
    public string error_message { get; set; }
}
