using System;
using Microsoft.Win32;

namespace Torritix.Asimov.FrameworkCore.Storage
{
    /// <summary>
    /// Reads and writes registry values by one path: hive, key and value name, as in
    /// HKLM\Software\Key\ValueName. HKLM is the hive these paths name.
    /// </summary>
    public static class Registry
    {
        public static object GetValue(string path)
        {
            return GetValue(path, null);
        }

        /// <summary>
        /// Returns defaultValue when the key or the value is missing.
        /// </summary>
        public static object GetValue(string path, object defaultValue)
        {
            string subKey;
            string valueName = SplitPath(path, out subKey);
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey))
            {
                return null == key ? defaultValue : key.GetValue(valueName, defaultValue);
            }
        }

        /// <summary>
        /// Writes the value, creating its key when it is missing.
        /// </summary>
        public static void SetValue(string path, object value, RegistryValueKind valueKind)
        {
            string subKey;
            string valueName = SplitPath(path, out subKey);
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKey))
            {
                key.SetValue(valueName, value, valueKind);
            }
        }

        /// <summary>
        /// Deleting a value or key that is missing is no error.
        /// </summary>
        public static void DeleteValue(string path)
        {
            string subKey;
            string valueName = SplitPath(path, out subKey);
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey, true))
            {
                if (null != key)
                {
                    key.DeleteValue(valueName, false);
                }
            }
        }

        /// <summary>
        /// Returns the value name of the path, and the key under the hive in subKey.
        /// </summary>
        private static string SplitPath(string path, out string subKey)
        {
            int hiveEnd = path.IndexOf('\\');
            int keyEnd = path.LastIndexOf('\\');
            if (hiveEnd < 0 || !"HKLM".Equals(path.Substring(0, hiveEnd), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The path does not start with the HKLM hive: " + path, "path");
            }
            subKey = path.Substring(hiveEnd + 1, Math.Max(keyEnd - hiveEnd - 1, 0));
            return path.Substring(keyEnd + 1);
        }
    }
}
