namespace OpenApiSecurityLib.Models
{
    /// <summary>
    /// Holder, read from the certificate section, for one public key hash, which is stored without validation.
    /// </summary>
    public class TrustedKeys
    {
        public string PublicKeyHash { get; set; }
    }
}
