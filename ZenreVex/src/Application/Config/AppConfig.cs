using System;
using System.Configuration;
using System.Reflection;

namespace ZenreVex.Application.Config
{
    /// <summary>
    /// Switches the process to another configuration file: ConfigurationManager reads the new one
    /// from the next call on.
    /// </summary>
    public static class AppConfig
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

        public static void Change(string path)
        {
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", path);
            var manager = typeof(ConfigurationManager);
            // .NET Framework caches the loaded configuration in these fields; cleared, it loads
            // the file named above.
            manager.GetField("s_initState", Private)?.SetValue(null, 0);
            manager.GetField("s_configSystem", Private)?.SetValue(null, null);
            manager.Assembly.GetType("System.Configuration.ClientConfigPaths")?.GetField("s_current", Private)?.SetValue(null, null);
            // Mono reads the file name from the domain's own setup and caches in configSystem.
            var setup = typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(AppDomain.CurrentDomain) as AppDomainSetup;
            if (setup != null)
            {
                setup.ConfigurationFile = path;
                manager.GetField("configSystem", Private).SetValue(null, Activator.CreateInstance(manager.Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true));
            }
        }
    }
}
