namespace OpenApiSecurityLib.Models
{
    /// <summary>
    /// Internal holder for one public key hash, which is stored without validation.
    /// </summary>
    class TrustedKeys
    {
        public string PublicKeyHash { get; set; }
    }
}
