/*
 * Supplies DTE environment URLs by taking each URL template from the base ConfigSettings and
 * filling its {0} placeholder with an environment id. The id comes from the ForceToUseDTEEnvName
 * app setting when that is set. Otherwise it comes from the injected topology service, which is
 * asked again each time any URL property is read.
 */
using OpenApiClientLib;
using OpenApiClientLib.ServiceProxy;
using OpenApiClientLib.DTO;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ZenreVex.Services
{
    /// <summary>
    /// Configuration settings for a DTE environment.
    ///  </summary>
    public class DteConfigSettings : ConfigSettings, IConfigSetting
    {
        /// <summary>
        /// Used only when the app.config override is absent or empty.
        /// </summary>
        private readonly ITopologyService _topologyService;

        /// <summary>
        /// Contrustor
        /// </summary>
        public DteConfigSettings(ITopologyService topologyService)
        {
            _topologyService = topologyService;
        }

        [SuppressMessage("Microsoft.Performance", "CA1822")]
        private TopologyEnvironment TopologyEnvironment
        {
            // Evaluated afresh on every read, so each URL property makes its own lookup and
            // nothing is cached between reads.
            get
            {
                //Override for DTE environment via app.config
                var dteEnv = ConfigurationManager.AppSettings["ForceToUseDTEEnvName"] ?? string.Empty;
                // The null-coalescing turns a missing setting into an empty string, so a missing
                // or an empty setting both fall through to the topology service.
                if (string.IsNullOrEmpty(dteEnv))
                {
                    // .Result blocks the calling thread until the task completes, and a faulted
                    // task surfaces here as an AggregateException.
                    return _topologyService.GetOpenApiActiveDteEnvironment(TopologyEndpointUrl).Result;
                }
                else
                {
                    // The URL properties read only EnvId from this object, so a setting value X
                    // puts X in place of {0} in every template.
                    return new TopologyEnvironment() { Department = "OPENAPI", EnvId = dteEnv, IsActiveDte = true };
                }
            }
        }

        /// <summary>
        /// Gets the Log Out Url.
        /// </summary>
        public override string LogOutUrl => string.Format(CultureInfo.InvariantCulture, base.LogOutUrl, TopologyEnvironment.EnvId);

        /// <summary>
        /// Gets the ApplicationUrl.
        /// </summary>
        public override string ApplicationUrl => string.Format(CultureInfo.InvariantCulture, base.ApplicationUrl, TopologyEnvironment.EnvId);

        /// <summary>
        /// Gets the AuthorizationServerUrl.
        /// </summary>
        public override string AuthorizationServerUrl => string.Format(CultureInfo.InvariantCulture, base.AuthorizationServerUrl, TopologyEnvironment.EnvId);

        /// <summary>
        /// Gets the SsoIdentityProviderUrl.
        /// </summary>
        public override string SsoIdentityProviderUrl => string.Format(CultureInfo.InvariantCulture, base.SsoIdentityProviderUrl, TopologyEnvironment.EnvId);

        /// <summary>
        /// Gets the HostUrl.
        /// </summary>
        public override string HostUrl => string.Format(CultureInfo.InvariantCulture, base.HostUrl, TopologyEnvironment.EnvId);

        /// <summary>
        /// Gets the StreamingIsAliveUri.
        /// </summary>
        public override string StreamingIsAliveUri => string.Format(CultureInfo.InvariantCulture, base.StreamingIsAliveUri, TopologyEnvironment.EnvId);
    }
}
