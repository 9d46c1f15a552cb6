/*
 * Unit tests for the SSOn checker plugin, driven through registry values and environment
 * variables. Each test writes store sites, install settings and policy values, builds a new
 * SSOnCheckerPlugin, lists its tests with GetTestsInfo and runs them by their localized names with
 * RunTest. Results stay cached until the tests are listed again, so helpers list before running.
 * Store authentication tests talk to a local StoreServer that is started once per process on a
 * free loopback port. Dispose removes every key and variable the tests set, so no test sees
 * another's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Threading;
using Config;
using Microsoft.Win32;
using Obrotro.DeliveryServices.ClientAuth;
using SSOnChecker;
using Xunit;

namespace Tests
{
    public class SSOnCheckerTests : RegistryTest
    {
        /// <summary>
        /// Store sites go under this key in both hives; Site writes one subkey per store.
        /// </summary>
        private const string Sites = @"Software\Obrotro\Dazzle\Sites";
        private const string Install = @"SOFTWARE\Obrotro\Install\SSON";
        private const string ProviderOrder = @"SYSTEM\CurrentControlSet\Control\NetworkProvider\Order";
        /// <summary>
        /// Test names and messages are read from the plugin assembly's own strings, so assertions
        /// compare against exactly the text the plugin produces.
        /// </summary>
        private static readonly ResourceManager Resources = new ResourceManager("SSOnChecker.Strings", typeof(SSOnCheckerPlugin).Assembly);
        /// <summary>
        /// Zero means the store server has not been started yet; otherwise it holds the port that
        /// every store test reuses.
        /// </summary>
        private static int storePort;

        public override void Dispose()
        {
            Reg.Delete(Registry.CurrentUser, Sites);
            // Deleting these parent keys clears every value the tests below write under the
            // machine hive, including both casings of the policy path.
            Reg.Delete(Registry.LocalMachine, Sites, Install, @"Software\Obrotro\ICA Client", ProviderOrder, @"Software\Policies\Obrotro");
            Environment.SetEnvironmentVariable("URLMON_POLICY_1_1A00", null);
            Environment.SetEnvironmentVariable("URLMON_POLICY_3_1A00", null);
            base.Dispose();
        }

        private static string Text(string name)
        {
            return Resources.GetString(name);
        }

        private static void Site(RegistryKey hive, string key, string type, string name, string url)
        {
            string path = Sites + @"\" + key;
            Reg.Set(hive, path, "type", type);
            Reg.Set(hive, path, "name", name);
            // The comparison is case-sensitive: only lowercase "pna" gets configUrl, so "DS" or
            // "TEST" sites get resourcesUrl.
            Reg.Set(hive, path, type == "pna" ? "configUrl" : "resourcesUrl", url);
        }

        // The host's part: list the tests, then run them in order.
        private static Dictionary<string, TestResult> RunAll(out List<TestInfo> infos)
        {
            var checker = new SSOnCheckerPlugin();
            infos = checker.GetTestsInfo();
            // The running-process test keeps its key with a null result and is never run. The
            // others run in listing order, which lets later tests see the cached results of their
            // prerequisites.
            return infos.ToDictionary(i => i.Name, i => i.Name.Contains(Text("Test_SSOnRunning")) ? null : checker.RunTest(i.Name));
        }

        private static TestResult Run(string testName)
        {
            List<TestInfo> infos;
            // Lists every test and then picks one by localized name; an unknown name throws
            // KeyNotFoundException from the dictionary.
            return RunAll(out infos)[Text(testName)];
        }

        [Fact]
        public void StoresOfBothHivesGiveOneSuiteEachWithUniqueNames()
        {
            Site(Registry.CurrentUser, "a", "pna", "Home", "http://localhost/pna/config.xml");
            Site(Registry.CurrentUser, "b", "ds", "Home", "http://localhost/sf/resources");
            Site(Registry.CurrentUser, "c", "TEST", "Test", "test:");
            Site(Registry.LocalMachine, "d", "DS", "Home", "http://localhost/sf2/resources");

            // Four sites are written, but the "TEST" site gives no store suite. The first two
            // suites are not per-store, and the other three are the stores.
            var suites = new SSOnCheckerPlugin().GetTestsInfo().Select(i => i.Suite).Distinct().ToList();

            Assert.Equal(5, suites.Count);
            // Suite names carry the store name between apostrophes. Three stores all named "Home",
            // across both hives, become "Home", "Home (1)" and "Home (2)".
            Assert.Equal(new[] { "Home", "Home (1)", "Home (2)" }, suites.Skip(2).Select(s => s.Split('\'')[1]));
        }

        [Fact]
        public void TestPercentagesAddUpToHundredWithTheRestOnTheFirst()
        {
            Site(Registry.CurrentUser, "a", "pna", "Home", "http://localhost/pna/config.xml");

            var percents = new SSOnCheckerPlugin().GetTestsInfo().Select(i => i.PercentOfTotalTime);

            // One store yields seven tests, and their shares sum to 100: 8 + 5×6 + 62.
            Assert.Equal(new[] { 8, 6, 6, 6, 6, 6, 62 }, percents);
        }

        [Fact]
        public void SSOnInstalledNeedsFolderAndEnable()
        {
            // With no install values the check fails, and an install folder alone is still not
            // enough.
            Assert.Equal(ResultCode.Failure, Run("Test_InstalledWithSSOn").Code);

            Reg.Set(Registry.LocalMachine, Install, "InstallFolder", "/opt/sson");
            Assert.Equal(ResultCode.Failure, Run("Test_InstalledWithSSOn").Code);

            // The value "TRUE" is accepted even though other tests write "true".
            Reg.Set(Registry.LocalMachine, @"Software\Obrotro\ICA Client\SSON", "Enable", "TRUE");
            var result = Run("Test_InstalledWithSSOn");
            Assert.Equal(ResultCode.Success, result.Code);
            Assert.Equal(Text("Detail_SSOnInstalled"), result.Message);
        }

        [Fact]
        public void CredentialCaptureAndPolicies()
        {
            List<TestInfo> infos;
            var results = RunAll(out infos);
            // With no values at all, both credential capture and policy checks pass, so a missing
            // value counts as enabled.
            Assert.Equal(ResultCode.Success, results[Text("Test_LogonCredentialCapture")].Code);
            Assert.Equal(ResultCode.Success, results[Text("Test_GroupPolicy")].Code);

            Reg.Set(Registry.LocalMachine, Install, "CredentialInjectionEnabled", "false");
            Reg.Set(Registry.LocalMachine, @"SOFTWARE\Policies\Obrotro\ICA Client\Engine\Lockdown Profiles\All Regions\Lockdown\Logon\Local Credentials", "UseLocalUserAndPassword", "false");
            results = RunAll(out infos);
            Assert.Equal(ResultCode.Failure, results[Text("Test_LogonCredentialCapture")].Code);
            Assert.Equal(Text("Detail_LockdownPolicyDisabled"), results[Text("Test_GroupPolicy")].Message);

            // The SSON policy is now off while the lockdown value is still false, yet the message
            // names the group policy, so that check wins.
            Reg.Set(Registry.LocalMachine, @"Software\Policies\Obrotro\ICA Client\SSON", "Enable", "false");
            Assert.Equal(Text("Detail_GroupPolicyDisabled"), Run("Test_GroupPolicy").Message);
        }

        [Theory]
        [InlineData("PnSSOn, RDPNP", ResultCode.Success, "Detail_NetworkProviderFirstRegistered")]
        [InlineData("RDPNP,pnsson", ResultCode.Error, "Detail_NetworkProviderLateRegistered")]
        [InlineData("RDPNP,LanmanWorkstation", ResultCode.Failure, "Detail_NetworkProviderNotRegistered")]
        public void NetworkProviderOrder(string order, ResultCode code, string message)
        {
            // These install values keep the installed check passing, so the provider test is not
            // blocked by its prerequisite.
            Reg.Set(Registry.LocalMachine, Install, "InstallFolder", "/opt/sson");
            Reg.Set(Registry.LocalMachine, @"Software\Obrotro\ICA Client\SSON", "Enable", "true");
            Reg.Set(Registry.LocalMachine, ProviderOrder, "ProviderOrder", order);

            var result = Run("Test_NetworkProviderRegistration");

            Assert.Equal(code, result.Code);
            Assert.Equal(Text(message), result.Message);
        }

        [Fact]
        public void FailedPrerequisiteBlocksItsDependant()
        {
            // pnsson is first in the order, but the install values are missing, so the provider
            // test reports Error and names the failed prerequisite.
            Reg.Set(Registry.LocalMachine, ProviderOrder, "ProviderOrder", "pnsson");

            var result = Run("Test_NetworkProviderRegistration");

            Assert.Equal(ResultCode.Error, result.Code);
            Assert.Equal(string.Format(Text("Detail_ResolveBlocker_0"), Text("Test_InstalledWithSSOn")), result.Message);
        }

        [Fact]
        public void ResultsAreCachedUntilTheTestsAreListedAgain()
        {
            var checker = new SSOnCheckerPlugin();
            string installed = Text("Test_InstalledWithSSOn");
            // Listing resets the cache; the first RunTest stores a Failure.
            checker.GetTestsInfo();
            Assert.Equal(ResultCode.Failure, checker.RunTest(installed).Code);

            Reg.Set(Registry.LocalMachine, Install, "InstallFolder", "/opt/sson");
            Reg.Set(Registry.LocalMachine, @"Software\Obrotro\ICA Client\SSON", "Enable", "true");
            // The registry now satisfies the check, but the cached Failure is returned.
            Assert.Equal(ResultCode.Failure, checker.RunTest(installed).Code);

            checker.GetTestsInfo();
            Assert.Equal(ResultCode.Success, checker.RunTest(installed).Code);
        }

        [Fact]
        public void UnknownTestFails()
        {
            // Runs without listing first; the unknown name gives Failure with the name put into
            // the message.
            var result = new SSOnCheckerPlugin().RunTest("no such test");

            Assert.Equal(ResultCode.Failure, result.Code);
            Assert.Equal(string.Format(Text("Error_UnknownTest_0"), "no such test"), result.Message);
        }

        private static int StartStoreServer()
        {
            if (storePort != 0)
                return storePort;
            // Binding to port 0 lets the system pick a free port, which is read and released for
            // the server to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // A background thread lets the test process exit while the server is still running.
            // The later arguments pair a path with the methods the cases below expect it to offer.
            new Thread(() => StoreServer.Program.Main(new[] { port.ToString(), "pna=sson,explicit", "sf=explicit,IntegratedWindows", "plain=explicit", "anon=anonymous" })) { IsBackground = true }.Start();
            // The loop polls up to 100 times at 50 ms, about five seconds in all. If the server
            // never answers, the port is still returned and the assertions fail instead.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            return storePort = port;
        }

        [Theory]
        [InlineData("pna", "pna/config.xml", ResultCode.Success, "Detail_StoreAuthAllowsPassthrough")]
        [InlineData("ds", "sf/resources", ResultCode.Success, "Detail_StoreAuthAllowsPassthrough")]
        [InlineData("ds", "plain/resources", ResultCode.Failure, "Detail_StoreAuthPassthroughRequired")]
        [InlineData("ds", "anon/resources", ResultCode.Failure, "Detail_StoreAuthPassthroughRequired")]
        [InlineData("pna", "plain/config.xml", ResultCode.Failure, "Detail_StoreAuthPassthroughRequired")]
        [InlineData("ds", "missing/resources", ResultCode.Failure, "Detail_StoreUnreachable")]
        public void StoreAuthenticationMethod(string type, string path, ResultCode code, string message)
        {
            Site(Registry.CurrentUser, "s", type, "S", "http://localhost:" + StartStoreServer() + "/" + path);

            List<TestInfo> infos;
            // Only one store is configured, so its authentication test is the last one listed.
            var result = RunAll(out infos)[infos.Last().Name];

            Assert.Equal(code, result.Code);
            Assert.Equal(Text(message), result.Message);
        }

        [Fact]
        public void StoreThatDoesNotAnswerIsUnreachable()
        {
            // The port is released before use, so nothing listens there and connections are
            // refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closed = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + closed;
            Site(Registry.CurrentUser, "s", "ds", "S", url + "/sf/resources");
            Site(Registry.CurrentUser, "p", "pna", "P", url + "/pna/config.xml");

            var checker = new SSOnCheckerPlugin();
            for (int run = 0; run < 2; run++) // the host lists the tests before each run: a store that did not answer is asked again
            {
                checker.GetTestsInfo();
                // Per-store test names embed the store as "name (url)".
                foreach (string store in new[] { "S (" + url + "/sf/resources)", "P (" + url + "/pna/config.xml)" })
                    Assert.Equal(Text("Detail_StoreUnreachable"), checker.RunTest(String.Format(Text("Test_StoreAuthMethod_0"), store)).Message);
            }
        }

        // localhost is in the intranet zone, 127.0.0.1 in the Internet zone (Mono's zones)
        [Theory]
        [InlineData("localhost", "URLMON_POLICY_1_1A00", "0x00000", ResultCode.Success)]
        [InlineData("localhost", "URLMON_POLICY_1_1A00", "0x20000", ResultCode.Success)]
        [InlineData("127.0.0.1", "URLMON_POLICY_3_1A00", "0x20000", ResultCode.Failure)]
        [InlineData("127.0.0.1", "URLMON_POLICY_3_1A00", "0x10000", ResultCode.Failure)]
        [InlineData("127.0.0.1", "URLMON_POLICY_1_1A00", "0x00000", ResultCode.Error)]
        public void StoreInternetZoneSettings(string host, string variable, string policy, ResultCode code)
        {
            Site(Registry.CurrentUser, "s", "ds", "S", "http://" + host + "/sf/resources");
            Environment.SetEnvironmentVariable(variable, policy);

            List<TestInfo> infos;
            var result = RunAll(out infos)[String.Format(Text("Test_StoreInternetSettings_0"), "S (http://" + host + "/sf/resources)")];

            Assert.Equal(code, result.Code);
        }

        [Fact]
        public void ChallengeParsing()
        {
            // The header lists several schemes, and ObrotroAuth is picked out of them. Its values
            // may use single or double quotes and be split by spaces or commas. The locations
            // value is split on '|', and a missing reason stays null.
            var challenge = ObrotroAuthChallenge.Parse(
                "Negotiate, ObrotroAuth realm=\"Store One\", reqtokentemplate='tpl' locations=\"http://a/token|http://b/token\",serviceroot-hint=\"http://a/\"",
                new Uri("http://a/resources"));

            Assert.Equal("Store One", challenge.Realm);
            Assert.Equal("tpl", challenge.RequiredTokenTemplate);
            Assert.Equal(new[] { "http://a/token", "http://b/token" }, challenge.Locations);
            Assert.Equal("http://a/", challenge.ServiceRootHint);
            Assert.Null(challenge.Reason);
            // A header without ObrotroAuth gives null rather than throwing, but an empty header
            // throws ArgumentNullException.
            Assert.Null(ObrotroAuthChallenge.Parse("Basic realm=\"x\"", null));
            Assert.Throws<ArgumentNullException>(() => ObrotroAuthChallenge.Parse("", null));
            Assert.Empty(PairParser.ParsePairs("no pairs here"));
        }
    }
}
