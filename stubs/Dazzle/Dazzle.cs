// Stand-in for the Dazzle host's settings and helpers (namespace Dazzle): plain statics that the host sets.
using System;
using System.Text;
using System.Xml;

namespace Dazzle
{
    public enum ICALaunchMethod
    {
        WFICA,
        WFCRun,
        CCM_url,
        CCM_nourl
    }

    public static class Config
    {
        public static string AppPickerProg;
        public static bool PreLaunchIsEnabled;
        public static string ExtensionDownloadWebSitePrefix;
        public static string WebBrowser;
        public static string TempDirectory;
        public static ICALaunchMethod ICALaunchMethod;
        public static bool LiveInDesktopMode;
        public static bool RewriteICAForLiveInDesktopMode;
        public static bool DisableSessionSharing;
        public static TimeSpan DelayBetweenICALaunchs;
        public static string ObrotroICAPath;
    }

    public static class Utils
    {
        /// <summary>A registry-safe store id: letters and digits kept, anything else made '_'.</summary>
        public static string StoreIdFromStoreName(string name)
        {
            var id = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                id.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            return id.ToString();
        }

        public static XmlElement AppendChild(XmlElement parent, string name)
        {
            XmlElement child = parent.OwnerDocument.CreateElement(name);
            parent.AppendChild(child);
            return child;
        }
    }

    public static class StringExtensions
    {
        /// <summary>The index just past the first match of value, or -1.</summary>
        public static int IndexOfEnd(this string s, string value)
        {
            int i = s.IndexOf(value, StringComparison.Ordinal);
            return i == -1 ? -1 : i + value.Length;
        }
    }

    public static class CommonResource
    {
        public static string NoSuitableClient { get { return "No suitable client is installed to run this application."; } }
        public static string NoSuitableClientForSome { get { return "No suitable client is installed to run some of these applications."; } }
        public static string CannotRunMobileApps { get { return "Mobile applications cannot be run on this computer."; } }
        public static string RadePluginNeeded { get { return "The streaming plug-in is needed to run this application."; } }
        public static string NoSuitableClientGoGet { get { return "No suitable client is installed to run this application. Download it now?"; } }
        public static string NoSuitableClientForSomeGoGet { get { return "No suitable client is installed to run some of these applications. Download it now?"; } }
    }
}
