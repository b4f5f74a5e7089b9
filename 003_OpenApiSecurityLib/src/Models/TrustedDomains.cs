namespace OpenApiSecurityLib.Models
{
    /// <summary>
    /// Internal holder for one base URL, which is stored without validation.
    /// </summary>
    class TrustedDomains
    {
        public string BaseUrl { get; set; }
    }
}
