using System;
using System.Collections.Generic;
using System.Xml;
using Dazzle;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using Dazzle.DB;
using Dazzle.Gui;
using Microsoft.Win32;

namespace DummyProvider
{
    public sealed class TestResource : ResourceBase
    {
        private readonly string id;

        private IProvider provider;

        public TestResource(IProvider p, string id) 
        {
            provider = p;
            this.id = id;
            FriendlyName = "FriendlyName-" + id;
            Description = "Description-" + id;
        }

        public TestResource(TestResource copyFrom)
            : this(copyFrom.provider, copyFrom.id) 
        {
            MergeFromNewerVersion(copyFrom);
        }

        public override IEnumerable<string> FileExtensions
        {
            get { return null; }
        }

        public override string RID
        {
            get { return provider.ID + "@@" + id; }
        }

        public override IProvider Provider 
        {
            get { return provider; }
        }

        public override bool HaveSuitableClient {
            get { return true; }
        }

        public override string ExtensionClientTypes {
            get { return null; }
        }

        public override string ImageFile16 {
            get;
            protected set;
        }
        public override string ImageFile32 {
            get;
            protected set;
        }
        public override string ImageFile48 {
            get;
            protected set;
        }
        public override string ImageFile256 {
            get;
            protected set;
        }

        public override void MergeFromNewerVersion(IResource newVersion)
        {
            FriendlyName = newVersion.FriendlyName;
            Description = newVersion.Description;
            PublishedCategories.Clear();
            foreach (string category in newVersion.PublishedCategories) {
                PublishedCategories.Add(category);
            }
            ImageFile16 = newVersion.ImageFile16;
            ImageFile32 = newVersion.ImageFile32;
            ImageFile48 = newVersion.ImageFile48;
            ImageFile256 = newVersion.ImageFile256;
            Recommended = newVersion.Recommended;
            State = newVersion.State;
        }

        public override InstallerJob.Status Install(bool isSubscribe, bool allowCredUI)
        {
            using (Tracer.Install.Block("GetInstallTemplate for {0}", this)) 
            {
                // Create a dummy template. Populate with launch args, and the name, description
                // and RID of the app.  Plus the ID of the provider.
				InstallerJob template = new InstallerJob();

                template.IsInitialSubscribe = isSubscribe;


                template.LauncherProgram = Config.AppPickerProg;
                template.LauncherProgramArgs.Add("-launch");

				// The registry key, and name of the value used to locate the Launcher is put onto the job here, but must
				// be overridden if the installing client is virtualized.
				template.regLauncherKey = "Software\\Obrotro\\Dazzle";
				template.regLauncherValue = "Launcher";
                template.LauncherProgramArgs.Add("-s");
                template.LauncherProgramArgs.Add(Provider.ID);    // Store name
                template.LauncherProgramArgs.Add("-ica");
				template.LauncherProgramArgs.Add(RID);		// The dummy app will need to parse this back into ID within the store
                template.LauncherProgramArgs.Add("-cmdline");

                // We pass the name and desc as the application friendly name and
                // description, as the setup files for resources will write this back
                // into these values.
				template.ProgramName = FriendlyName;
				template.ProgramDescription = Description;

                template.CtxId = RID;

                return InstallerJob.Status.Installed;
            }
        }

        public override void DbDumpChild(XmlElement parent, string options)
        {
            var e = Utils.AppendChild(parent, "TestResource");
            DbDumpSelf(e, options);
        }

        public override void DbDumpSelf(XmlElement e, string options)
        {
            try
            {
                var efile = Utils.AppendChild(e, "Images");
                Utils.AppendChild(efile, "Img16").InnerText = ImageFile16;
                Utils.AppendChild(efile, "Img32").InnerText = ImageFile32;
                Utils.AppendChild(efile, "Img48").InnerText = ImageFile48;

                base.DbDumpSelf(e, options);
            }
            catch (Exception ex)
            {
                Utils.AppendChild(e, "Exception").InnerText = ex.Message;
            }
        }

        /// <summary>
        /// Used only by test code for renaming, and only valid on server.
        /// </summary>
        internal void SetFriendlyName(string p)
        {
            FriendlyName = p;
        }

        internal void SetDescription(string p)
        {
            Description = p;
        }

        public override string GetThumbprint() {
            return null;
        }
    }
}
