// Stand-in for the Dazzle host's registry wrapper (namespaces Dazzle.BaseClassLibrary.Registry and Dazzle.Install)
// over Microsoft.Win32.RegistryKey.
using Microsoft.Win32;

namespace Dazzle.BaseClassLibrary.Registry
{
    public interface IRegistryKey
    {
        void Close();
        object GetValue(string name);
        void SetValue(string name, object value);
        IRegistryKey OpenSubKey(string name);
        IRegistryKey OpenSubKey(string name, bool writable);
        IRegistryKey CreateSubKey(string name);
        string[] GetSubKeyNames();
    }

    public class RegistryKeyWrapper : IRegistryKey
    {
        private readonly RegistryKey key;

        public RegistryKeyWrapper(RegistryKey key)
        {
            this.key = key;
        }

        private static IRegistryKey Wrap(RegistryKey key)
        {
            return key == null ? null : new RegistryKeyWrapper(key);
        }

        public void Close() { key.Close(); }
        public object GetValue(string name) { return key.GetValue(name); }
        public void SetValue(string name, object value) { key.SetValue(name, value); }
        public IRegistryKey OpenSubKey(string name) { return Wrap(key.OpenSubKey(name)); }
        public IRegistryKey OpenSubKey(string name, bool writable) { return Wrap(key.OpenSubKey(name, writable)); }
        public IRegistryKey CreateSubKey(string name) { return Wrap(key.CreateSubKey(name)); }
        public string[] GetSubKeyNames() { return key.GetSubKeyNames(); }
    }
}

namespace Dazzle.Install
{
    using Dazzle.BaseClassLibrary.Registry;

    public static class Env
    {
        public static class Registry
        {
            public static readonly IRegistryKey LocalMachine = new RegistryKeyWrapper(Microsoft.Win32.Registry.LocalMachine);
            public static readonly IRegistryKey CurrentUser = new RegistryKeyWrapper(Microsoft.Win32.Registry.CurrentUser);
        }
    }
}
