/*
 * Reads the registry for store discovery: subkeys as hive plus full path, a key's string values,
 * and single values with a fallback. A missing key gives an empty list or dictionary instead of
 * throwing.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace SSOnChecker
{
    public class RegistryReader : IRegistryReader
    {
        public List<RegistryPair> ReadSubkeys(RegistryKey hive, string key)
        {
            var subKey = hive.OpenSubKey(key);
            if (subKey == null)
            {
                return new List<RegistryPair>();
            }
            var result = new List<RegistryPair>();
            foreach (var item in subKey.GetSubKeyNames())
            {
                // Builds the full path of each child, e.g. Software\X\Sites plus Store1 gives
                // Software\X\Sites\Store1.
                result.Add(new RegistryPair(hive, key + @"\" + item));
            }
            subKey.Close();
            return result;
        }

        public Dictionary<string, string> ReadAllValues(RegistryKey hive, string key)
        {
            var subKey = hive.OpenSubKey(key);
            if (subKey == null)
            {
                return new Dictionary<string, string>();
            }
            string[] valueNames = subKey.GetValueNames();
            var result = new Dictionary<string, string>();
            foreach (string valueName in valueNames)
            {
                // Values that are not strings, such as DWORD or multi-string, are stored as null
                // but keep their name.
                var value = subKey.GetValue(valueName) as string;
                result[valueName] = value;
            }
            subKey.Close();
            return result;
        }

        public T GetValueOrDefault<T>(string key, string valueName, T defaultValue)
        {
            // The key must be a full path that begins with a hive name. The cast throws
            // InvalidCastException if the stored type is not T.
            return (T)(Microsoft.Win32.Registry.GetValue(key, valueName, defaultValue) ?? defaultValue); // null when the key does not exist
        }

        public string GetValueOrEmptyString(string key, string valueName)
        {
            return (Microsoft.Win32.Registry.GetValue(key, valueName, "") as string) ?? "";
        }

        public bool ReadPolicy(string key, string valueName, bool defaultValue)
        {
            // Reads through Dependencies.Registry, so a replaced reader is used. The lowercase
            // comparison makes TRUE count as true, and any other text, including empty, gives
            // defaultValue.
            string rawValue = Dependencies.Registry.GetValueOrEmptyString(key, valueName).ToLowerInvariant();
            if (rawValue == "true")
            {
                return true;
            }
            else if (rawValue == "false")
            {
                return false;
            }
            return defaultValue; // Base on policy setting
        }
    }
}
