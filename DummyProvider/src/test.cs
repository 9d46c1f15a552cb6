using System;
using System.Collections.Generic;
using Dazzle.ResourceProvider;
using DummyProvider;
using Dazzle.Model;
using Dazzle.DB;

namespace DummyProvider
{
    /// <summary>
    /// Control test provider via g:\enumapp test commands. New issuing new commands require
    /// test program restart, otherwise the resources will not appear on the server, and
    /// the client will not be able to see them. The purpose of this module is to allow
    /// testing on corner cases which depend on server and client functions, and setup 
    /// situations which are otherwise difficult to reproduce.
    /// </summary>
    /// <example>
    ///  test chooseprovider dummy
    ///  test addresource dummy
    ///  test chooseprovider dummy_errorprone
    ///  test rename Test_Short1 "python bob monkey"
    ///  test description Test_Short_Msg4 "OMG!"
    ///  test delete Test_Short2
    ///  test featured Test_Short3 no
    /// </example>
    public static class Test
    {
        public static TestProvider CurrentProvider;

        private static IDictionary<string, TestProvider> _Providers;

        public static IDictionary<string, TestProvider> Providers 
        {
            get
            {
                if (_Providers == null) 
                    _Providers = new Dictionary<string, TestProvider>();

                return _Providers;
            }
        }

        public static IGlobalState global;

        public static void Init(IGlobalState global)
        {
            Test.global = global;
        }

        public static void SetProvider(string id)
        {
            CurrentProvider = Providers[id];
        }

        public static TestResource GetResource(string id)
        {
            // If form is 'provider@@id', extract the provider ID part and use it
            // to set current provider.
            if (id.IndexOf("@@") != -1)
            {
                SetProvider(ResourceUtils.ProviderIdFromRID(id));
                id = ResourceUtils.IdWithinProviderFromRID(id);
            }
            TestResource app;
            CurrentProvider.ServerResources.TryGetValue(CurrentProvider.ID + "@@" + id, out app);
            return app;
        }

        public static void AddResource(string id)
        {
            // If form is 'provider@@id', extract the provider ID part and use it
            // to set current provider.
            if (id.IndexOf("@@") != -1)
            {
                SetProvider(ResourceUtils.ProviderIdFromRID(id));
                id = ResourceUtils.IdWithinProviderFromRID(id);
            }
            var app = new TestResource(CurrentProvider, id);
            CurrentProvider.ServerResources.Add(app.RID, app);
        }

        /// <summary>
        /// See Test class summary for syntax.
        /// </summary>
        public static void ProcessTestCommand(IList<string> args)
        {
			try 
			{
				string cmd = args[0];
				string id = args[1];

				if (cmd == "chooseprovider")
				{
					SetProvider(id);
					return;
				}
				else if (cmd == "addresource")
				{
					AddResource(id);
					return;
				}

				var a = GetResource(id);

				if (cmd == "rename") 
				{
					a.SetFriendlyName(args[2]);
				}
				else if (cmd == "description") 
				{
					a.SetDescription(args[2]);
				}
				else if (cmd == "featured") 
				{
					if (args[2] == "yes") {
						a.Recommended = RecommendedMode.Yes;
					} else if (args[2] == "no") {
						a.Recommended = RecommendedMode.No;
					}
				}
				else if (cmd == "delete") 
				{
					CurrentProvider.ServerResources.Remove(a.RID);
				}
				else if (cmd == "setcategory")
				{
					a.PublishedCategories.Clear();
					a.PublishedCategories.Add(args[2]);
				}
				else 
				{
					Tracer.Misc.Error("Unknown test command {0}", cmd);
				}
			}
			catch (Exception ex) {
				Tracer.Misc.Error(ex, "Error processing test command");
			}
        }

        internal static void AddProvider(TestProvider p)
        {
            Providers[p.ID] = p;
        }
    }
}
