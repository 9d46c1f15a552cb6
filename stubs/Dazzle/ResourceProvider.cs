// Stand-in for the Dazzle host's plug-in base classes (namespace Dazzle.ResourceProvider).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using Dazzle.DB;
using Dazzle.Gui;
using Dazzle.Model;
using Microsoft.Win32;

namespace Dazzle.ResourceProvider
{
    public static class ResourceUtils
    {
        private const string Separator = "@@";

        public static string ProviderIdFromRID(string rid)
        {
            return rid.Substring(0, rid.IndexOf(Separator, StringComparison.Ordinal));
        }

        public static string IdWithinProviderFromRID(string rid)
        {
            return rid.Substring(rid.IndexOf(Separator, StringComparison.Ordinal) + Separator.Length);
        }
    }

    public abstract class ProviderBase : IProvider, INotifyPropertyChanged
    {
        private readonly Tracer tracer;

        protected ProviderBase(IGlobalState global, RegistryKey key, Tracer tracer)
        {
            this.tracer = tracer;
            // key.Name is "HKEY_CURRENT_USER\<path>"; keep the path under the hive
            RegistryKeyUnderCU = key.Name.Substring(key.Name.IndexOf('\\') + 1);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string RegistryKeyUnderCU { get; private set; }

        public abstract IProviderFactory Factory { get; }
        public abstract string ID { get; }
        public abstract string FriendlyName { get; set; }
        public abstract string Description { get; set; }
        public abstract string ServiceRecordId { get; set; }
        public abstract string ConfigURL { get; set; }
        public abstract bool EnabledByAdmin { get; set; }
        public abstract bool? EnabledUserOverride { get; set; }
        public abstract string ConfiguredByAdministator { get; set; }

        /// <summary>The admin must allow the store; the user may turn it off.</summary>
        public bool Enabled
        {
            get { return EnabledByAdmin && EnabledUserOverride != false; }
        }

        public abstract void FlushCredentials(bool keepUsername);
        public abstract ReconnectStatus ReconnectUserSessions(bool allowCredUi, string name);

        protected abstract IList<IResource> GetResources(bool allowCredUi);

        /// <summary>The host's refresh of this store.</summary>
        public IList<IResource> Refresh(bool allowCredUi)
        {
            using (tracer.Block("Refresh {0}", ID))
            {
                return GetResources(allowCredUi);
            }
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public abstract class ResourceBase : IResource
    {
        private readonly List<string> publishedCategories = new List<string>();

        public string FriendlyName { get; set; }
        public string Description { get; set; }
        public string Keywords { get; set; }
        public RecommendedMode Recommended { get; set; }
        public ResourceState State { get; set; }

        public ICollection<string> PublishedCategories
        {
            get { return publishedCategories; }
        }

        public abstract IEnumerable<string> FileExtensions { get; }
        public abstract string RID { get; }
        public abstract IProvider Provider { get; }
        public abstract bool HaveSuitableClient { get; }
        public abstract string ExtensionClientTypes { get; }
        public abstract string ImageFile16 { get; protected set; }
        public abstract string ImageFile32 { get; protected set; }
        public abstract string ImageFile48 { get; protected set; }
        public abstract string ImageFile256 { get; protected set; }

        public abstract void MergeFromNewerVersion(IResource newVersion);
        public abstract InstallerJob.Status Install(bool isSubscribe, bool allowCredUI);
        public abstract void DbDumpChild(XmlElement parent, string options);
        public abstract string GetThumbprint();

        public virtual void DbDumpSelf(XmlElement e, string options)
        {
            Utils.AppendChild(e, "RID").InnerText = RID;
            Utils.AppendChild(e, "FriendlyName").InnerText = FriendlyName;
            Utils.AppendChild(e, "Description").InnerText = Description;
            Utils.AppendChild(e, "Categories").InnerText = string.Join(";", publishedCategories);
            Utils.AppendChild(e, "Recommended").InnerText = Recommended.ToString();
            Utils.AppendChild(e, "State").InnerText = State.ToString();
        }
    }
}
