using System;
using System.Collections.Generic;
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

    /// <summary>After each test, deletes the top keys that the test or the code it ran made.</summary>
    public abstract class RegistryTest : IDisposable
    {
        private static readonly string[] CurrentUserRoots = { @"Software\Obrotro", @"Software\ObrotroTests", @"Software\ObrotroEnvInfoTests" };
        private static readonly string[] LocalMachineRoots = { @"Software\Obrotro", @"Software\Wow6432Node", @"Software\Policies", @"Software\Microsoft", "SYSTEM" };
        private readonly List<KeyValuePair<RegistryKey, string>> made = new List<KeyValuePair<RegistryKey, string>>();

        protected RegistryTest()
        {
            Note(Registry.CurrentUser, CurrentUserRoots);
            Note(Registry.LocalMachine, LocalMachineRoots);
        }

        private void Note(RegistryKey hive, string[] roots)
        {
            foreach (string root in roots)
            {
                using (RegistryKey key = hive.OpenSubKey(root))
                {
                    if (key == null)
                        made.Add(new KeyValuePair<RegistryKey, string>(hive, root));
                }
            }
        }

        public virtual void Dispose()
        {
            foreach (var key in made)
                Reg.Delete(key.Key, key.Value);
        }
    }
}
