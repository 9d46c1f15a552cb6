// Stand-in for the Dazzle host's model (namespaces Dazzle.Model and Dazzle.Gui): the types that plug-ins and the host exchange.
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Win32;

namespace Dazzle.Gui
{
    public enum ResourceState
    {
        Available,
        Installed
    }
}

namespace Dazzle.Model
{
    using Dazzle.Gui;

    public enum ReconnectStatus
    {
        NoSessionLaunched,
        SessionsLaunched
    }

    public enum ValidateURLStatus
    {
        Valid,
        InvalidFormat
    }

    public enum RecommendedMode
    {
        No,
        Yes
    }

    public enum RefreshInProgress
    {
        InProgress,
        Complete
    }

    public interface IGlobalState : INotifyPropertyChanged
    {
        RefreshInProgress IsRefreshInProgress { get; }
        IList<IResource> Resources { get; }
    }

    /// <summary>The host's state as a plain class, so that a host can hand one to the plug-ins.</summary>
    public class GlobalState : IGlobalState
    {
        private RefreshInProgress isRefreshInProgress;

        public event PropertyChangedEventHandler PropertyChanged;

        public IList<IResource> Resources { get; set; } = new List<IResource>();

        public RefreshInProgress IsRefreshInProgress
        {
            get { return isRefreshInProgress; }
            set
            {
                if (value == isRefreshInProgress)
                    return;
                isRefreshInProgress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsRefreshInProgress"));
            }
        }
    }

    public interface IProvider
    {
        string ID { get; }
    }

    public interface IResource
    {
        string FriendlyName { get; }
        string Description { get; }
        ICollection<string> PublishedCategories { get; }
        string ImageFile16 { get; }
        string ImageFile32 { get; }
        string ImageFile48 { get; }
        string ImageFile256 { get; }
        RecommendedMode Recommended { get; }
        ResourceState State { get; }
        string Keywords { get; }
    }

    public interface IProviderFactory
    {
        IProvider Load(IGlobalState mstate, RegistryKey key);
        IProvider Create(IGlobalState state, RegistryKey parentKey, string name, string configURL, string fromAdmin);
        bool ValidateURLFormat(string configURL);
        ValidateURLStatus ValidateURLEnteredByUser(string configURL, out string actualUrl, bool useNetwork);
    }

    public class InstallerJob
    {
        public enum Status
        {
            Installed,
            Failed
        }

        public bool IsInitialSubscribe;
        public string LauncherProgram;
        public List<string> LauncherProgramArgs = new List<string>();
        public string regLauncherKey;
        public string regLauncherValue;
        public string ProgramName;
        public string ProgramDescription;
        public string CtxId;
    }
}
