using Microsoft.Win32;
using Xunit;

// Tests share the registry and the parts' statics: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Writes registry values for a test; the test deletes the keys it names.</summary>
    internal static class Reg
    {
        public static void Set(RegistryKey hive, string path, string name, object value, RegistryValueKind kind = RegistryValueKind.Unknown)
        {
            using (RegistryKey key = hive.CreateSubKey(path))
            {
                if (kind == RegistryValueKind.Unknown)
                    key.SetValue(name, value);
                else
                    key.SetValue(name, value, kind);
            }
        }

        public static void Delete(RegistryKey hive, params string[] paths)
        {
            foreach (string path in paths)
            {
                hive.DeleteSubKeyTree(path, false);
            }
        }
    }
}
