/*
 * Checks the URL without using the network, then creates a store under the per-user Sites key. It
 * then loads a second provider from the subkey named by the new store's ID and works only with
 * that one. Standard input drives test commands and the enable flags, and the PropertyChanged
 * handler prints every change.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using DummyProvider;
using Microsoft.Win32;

namespace Examples
{
    /// <summary>
    /// dummyprovider URL NAME: does the host's part. Creates the store NAME, loads it back, feeds the test commands read
    /// one a line from standard input, refreshes the store, installs each resource and prints its dump.
    /// </summary>
    public static class DummyProviderExample
    {
        public static int Run(string[] args)
        {
            var state = new GlobalState();
            string actualUrl;
            Console.WriteLine("URL {0}: {1}", args[0], TestProviderFactory.Static.ValidateURLEnteredByUser(args[0], out actualUrl, false));
            // CreateSubKey opens the key if it already exists, so repeated runs reuse it.
            using (RegistryKey sites = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle\Sites"))
            {
                var created = (ProviderBase)TestProviderFactory.Static.Create(state, sites, args[1], args[0], "false");
                if (created == null)
                {
                    Console.WriteLine("Store not created");
                    return 1;
                }
                Console.WriteLine("Created store {0} at HKCU\\{1}", created.ID, created.RegistryKeyUnderCU);
                using (RegistryKey key = sites.OpenSubKey(created.ID))
                {
                    var store = (ProviderBase)TestProviderFactory.Static.Load(state, key);
                    store.PropertyChanged += (s, e) => Console.WriteLine("{0} changed: {1}", e.PropertyName, store.Enabled);

                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        // A token is either a double-quoted run, kept without its quotes, or any
                        // run of non-space characters; for example, test add "My App" gives test,
                        // add and My App.
                        var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
                        if (words.Count > 0 && words[0] == "test")
                            Test.ProcessTestCommand(words.Skip(1).ToList());
                        else if (words.Count == 3 && words[0] == "enable")
                            SetEnabled(store, words[1], bool.Parse(words[2]));
                    }

                    var doc = new XmlDocument();
                    XmlElement root = doc.CreateElement("Resources");
                    doc.AppendChild(root);
                    // Each refreshed item is cast to ResourceBase, so any other IResource type
                    // stops the loop with an InvalidCastException.
                    foreach (ResourceBase resource in store.Refresh(false))
                    {
                        Console.WriteLine("Install {0}: {1}", resource.RID, resource.Install(true, false));
                        resource.DbDumpChild(root, "");
                    }
                    Console.WriteLine(doc.OuterXml);
                }
            }
            return 0;
        }

        // "enable admin|user true|false": the host's store settings
        private static void SetEnabled(ProviderBase store, string by, bool value)
        {
            // Any word other than admin sets the user override.
            if (by == "admin")
                store.EnabledByAdmin = value;
            else
                store.EnabledUserOverride = value;
        }
    }
}
