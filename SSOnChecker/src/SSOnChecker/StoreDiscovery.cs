using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace SSOnChecker
{
    public static class StoreDiscovery
    {
        // Multiple stores can have the same name,
        // when this is the case we go with name (1), name (2) etc
        // If names are unique it returns them as is
        public static List<IStore> GetStoresWithUniqueNames()
        {
            var nameCounts = new Dictionary<string, int>();
            var stores = new List<IStore>();

            var hkcu = Dependencies.Registry.ReadSubkeys(Registry.CurrentUser, @"Software\Obrotro\Dazzle\Sites");
            var hklm = Dependencies.Registry.ReadSubkeys(Registry.LocalMachine, @"Software\Obrotro\Dazzle\Sites");

            var combined = new List<RegistryPair>(hkcu);
            combined.AddRange(hklm);

            foreach (var registryPair in combined)
            {
                try
                {
                    var values = Dependencies.Registry.ReadAllValues(registryPair.Hive, registryPair.Key);
                    var current = BuildStore(values);
                    int nameCount = 0;
                    if (nameCounts.TryGetValue(current.Name, out nameCount))
                    {
                        nameCount = nameCount + 1; // 0 means first, don't show it when there's no conflict
                        nameCounts[current.Name] = nameCount;
                        current.Name = string.Format("{0} ({1})", current.Name, nameCount);
                    }
                    else
                    {
                        nameCounts[current.Name] = 0;
                    }
                    stores.Add(current);
                }
                catch (Exception)
                {
                    // Press forward if one registry reading fails. We want to keep going in case of failures, for instance reading broken SSOn service regsitry
                }
            }
            return stores;
        }

        private static IStore BuildStore(Dictionary<string, string> values)
        {
            var rawType = (Utils.GetValueOrDefault(values, @"type") ?? "").ToLowerInvariant();
            bool isPna;
            if (rawType == @"pna")
            {
                isPna = true;
            }
            else if (rawType == @"ds")
            {
                isPna = false;
            }
            else
            {
                throw new CheckerException(@"Unknown store type '{0}'", rawType);
            }



            var name = Utils.GetValueOrDefault(values, @"name");
            if (name == null)
            {
                name = @"(unknown store)";
            }

            if (!isPna)
            {
                return new StorefrontStore(Utils.GetValueOrDefault(values, @"resourcesUrl"), name);
            }

            return new PnaStore(Utils.GetValueOrDefault(values, @"configUrl"), name);
        }
    }
}
