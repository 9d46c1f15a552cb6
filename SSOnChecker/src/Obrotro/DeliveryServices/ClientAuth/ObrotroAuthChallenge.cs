/*
 * Turns a WWW-Authenticate header value that carries the ObrotroAuth scheme into a challenge
 * object. The WebException overload checks for a protocol error whose response has that header,
 * then passes the header to the string overload. The string overload keeps the text from the
 * scheme name onward and splits it into key-value pairs with PairParser. It then reads the realm,
 * token template, reason, service root hint and the '|'-separated locations from those pairs. A
 * header without the scheme name gives null, and a null or empty string throws
 * ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Obrotro.DeliveryServices.ClientAuth
{
    /// <summary>
    /// "ObrotroAuthChallenge" is receieved as a response from the server when user is not yet authenticated.
    /// </summary>
    public class ObrotroAuthChallenge
    {
        public List<string> Locations;
        public string Realm;
        public string RequiredTokenTemplate;
        public string Reason;
        /// <summary>
        /// Set from the caller's argument, not from the header.
        /// </summary>
        public Uri RequestUri;
        public string ServiceRootHint;
        /// <summary>
        /// Found by an ordinal, case-sensitive substring search anywhere in the header, so other
        /// schemes may come before it.
        /// </summary>
        public static readonly string OBROTRO_AUTH_TYPE = @"ObrotroAuth";

        /// <summary>
        /// Keys are looked up ordinally in the dictionary PairParser builds, so a header spelling
        /// such as Realm would not be found.
        /// </summary>
        private const string RealmName = @"realm";
        private const string RequestTokenTemplateName = @"reqtokentemplate";
        private const string ReasonName            = @"reason";
        private const string LocationsName         = @"locations";
        private const string ServiceRootHintName   = @"serviceroot-hint";

        private const string WWW_AUTHENTICATE_HEADER = "WWW-Authenticate";

        /// <summary>
        /// Any field whose pair is missing from the header stays null in the result.
        /// </summary>
        public static ObrotroAuthChallenge Parse(string challenge, Uri requestUrl)
        {
            if (string.IsNullOrEmpty(challenge))
            {
                throw new ArgumentNullException("challenge");
            }

            // A header for another scheme gives null rather than an exception.
            if (!IsObrotroAuthChallenge(challenge))
            {
                return null;
            }

            // Keeps the text from the scheme name onward, so pairs belonging to schemes listed
            // before it are not read.
            string schemeParam = ObrotroAuthChallenge.GetObrotroAuthChallenge(challenge);

            // Extract all pairs
            Dictionary<string, string> challengeData = PairParser.ParsePairs(schemeParam);

            string realm                         = GetRealm(challengeData);
            string requiredTokenTemplate         = GetRequiredTokenTemplateFromChallenge(challengeData);
            string reason                        = GetReasonFromChallenge(challengeData);
            string serviceRootHint               = GetServiceRootHintFromChallenge(challengeData);
            List<string> locations               = GetLocationsFromChallenge(challengeData);

            return new ObrotroAuthChallenge { Locations = locations, Realm = realm, Reason = reason, RequiredTokenTemplate = requiredTokenTemplate, RequestUri = requestUrl, ServiceRootHint = serviceRootHint };
        }

        /// <summary>
        /// Returns null when the exception carries no ObrotroAuth challenge, and throws
        /// ArgumentNullException for a null exception.
        /// </summary>
        public static ObrotroAuthChallenge Parse(WebException webException, Uri requestUri)
        {
            if (!IsObrotroAuthChallenge(webException))
            {
                return null;
            }

            // The check above has confirmed Response, Headers and a non-empty header, so the
            // string overload will not throw here.
            return Parse(webException.Response.Headers[WWW_AUTHENTICATE_HEADER], requestUri);
        }

        public static bool IsObrotroAuthChallenge(string challenge)
        {
            if (string.IsNullOrEmpty(challenge))
            {
                throw new ArgumentNullException("challenge");
            }

            return challenge.Contains(OBROTRO_AUTH_TYPE);
        }

        /// <summary>
        /// Each condition guards the next through short-circuiting. A failed connection that got no
        /// response gives false rather than an exception.
        /// </summary>
        public static bool IsObrotroAuthChallenge(WebException webException)
        {
            if (webException == null)
            {
                throw new ArgumentNullException("webException");
            }

            return
                webException.Status == WebExceptionStatus.ProtocolError &&
                webException.Response != null &&
                webException.Response.Headers != null &&
                !string.IsNullOrEmpty(webException.Response.Headers[WWW_AUTHENTICATE_HEADER]) &&
                ObrotroAuthChallenge.IsObrotroAuthChallenge(webException.Response.Headers[WWW_AUTHENTICATE_HEADER]);
        }

        /// <summary>
        /// Reads only the realm. The challenge must contain the scheme name, or IndexOf returns -1
        /// and Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public static string GetRealm(string challenge)
        {
            string schemeParam = GetObrotroAuthChallenge(challenge);

            // Extract all pairs
            Dictionary<string, string> challengeData = PairParser.ParsePairs(schemeParam);

            return GetValue(challengeData, RealmName);
        }

        private static string GetObrotroAuthChallenge(string challenge)
        {
            return challenge.Substring(challenge.IndexOf(OBROTRO_AUTH_TYPE));
        }

        private static string GetRealm(IDictionary<string, string> challengeData)
        {
            return GetValue(challengeData, RealmName);
        }

        private static string GetRequiredTokenTemplateFromChallenge(IDictionary<string, string> challengeData)
        {
            return GetValue(challengeData, RequestTokenTemplateName);
        }

        private static string GetServiceRootHintFromChallenge(IDictionary<string, string> challengeData)
        {
            return GetValue(challengeData, ServiceRootHintName);
        }

        private static string GetReasonFromChallenge(IDictionary<string, string> challengeData)
        {
            return GetValue(challengeData, ReasonName);
        }

        private static List<string> GetLocationsFromChallenge(IDictionary<string, string> challengeData)
        {
            string locations;
            challengeData.TryGetValue(ObrotroAuthChallenge.LocationsName, out locations);

            if (locations == null)
            {
                return null;
            }

            return new List<string>(locations.Split('|'));
        }

        /// <summary>
        /// An absent key gives null, the default that TryGetValue leaves in value.
        /// </summary>
        private static string GetValue(IDictionary<string, string> challengeData, string key)
        {
            string value;
            challengeData.TryGetValue(key, out value);

            return value;
        }
    }
}
