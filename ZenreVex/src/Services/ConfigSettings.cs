/*
 * Declares the environment-settings contract and implements it with plain appSettings lookups that
 * are read again on every access. Only GetEnvironment comes from elsewhere, the Settings
 * namespace's AppSettings.
 */
using Settings;
using System.Configuration;

namespace ZenreVex
{
    /// <summary>
    /// The URLs of the chosen environment.
    /// </summary>
    public interface IConfigSetting
    {
        string GetEnvironment();
        string Version { get; }
        string LogOutUrl { get; }
        string ApplicationUrl { get; }
        string AuthorizationServerUrl { get; }
        string SsoIdentityProviderUrl { get; }
        string HostUrl { get; }
        string StreamingIsAliveUri { get; }
        string StreamingCloudConnectUri { get; }
        string StreamingCloudAuthorizeUri { get; }
    }
}

namespace ZenreVex.Services
{
    /// <summary>
    /// Reads the environment's URLs from the active configuration file's appSettings, each under
    /// its property's name.
    /// </summary>
    public class ConfigSettings : IConfigSetting
    {
        public string GetEnvironment() => AppSettings.Environment;
        /// <summary>
        /// Read from the lowercase key "version", unlike the others, and not virtual, so a subclass
        /// cannot replace it.
        /// </summary>
        public string Version => ConfigurationManager.AppSettings["version"];
        /// <summary>
        /// The URL properties are virtual so a subclass can supply other values; a missing key
        /// gives null.
        /// </summary>
        public virtual string LogOutUrl => ConfigurationManager.AppSettings["LogOutUrl"];
        public virtual string ApplicationUrl => ConfigurationManager.AppSettings["ApplicationUrl"];
        public virtual string AuthorizationServerUrl => ConfigurationManager.AppSettings["AuthorizationServerUrl"];
        public virtual string SsoIdentityProviderUrl => ConfigurationManager.AppSettings["SsoIdentityProviderUrl"];
        public virtual string HostUrl => ConfigurationManager.AppSettings["HostUrl"];
        public virtual string StreamingIsAliveUri => ConfigurationManager.AppSettings["StreamingIsAliveUri"];
        public virtual string StreamingCloudConnectUri => ConfigurationManager.AppSettings["StreamingCloudConnectUri"];
        public virtual string StreamingCloudAuthorizeUri => ConfigurationManager.AppSettings["StreamingCloudAuthorizeUri"];
        /// <summary>
        /// Not part of IConfigSetting, so callers holding only the interface cannot reach it.
        /// </summary>
        public string TopologyEndpointUrl => ConfigurationManager.AppSettings["TopologyEndpointUrl"];
    }
}
