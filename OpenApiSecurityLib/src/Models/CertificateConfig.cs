/*
 * Immutable implementation of the certificate settings: the domains, the public key hashes, and
 * whether validation is required, all fixed by the constructor.
 */
using System.Collections.Generic;

namespace OpenApiSecurityLib.Models
{
    public class CertificateConfig : ICertificateConfig
    {
        /// <summary>
        /// Only the references are stored, with no copy and no null check. A list passed in and
        /// changed later is seen through these properties, and null comes back as null.
        /// </summary>
        private readonly IEnumerable<string> _domains;
        private readonly IEnumerable<string> _keyHashes;
        private readonly bool _isValidationRequired;

        public CertificateConfig(IEnumerable<string> domains, IEnumerable<string> keyHashes,
            bool isValidationRequired)
        {
            _keyHashes = keyHashes;
            _domains = domains;
            _isValidationRequired = isValidationRequired;
        }

        public IEnumerable<string> KeyHashes => _keyHashes;
        

        public bool IsValidationRequired => _isValidationRequired;

        public IEnumerable<string> Domains => _domains;
    }
}
