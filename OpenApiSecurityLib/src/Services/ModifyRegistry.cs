using Microsoft.Win32;

namespace OpenApiSecurityLib.Services
{
    /// <summary>
    /// Reads and writes the browser emulation version that the current user's Internet Explorer
    /// feature control gives a program, e.g. 9001 for "Excel.exe".
    /// </summary>
    public class ModifyRegistry
    {
        private const string BrowserEmulationKey = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

        public string Read(string programName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(BrowserEmulationKey))
            {
                return key?.GetValue(programName)?.ToString();
            }
        }

        public void Write(string programName, int version)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(BrowserEmulationKey))
            {
                key.SetValue(programName, version, RegistryValueKind.DWord);
            }
        }
    }
}
