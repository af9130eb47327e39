using Microsoft.Win32;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    /// <summary>
    /// Reads string values under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static class Registry
    {
        /// <summary>
        /// Returns false when the key or the value is absent, or when the machine has no registry.
        /// </summary>
        public static bool TryGetKeyValue(string keyPath, string valueName, out string value)
        {
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine?.OpenSubKey(keyPath))
            {
                value = key?.GetValue(valueName) as string;
            }
            return value != null;
        }
    }
}
