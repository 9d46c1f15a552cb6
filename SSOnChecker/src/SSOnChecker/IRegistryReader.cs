/*
 * Abstracts registry reads so checks can query values, policies and subkeys. The plugin's checks
 * call GetValueOrEmptyString and ReadPolicy with full key paths that start with the hive name.
 */
using Microsoft.Win32;
using System.Collections.Generic;

namespace SSOnChecker
{
    public interface IRegistryReader
    {
        
        List<RegistryPair> ReadSubkeys(RegistryKey hive, string key);
        Dictionary<string, string> ReadAllValues(RegistryKey hive, string key);
        T GetValueOrDefault<T>(string key, string valueName, T defaultValue);
        bool ReadPolicy(string key, string valueName, bool defaultValue);
        string GetValueOrEmptyString(string key, string valueName);
    }

}
