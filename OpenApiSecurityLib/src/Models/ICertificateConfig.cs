/*
 * Read-only contract for the certificate settings that CertificateConfig supplies.
 */
using System.Collections.Generic;

namespace OpenApiSecurityLib.Models
{
    public interface ICertificateConfig
    {
        IEnumerable<string> Domains { get; }
        IEnumerable<string> KeyHashes { get; }
        bool IsValidationRequired { get; }
    }
}
