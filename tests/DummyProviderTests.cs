/*
 * Tests create test stores under a scratch HKCU key through TestProviderFactory and drive them
 * with commands sent through Test.ProcessTestCommand. They check what the factory writes to and
 * reads from the registry, how commands edit a store's server resources, how Refresh returns
 * copies of those resources, when enabling changes notify, and what install and the dump produce.
 * xUnit builds a new instance for each test, so the field initialisers give each test its own
 * GlobalState and parent key, and Dispose closes that key and deletes the whole ObrotroTests tree.
 * A command acts on the store last chosen with chooseprovider, unless the resource id names its
 * store before "@@".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using DummyProvider;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class DummyProviderTests : RegistryTest
    {
        private const string Parent = @"Software\ObrotroTests\Sites";
        private readonly GlobalState state = new GlobalState();
        /// <summary>
        /// CreateSubKey opens the key if it already exists, so the field works whether or not an
        /// earlier run left the key in place.
        /// </summary>
        private readonly RegistryKey parent = Registry.CurrentUser.CreateSubKey(Parent);

        public override void Dispose()
        {
            parent.Close();
            Reg.Delete(Registry.CurrentUser, @"Software\ObrotroTests");
            base.Dispose();
        }

        private TestProvider CreateStore(string name)
        {
            // "test:" is the URL form the factory accepts; choosing the new store straight away
            // makes later commands with bare ids act on it, whose ID matches the name given, as in
            // "commands@@a".
            var store = (TestProvider)TestProviderFactory.Static.Create(state, parent, name, "test:", "false");
            Test.ProcessTestCommand(new[] { "chooseprovider", store.ID });
            return store;
        }

        private static void Command(params string[] args)
        {
            Test.ProcessTestCommand(args);
        }

        [Fact]
        public void CreateMakesTheStoreKeyForTestUrlOnly()
        {
            var store = CreateStore("My Store");

            using (RegistryKey key = parent.OpenSubKey(store.ID))
            {
                // Create records the store in its own subkey, with type TEST and the display name.
                Assert.Equal("TEST", key.GetValue("type"));
                Assert.Equal("My Store", key.GetValue("name"));
            }
            Assert.Equal("My Store", store.FriendlyName);
            // A non-test URL gives null from Create, and the factory's URL check rejects it as
            // InvalidFormat.
            Assert.Null(TestProviderFactory.Static.Create(state, parent, "Web", "http://store", "false"));
            Assert.DoesNotContain("web", parent.GetSubKeyNames());
            string actual;
            Assert.Equal(ValidateURLStatus.InvalidFormat, TestProviderFactory.Static.ValidateURLEnteredByUser("http://store", out actual, false));
            Assert.Equal(ValidateURLStatus.Valid, TestProviderFactory.Static.ValidateURLEnteredByUser("test:", out actual, false));
        }

        [Fact]
        public void LoadReadsTestStoresAndSkipsOtherTypes()
        {
            CreateStore("loaded");
            // A sibling key of another type is left for Load to skip.
            Reg.Set(parent, "other", "type", "PNA");

            using (RegistryKey key = parent.OpenSubKey("loaded"))
            {
                var store = (TestProvider)TestProviderFactory.Static.Load(state, key);
                Assert.Equal("loaded", store.ID);
                Assert.Equal("loaded", store.FriendlyName);
                // Load registers the store in Test.Providers under its ID, and the test expects
                // that same instance there.
                Assert.Same(store, Test.Providers["loaded"]);
            }
            using (RegistryKey key = parent.OpenSubKey("other"))
            {
                Assert.Null(TestProviderFactory.Static.Load(state, key));
            }
        }

        [Fact]
        public void TestCommandsChangeTheServerResources()
        {
            var store = CreateStore("commands");
            // Bare "a" becomes "commands@@a" in the chosen store, while "commands@@b" is given in
            // full; rename and description accept either form.
            Command("addresource", "a");
            Command("addresource", "commands@@b");
            Command("addresource", "c");
            Command("rename", "a", "python bob monkey");
            Command("description", "commands@@b", "OMG!");
            Command("featured", "a", "yes");
            Command("setcategory", "b", "Office");
            Command("delete", "c");
            // An unknown command and a rename of an id that is missing leave the store unchanged
            // and do not throw, since the test goes on.
            Command("bogus", "a", "x");
            Command("rename", "missing", "x");

            var a = store.ServerResources["commands@@a"];
            var b = store.ServerResources["commands@@b"];
            Assert.Equal(new[] { "commands@@a", "commands@@b" }, store.ServerResources.Keys.OrderBy(k => k));
            Assert.Equal("python bob monkey", a.FriendlyName);
            Assert.Equal(RecommendedMode.Yes, a.Recommended);
            Assert.Equal("OMG!", b.Description);
            Assert.Equal(new[] { "Office" }, b.PublishedCategories);
            // b was never renamed, so it keeps the default name, "FriendlyName-" followed by its
            // id within the store.
            Assert.Equal("FriendlyName-b", b.FriendlyName);
        }

        [Fact]
        public void ARidNamesTheProviderToUse()
        {
            var first = CreateStore("first");
            var second = CreateStore("second");
            // first is chosen last, yet "second@@x" is added to second, and the later rename of
            // bare "x" also reaches that resource while first stays empty.
            Command("chooseprovider", "first");

            Command("addresource", "second@@x");
            Command("rename", "x", "renamed in second");

            Assert.Empty(first.ServerResources);
            Assert.Equal("renamed in second", second.ServerResources["second@@x"].FriendlyName);
        }

        [Theory]
        [InlineData("yes", RecommendedMode.Yes)]
        [InlineData("no", RecommendedMode.No)]
        [InlineData("maybe", RecommendedMode.Yes)]
        public void FeaturedTakesYesOrNoOnly(string word, RecommendedMode expected)
        {
            var store = CreateStore("featured");
            Command("addresource", "a");
            // The resource starts at Yes, so "maybe" shows that an unrecognised word leaves the
            // value as it was: Yes, then "maybe", gives Yes, while "no" sets No.
            store.ServerResources["featured@@a"].Recommended = RecommendedMode.Yes;

            Command("featured", "a", word);

            Assert.Equal(expected, store.ServerResources["featured@@a"].Recommended);
        }

        [Fact]
        public void RefreshListsCopiesOfTheServerResources()
        {
            var store = CreateStore("refresh");
            Command("addresource", "a");
            Command("rename", "a", "Editor");
            Command("description", "a", "Edits");
            Command("setcategory", "a", "Tools");
            Command("featured", "a", "yes");

            // Refresh goes through ProviderBase.Refresh to the store's GetResources and returns a
            // separate object carrying the same values as the server resource.
            var resource = (TestResource)store.Refresh(false).Single();

            Assert.NotSame(store.ServerResources["refresh@@a"], resource);
            Assert.Equal("refresh@@a", resource.RID);
            Assert.Equal("Editor", resource.FriendlyName);
            Assert.Equal("Edits", resource.Description);
            Assert.Equal(new[] { "Tools" }, resource.PublishedCategories);
            Assert.Equal(RecommendedMode.Yes, resource.Recommended);
        }

        [Fact]
        public void EnablingIsWrittenAndNotifiedOnlyOnChange()
        {
            var store = CreateStore("enabled");
            var changes = new List<bool>();
            // The handler records Enabled, which ProviderBase computes as EnabledByAdmin and an
            // override that is not false.
            store.PropertyChanged += (s, e) => changes.Add(((ProviderBase)s).Enabled);

            store.EnabledByAdmin = false;
            store.EnabledByAdmin = false;
            store.EnabledUserOverride = false;
            store.EnabledByAdmin = true;
            store.EnabledUserOverride = true;

            // Five sets give two events: false when the admin turns the store off; none for the
            // repeated false; none while the override is false, since the admin's true still
            // leaves Enabled false; then true once the override turns true.
            Assert.Equal(new[] { false, true }, changes);
            using (RegistryKey key = parent.OpenSubKey("enabled"))
            {
                // Both flags are stored as the strings "True", not as numbers.
                Assert.Equal("True", key.GetValue("enabledByAdmin"));
                Assert.Equal("True", key.GetValue("enabledUserOverride"));
            }
        }

        [Fact]
        public void InstallSucceedsAndTheDumpHoldsImagesAndBaseFields()
        {
            var store = CreateStore("install");
            Command("addresource", "a");
            var resource = (TestResource)store.Refresh(false).Single();
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("Root"));

            // Subscribing without credential UI reports Installed.
            Assert.Equal(InstallerJob.Status.Installed, resource.Install(true, false));
            resource.DbDumpChild(doc.DocumentElement, "");

            // DbDumpChild writes a TestResource element holding an Images list and the base fields
            // that ResourceBase.DbDumpSelf writes, such as RID and FriendlyName.
            var dump = doc.DocumentElement["TestResource"];
            Assert.NotNull(dump["Images"]["Img16"]);
            Assert.Equal("install@@a", dump["RID"].InnerText);
            Assert.Equal("FriendlyName-a", dump["FriendlyName"].InnerText);
        }
    }
}
