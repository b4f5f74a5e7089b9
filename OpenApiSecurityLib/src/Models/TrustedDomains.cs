namespace OpenApiSecurityLib.Models
{
    /// <summary>
    /// Holder, read from the certificate section, for one base URL, which is stored without validation.
    /// </summary>
    public class TrustedDomains
    {
        public string BaseURL { get; set; }
    }
}
