/*
 * Names one registry key by hive and subkey path. Equality needs the same hive reference and an
 * ordinal-equal, case-sensitive path. The hash uses only the path, so the same path under two
 * hives shares a hash without being equal.
 */
using Microsoft.Win32;

namespace SSOnChecker
{
    public class RegistryPair
    {
        public RegistryKey Hive;
        public string Key;

        public RegistryPair() { }

        public RegistryPair(RegistryKey hive, string key)
        {
            this.Hive = hive;
            this.Key = key;
        }

        public override int GetHashCode()
        {
            return (Key ?? "").GetHashCode();
        }

        public override bool Equals(object obj)
        {
            RegistryPair rhs = obj as RegistryPair;
            if (rhs == null)
            {
                return false;
            }

            return Hive == rhs.Hive && Key == rhs.Key;
        }
    }
}
