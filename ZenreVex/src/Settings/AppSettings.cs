using OpenApiSecurityLib.Models;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml;

namespace Settings
{
    /// <summary>
    /// The environments of the drop-down; each has its own embedded configuration file.
    /// </summary>
    public enum RenmebexEnvironment
    {
        PROD,
        Playground,
        Sim,
        Sim24,
        Live,
        Live24,
        DTE
    }

    /// <summary>
    /// The application's settings in the active configuration file (see AppConfig.Change) and the
    /// environment it was loaded for.
    /// </summary>
    public static class AppSettings
    {
        public static string Environment { get; private set; }

        public static void SetEnvironment(string env)
        {
            Environment = env;
        }

        public static string ApplicationKey => ConfigurationManager.AppSettings["ApplicationKey"];

        public static string ApplicationSecret => ConfigurationManager.AppSettings["ApplicationSecret"];

        public static CertificateSection CertificateSection => (CertificateSection)ConfigurationManager.GetSection("certificateSection");
    }

    /// <summary>
    /// The domains whose certificates are pinned and the public key hashes they may present:
    /// &lt;certificateSection validationRequired="true"&gt;&lt;domainsToTrust&gt;&lt;add baseURL=".."/&gt;..
    /// &lt;keysToTrust&gt;&lt;add publicKeyHash=".."/&gt;..
    /// </summary>
    public class CertificateSection : IConfigurationSectionHandler
    {
        public bool ValidationRequired { get; private set; }
        public IEnumerable<TrustedDomains> DomainsToTrust { get; private set; }
        public IEnumerable<TrustedKeys> KeysToTrust { get; private set; }

        public object Create(object parent, object configContext, XmlNode section)
        {
            return new CertificateSection
            {
                ValidationRequired = bool.Parse(section.Attributes?["validationRequired"]?.Value ?? "false"),
                DomainsToTrust = section.SelectNodes("domainsToTrust/add").Cast<XmlNode>()
                    .Select(n => new TrustedDomains { BaseURL = n.Attributes["baseURL"].Value }).ToList(),
                KeysToTrust = section.SelectNodes("keysToTrust/add").Cast<XmlNode>()
                    .Select(n => new TrustedKeys { PublicKeyHash = n.Attributes["publicKeyHash"].Value }).ToList()
            };
        }
    }
}
