/*
 * Provides a store whose resources come from the in-memory ServerResources dictionary, with its id
 * and friendly name taken at construction. The two enable flags live in fields and are also
 * written as text to the store's key under HKEY_CURRENT_USER. Each flag setter compares the
 * combined Enabled state before and after the change and raises a change of "Enabled" only when it
 * flips. The URL, administrator and reconnect members report fixed values.
 */
using System;
using System.Collections.Generic;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using Microsoft.Win32;
using Dazzle.DB;

namespace DummyProvider
{
    public sealed class TestProvider:ProviderBase
    {
        public override IProviderFactory Factory
        {
            get { return TestProviderFactory.Static; }
        }

		private string id;

        /// <summary>
        /// 'Server' database of applications. All name->(TestApplication) instances.
        /// </summary>
        public IDictionary<string, TestResource> ServerResources = new Dictionary<string, TestResource>();

        /// <summary>
        /// Both flags start true in every new instance; only the setters below change them and
        /// persist the change.
        /// </summary>
        private bool _enabledByAdmin = true; 

        private bool? _enabledUserOverride = true;

        /// <summary>
        /// The key's "name" value must be a string: a value of another type makes the cast throw,
        /// and a missing value leaves FriendlyName null.
        /// </summary>
        public TestProvider(IGlobalState global, string id, RegistryKey key) : base(global, key, Tracer.Misc) 
        {
			this.id = id;
            FriendlyName = (string)key.GetValue("name");
        }

        /// <summary>
        /// Each call builds a new list, wrapping every value of ServerResources in a new
        /// TestResource; an empty dictionary gives an empty list.
        /// </summary>
        protected override IList<IResource> GetResources(bool allowCredUi)
        {
            var list = new List<IResource>();
            foreach (var a in ServerResources.Values) {
                list.Add(new TestResource(a));
            }
            return list;
        }

        public override string ID 
        {
            get { return id; }
        }

        public override string FriendlyName {
            get;
            set;
        }

        public override string Description {
            get;
            set;
        }

        public override string ServiceRecordId
        {
            get;
            set;
        }

        /// <summary>
        /// Always reports the same URL; assigned values are discarded.
        /// </summary>
        public override string ConfigURL 
        {
            get { return "uri:test"; }
            set { }
        }

        public override bool EnabledByAdmin {
            get { return this._enabledByAdmin; }
            set {
				// Enabled is read before the field changes, so the comparison after the write can
				// tell whether this assignment flipped the combined state.
				bool wasEnabled = Enabled;

                if (value != _enabledByAdmin) {
                    _enabledByAdmin = value;
                    try
                    {
                        // Writes "True" or "False" to the store's own key below HKEY_CURRENT_USER.
                        // A missing key skips the write, and any exception is only logged, so the
                        // field keeps its new value even when the registry does not.
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true))
                        {
                            if (key != null)
                                key.SetValue("enabledByAdmin", _enabledByAdmin.ToString());
                        }
                    }

                    catch (Exception ex)
                    {
                        Tracer.Misc.Error(ex, "failed to write enabled by admin status to registry");
                    }
                    
					// When both changed from admin and user flags most users of this are waiting for
					// Enabled to change
					if (wasEnabled != Enabled)
						NotifyPropertyChanged("Enabled");
                }
            }
        }

        public override bool? EnabledUserOverride
        {
            get { return this._enabledUserOverride; }
            set
            {
                // Same sequence as EnabledByAdmin: take a snapshot of Enabled, update the field,
                // persist it, and notify only on a flip.
                bool wasEnabled = Enabled;

                if (value != _enabledUserOverride)
                {
                    _enabledUserOverride = value;

                    try
                    {
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true))
                        {
                            if (key != null)
                                key.SetValue("enabledUserOverride", _enabledUserOverride.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Misc.Error(ex, "failed to write enabled by user status to registry");
                    }

                    // When both changed from admin and user flags most users of this are waiting for
                    // Enabled to change
                    if (wasEnabled != Enabled)
                        NotifyPropertyChanged("Enabled");
                }
            }

            
        }

        /// <summary>
        /// Always the text "false"; assignments are discarded.
        /// </summary>
        public override string ConfiguredByAdministator
        {
            get { return "false"; }
            set { }
        }

        public override void FlushCredentials(bool keepUsername)
        {
        }

        public override ReconnectStatus ReconnectUserSessions(bool allowCredUi, string name)
        {
            return ReconnectStatus.NoSessionLaunched; 
        }
    }
}
