/*
 * Represents a store of type pna and checks single sign-on for it. The first call to
 * GetAvailableAuthMethods or IsPassthroughEnabledOnServer fetches the URL and requires status 200.
 * It then stores the lowercased text of each LogonMethod element from the XML body, and later
 * calls reuse that list. IsPassthroughAllowed checks the client instead, through the zone logon
 * policy for the URL.
 */
using System;
using System.Collections.Generic;
using Obrotro.DeliveryServices.ClientAuth;
using SSOnChecker.Http;

namespace SSOnChecker
{
    public class PnaStore : IStore
    {
        private string name;
        private readonly Uri url;
        private List<string> discoveredMethods = new List<string>();
        private bool hasDiscoveryRun = false;

        public PnaStore(string url, string name)
        {
            this.name = name;
            // The Uri constructor throws on a null or malformed url. StoreDiscovery catches that
            // and skips the entry.
            this.url = new Uri(url);
        }

        string IStore.Name
        {
            get
            {
                return name;
            }
            set // Support for naming stores in case of collision
            {
                name = value;
            }
        }

        Uri IStore.Url
        {
            get { return url; }
        }

        public override string ToString()
        {
            // The method list is empty until discovery has run.
            return string.Format("PNA name: '{0}', url: '{1}'. Auth methods: '{2}'", name, url, string.Join(", ", discoveredMethods.ToArray()));
        }

        public bool IsPassthroughEnabledOnServer()
        {
            DiscoverAvailableAuthMethods();

            // Matches case-insensitively in effect, because GetNodesFromXml lowercases every node,
            // so SSON in the XML counts.
            return discoveredMethods.Contains(@"sson");
        }

        public List<string> GetAvailableAuthMethods()
        {
            DiscoverAvailableAuthMethods();
            return discoveredMethods;
        }

        public bool IsPassthroughAllowed()
        {
            return Utils.IsIwaEnabled(url);
        }

        private void DiscoverAvailableAuthMethods()
        {
            if (hasDiscoveryRun)
            {
                return;
            }

            var request = Dependencies.Http.BuildRequest();
            request.Url = url;
            var response = request.GetResponse();

            if (response.HttpCode != System.Net.HttpStatusCode.OK)
            {
                throw new CheckerException("Returned unexpected Http code: {0}", response.HttpCode);
            }

            try
            {
                // The XPath has no prefixes, so it matches only elements that are in no namespace.
                discoveredMethods = Utils.GetNodesFromXml(response.Body, @"//PNAgent_Configuration/Logon/LogonMethod");
            }
            catch (Exception)
            {
                // Any parse failure becomes this message, and the original exception's detail is
                // dropped.
                throw new CheckerException("Could not parse config.xml");
            }
            hasDiscoveryRun = true; // only once the methods are known: a store that failed is asked again
        }
    }
}
