/*
 * Builds TestProvider instances from registry keys and registers each one with the static Test
 * registry under its ID. Load reuses a key whose "type" value is the string "TEST", and Create
 * writes such a subkey for a new name. Both paths store the global state on Test before
 * constructing the provider. The only accepted config URL is "test:".
 */
using System;
using Microsoft.Win32;
using Dazzle;
using Dazzle.DB;
using Dazzle.Model;

namespace DummyProvider
{
    public class TestProviderFactory : IProviderFactory
    {
        public const string PROVIDER_TYPE = "TEST";
        /// <summary>
        /// This is the only instance, because the constructor is private.
        /// </summary>
        public static TestProviderFactory Static = new TestProviderFactory();

        private TestProviderFactory() { }

        public IProvider Load(IGlobalState mstate, RegistryKey key)
        {
            object type = key.GetValue("type", null);

            // Keys with a missing, non-string or different "type" value return null.
            if (type != null && type is string && ((string)type) == PROVIDER_TYPE)
            {
                string storeName = key.Name;
                int index = storeName.LastIndexOf('\\');
                // The provider ID is the key's last path segment, so "...\Stores\Abc" gives "Abc".
                // With no backslash, an index of -1 keeps the whole name.
                storeName = storeName.Substring(index + 1);
                Test.global = mstate;
                TestProvider appstore = new TestProvider(mstate, storeName, key);
                Test.AddProvider(appstore);
                return appstore;
            }

            return null;
        }

        public IProvider Create(IGlobalState state, RegistryKey parentKey, string name, string configURL, string fromAdmin)
        {
            if (!ValidateURLFormat(configURL))
                return null;

            Test.global = state;

            string providerId = Utils.StoreIdFromStoreName(name);
            Tracer.Misc.Trace("Test Provider, create new provider at id={0}", providerId);

            using (RegistryKey key = parentKey.CreateSubKey(providerId))
            {
                key.SetValue("type", PROVIDER_TYPE);

                key.SetValue("name", name);

                TestProvider p = new TestProvider(state, providerId, key);
                Test.AddProvider(p);
                return p;
            }
        }

        public bool ValidateURLFormat(string configURL)
        {
            return (configURL == "test:");
        }

        public ValidateURLStatus ValidateURLEnteredByUser(string configURL, out string actualUrl, bool useNetwork)
        {
            // The URL is echoed back unchanged, and useNetwork is not consulted.
            actualUrl = configURL;
            if (!ValidateURLFormat(configURL))
                return ValidateURLStatus.InvalidFormat;

            return ValidateURLStatus.Valid;
        }
    }
}
