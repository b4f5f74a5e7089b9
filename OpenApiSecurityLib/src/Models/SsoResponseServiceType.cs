/*
 * Values for the service named in the Application-State meta tag. None covers missing content or
 * no match.
 */
namespace OpenApiSecurityLib.Models
{
    public enum SsoResponseServiceType
    {
        None,
        Idp,
        Ls,
        Sp
    }
}
