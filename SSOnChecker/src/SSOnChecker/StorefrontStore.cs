/*
 * Represents a store of type ds and finds the sign-on methods its server offers. Discovery sends a
 * GET to the resources URL. A 200 with the resources namespace means anonymous access, and a 300
 * lists the methods in protocol elements. A 401 with an ObrotroAuth challenge makes it POST a
 * request-token document to the challenge's first location, and that reply goes back through the
 * same switch. The result is cached after the first success, and IsPassthroughAllowed checks the
 * client's zone logon policy instead.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Policy;
using Obrotro.DeliveryServices.ClientAuth;
using SSOnChecker.Http;

namespace SSOnChecker
{
    public class StorefrontStore : IStore
    {
        private string name;
        private readonly Uri url;
        private List<string> discoveredMethods = new List<string>();
        private bool hasDiscoveryRun = false;

        public StorefrontStore(string url, string name)
        {
            this.name = name;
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

        public bool IsPassthroughEnabledOnServer()
        {
            DiscoverAvailableAuthMethods();

            // Protocol names come back lowercased from GetNodesFromXml, so IntegratedWindows in
            // the XML matches.
            return discoveredMethods.Contains(@"integratedwindows");
        }

        public override string ToString()
        {
            return string.Format("Store: '{0}', Url: '{1}'. Auth methods: '{2}'", name, url, string.Join(", ", discoveredMethods.ToArray()));
        }

        public List<string> GetAvailableAuthMethods()
        {
            DiscoverAvailableAuthMethods();
            return discoveredMethods;
        }

        private void DiscoverAvailableAuthMethods()
        {
            if (hasDiscoveryRun)
            {
                return;
            }

            var request = Dependencies.Http.BuildRequest();
            request.Method = "GET";
            request.Url = url;
            request.Accept = "*/*"; // Get all types of responses, we are looking for isAnonymousDiscoveryAllowed element in response, which minidesktops should handle 
            var response = request.GetResponse();

            // Runs until a 200 or 300 ends discovery or another status throws. A 401 answer to the
            // token POST starts another round.
            while (true)
            {
                // Handle both 200 and 401 Challenge
                switch (response.HttpCode)
                {
                    case HttpStatusCode.OK:
                        // 200 means anonymous is enabled
                        if (response.Body.Contains(@"resources xmlns=""http://obrotro.com/delivery-services/2-0/resources"""))
                        {
                            discoveredMethods = new List<string> { "anonymous" };
                            hasDiscoveryRun = true;
                            return;
                        }
                        throw new CheckerException("Unexpected http code: " + response.HttpCode);
                    // The token server answers with its choices as a 300. Redirects are off in
                    // HttpRequest, so this status reaches the switch.
                    case HttpStatusCode.MultipleChoices:
                        discoveredMethods = ParseAuthMethodsFromChoicesResponse(response);
                        hasDiscoveryRun = true;
                        return;
                    case HttpStatusCode.Unauthorized:
                        // Null when the 401 reply has no WWW-Authenticate header.
                        var authHeader = Utils.GetValueOrDefault<string, string>(response.Headers, @"WWW-Authenticate");
                        if (!ObrotroAuthChallenge.IsObrotroAuthChallenge(authHeader))
                        {
                            throw new CheckerException(@"Obrotro auth challenge not found. Store misconfigured?");
                        }

                        // request.Url stays the original store URL, and only the token request
                        // goes to the challenge's location.
                        response = HandleAuthChallenge(authHeader, request.Url);

                        // Loop again
                        break;
                    default:
                        throw new CheckerException(@"Unexpected http code: " + response.HttpCode);
                }
            }
        }

        private List<string> ParseAuthMethodsFromChoicesResponse(HttpResponse response)
        {
            // The ns prefix maps to the requesttokenchoices namespace in GetNodesFromXml.
            // Protocols IntegratedWindows and ExplicitForms give ["integratedwindows",
            // "explicitforms"].
            return Utils.GetNodesFromXml(response.Body, @"//ns:requesttokenchoices/ns:choices/ns:choice/ns:protocol");
        }

        /// <summary>
        /// Obtains list of locations available from authentication server proposed in response to Obrotro auth challenge.
        /// </summary>
        private HttpResponse HandleAuthChallenge(string authHeader, Uri url)
        {
            ObrotroAuthChallenge challenge = ObrotroAuthChallenge.Parse(authHeader, url);

            var tokenRequest = Dependencies.Http.BuildRequest();
            tokenRequest.Method = "POST";
            // Only the first location is used, even when the challenge lists several.
            tokenRequest.Url = new Uri(challenge.Locations[0]);
            tokenRequest.ContentType = "application/vnd.obrotro.requesttoken+xml";
            tokenRequest.Accept = @"application/vnd.obrotro.requesttokenresponse+xml, application/vnd.obrotro.requesttokenchoices+xml";
            // Realm fills for-service and ServiceRootHint fills for-service-url, and a null value
            // leaves its element empty. The lifetime 0.01:00:00 is days.hours:minutes:seconds, so
            // one hour.
            tokenRequest.Body = string.Format(
@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no"" ?>
<requesttoken xmlns=""http://obrotro.com/delivery-services/1-0/auth/requesttoken"">
  <for-service>{0}</for-service>
  <for-service-url>{1}</for-service-url>
  <reqtokentemplate></reqtokentemplate>
  <requested-lifetime>0.01:00:00</requested-lifetime>
</requesttoken>", // Requested-lifetime forces it to give us choices, else it will just default to the most preferred
                challenge.Realm,
                challenge.ServiceRootHint);
            return tokenRequest.GetResponse();
        }

        public bool IsPassthroughAllowed()
        {
            return Utils.IsIwaEnabled(url);
        }
    }
}
