using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Policy;
using System.Xml;

namespace SSOnChecker
{
    public static class Utils
    {
        public static TValue GetValueOrDefault<TKey, TValue>(Dictionary<TKey, TValue> dict, TKey key)
        {
            if (dict == null)
            {
                return default(TValue);
            }

            TValue value;
            if (!dict.TryGetValue(key, out value))
            {
                return default(TValue);
            }

            return value;
        }

        // Given an xml string and path, find all the nodes that match
        public static List<string> GetNodesFromXml(string xmlDoc, string xpath)
        {
            using (TextReader reader = new StringReader(xmlDoc))
            {
                XmlTextReader tReader = new XmlTextReader(reader);
                tReader.XmlResolver = null; // ignore DTD, fix security scan bug
                tReader.DtdProcessing = DtdProcessing.Ignore; // the DTD is skipped, so no entity it declares is expanded

                // Configuration to be used when reading xml
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.None;
                settings.ProhibitDtd = false; // DTDs are allowed (the text reader skips them), external resources are not resolved

                XmlReader rdr = XmlReader.Create(tReader, settings);

                // Namespace manager
                XmlNamespaceManager ns = new XmlNamespaceManager(rdr.NameTable);
                ns.AddNamespace(@"ns", "http://obrotro.com/delivery-services/1-0/auth/requesttokenchoices");

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null; // ignore DTD, fix security scan bug
                doc.Load(rdr);

                var results = new List<string>();
                foreach (XmlNode node in doc.SelectNodes(xpath, ns))
                {
                    results.Add(node.InnerText.ToLowerInvariant());
                }
                return results;
            }
        }

        public static bool IsIwaEnabled(Uri url)
        {
            using (InternetZoneManager manager = new InternetZoneManager())
            {
                SecurityZone zone = Zone.CreateFromUrl(url.ToString()).SecurityZone;
                byte[] policy = manager.GetZoneActionPolicy(zone, UrlAction.UserLogon, UrlZoneReg.Default, 4);

                uint policyValue = BitConverter.ToUInt32(policy, 0);
                // For the zone policies thanks to msdn: http://msdn.microsoft.com/en-us/library/ms537183(v=VS.85).aspx
                if (policyValue == (uint)LogonPolicy.AutomaticLogon)
                {
                    return true;
                }
                if (zone == SecurityZone.Intranet && policyValue == (uint)LogonPolicy.AutomaticLogonOnlyInIntranetZone)
                {
                    return true;
                }
                return false;
            }
        }

        private enum LogonPolicy : uint
        {
            AutomaticLogon = 0x00000000,
            Prompt = 0x00010000,
            AutomaticLogonOnlyInIntranetZone = 0x00020000,
            AnonymousLogon = 0x00030000,
        }
    }
}
