namespace OpenApiSecurityLib.Models
{
    /// <summary>
    /// Values for the page state in the Application-State meta tag. None is used only when the
    /// content is missing.
    /// </summary>
    public enum SsoResponseState
    {
        None,
        Ok,
        Error,
        Token
    }
}
