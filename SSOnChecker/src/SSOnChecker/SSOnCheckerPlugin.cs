/*
 * Runs a set of single sign-on diagnostics and reports them to a host through Config.IChecker. The
 * constructor builds fixed install and policy suites plus one suite per discovered store, then
 * indexes every test by name. GetTestsInfo lists the tests with each one's share of the estimated
 * run time, and it also clears cached results to start a new run. RunTest looks a test up by name,
 * runs its prerequisite first, and caches every result, so within one run each test executes at
 * most once. Individual checks read registry values, list named pipes, or query store servers.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace SSOnChecker
{
    /// <summary>
    /// A store whose server-side and local passthrough settings are checked. The query methods may
    /// throw, and the checks turn that into a result.
    /// </summary>
    public interface IStore
    {
        string Name { get; set; }
        Uri Url { get; }
        bool IsPassthroughEnabledOnServer();
        List<string> GetAvailableAuthMethods();
        bool IsPassthroughAllowed();
    }


    public class SSOnCheckerPlugin : Config.IChecker
    {
        private readonly List<SSOnTestSuite> testSuites;
        /// <summary>
        /// Keyed by display name. If two tests share a name, the later one replaces the earlier
        /// one.
        /// </summary>
        private readonly Dictionary<string, SSOnTestCase> nameToTestDict = new Dictionary<string, SSOnTestCase>();
        /// <summary>
        /// Holds each test's result until GetTestsInfo starts a new run, so prerequisites shared by
        /// several tests run only once.
        /// </summary>
        private readonly Dictionary<string, SSOnTestResult> resultCache = new Dictionary<string, SSOnTestResult>();

        /// <summary>
        /// Suites and stores are fixed here, so stores discovered after construction are not
        /// tested.
        /// </summary>
        public SSOnCheckerPlugin()
        {
            testSuites = ListTestSuites();
            foreach (SSOnTestSuite suite in testSuites)
            {
                foreach (SSOnTestCase test in suite.Tests)
                {
                    nameToTestDict[test.Name] = test;
                }
            }
        }

        private static List<SSOnTestSuite> TestSuitesList(params SSOnTestSuite[] suites)
        {
            return new List<SSOnTestSuite>(suites);
        }

        private static List<SSOnTestSuite> ListTestSuites()
        {
            // Kept in a variable because the same name is the prerequisite key for the network
            // provider and running checks, which become Blocked when the install check fails.
            var testInstalled = Strings.Test_InstalledWithSSOn;
            var suites =
                TestSuitesList(
                    new SSOnTestSuite(Strings.Suite_SSOnInstall,
                                new SSOnTestCase(testInstalled, CheckSSOnInstalled, TimeSpan.FromMilliseconds(100)),
                                new SSOnTestCase(Strings.Test_LogonCredentialCapture, CheckCredentialCapture, TimeSpan.FromMilliseconds(100)),
                                new SSOnTestCase(Strings.Test_NetworkProviderRegistration, testInstalled, CheckPnSSOnRegistered, TimeSpan.FromMilliseconds(100)),
                                new SSOnTestCase(Strings.Test_SSOnRunning, testInstalled, CheckIsSSOnRunning, TimeSpan.FromMilliseconds(100))
                                ),
                    new SSOnTestSuite(Strings.Suite_Policy,
                                new SSOnTestCase(Strings.Test_GroupPolicy, CheckSSOnGPO, TimeSpan.FromMilliseconds(100))
                                )
                );

            var stores = StoreDiscovery.GetStoresWithUniqueNames();
            var storeSuites = new List<SSOnTestSuite>();
            foreach (var store in stores)
            {
                var storeNameAndUrl = String.Format("{0} ({1})", store.Name, store.Url);
                storeSuites.Add(new SSOnTestSuite(String.Format(Strings.Suite_StoreConfig_0, store.Name),
                                        new SSOnTestCase(String.Format(Strings.Test_StoreInternetSettings_0, storeNameAndUrl), () => CheckLocalInternetAutomaticLogonSettingsForStore(store), TimeSpan.FromMilliseconds(100)),
                                        new SSOnTestCase(String.Format(Strings.Test_StoreAuthMethod_0, storeNameAndUrl), () => CheckServerDomainPassthroughSettingsForStore(store), TimeSpan.FromMilliseconds(1000))
                                        ));
            }

            var combined = new List<SSOnTestSuite>();
            combined.AddRange(suites);
            combined.AddRange(storeSuites);
            return combined;
        }

        public List<Config.TestInfo> GetTestsInfo()
        {
            resultCache.Clear();

            // With no tests, totalTime stays zero, but the division below is never reached because
            // the loops are empty.
            var totalTime = TimeSpan.Zero;
            foreach (var suite in testSuites)
            {
                foreach (var test in suite.Tests)
                {
                    totalTime += test.EstimatedDuration;
                }
            }

            var infos = new List<Config.TestInfo>();
            foreach (var suite in testSuites)
            {
                foreach (var test in suite.Tests)
                {
                    var testInfo = new Config.TestInfo();
                    testInfo.Name = test.Name;
                    testInfo.Suite = suite.Name;
                    // Integer truncation example: six 100 ms tests plus one 1000 ms test give 1600
                    // ms in total. Each short test gets 6 and the long one 62, which sums to 98.
                    testInfo.PercentOfTotalTime = (int)((test.EstimatedDuration.TotalMilliseconds * 100) / totalTime.TotalMilliseconds);
                    infos.Add(testInfo);
                }
            }

            // Adds the rounding remainder to the first test so the percentages sum to exactly 100.
            // In the example above, the first test gets 100 - 98 + 6 = 8.
            if (infos.Count > 0)
            {
                var assignedPercent = 0;
                foreach (var info in infos)
                {
                    assignedPercent += info.PercentOfTotalTime;
                }
                var firstPercent = infos[0].PercentOfTotalTime;
                infos[0].PercentOfTotalTime = 100 - assignedPercent + firstPercent;
            }
            return infos;
        }

        public Config.TestResult RunTest(string testName)
        {
            var test = Utils.GetValueOrDefault(nameToTestDict, testName);
            // An unknown name is reported as a Failure result instead of throwing.
            if (test == null)
            {
                return new Config.TestResult
                {
                    Message = String.Format(Strings.Error_UnknownTest_0, testName),
                    Code = Config.ResultCode.Failure
                };
            }

            var result = RunTest(test);

            return new Config.TestResult
            {
                Code = SSOnTestResult.StatusToCode(result.Status),
                Message = result.Message
            };
        }

        private SSOnTestResult RunTest(SSOnTestCase test)
        {
            // Returns a cached result without running the test again, including a Blocked result.
            var result = Utils.GetValueOrDefault(resultCache, test.Name);
            if (result != null)
            {
                return result;
            }

            if (test.PrerequisiteTestCase != null)
            {
                var prerequisite = Utils.GetValueOrDefault(nameToTestDict, test.PrerequisiteTestCase);
                var prerequisiteResult = RunTest(prerequisite);
                // A Failed or Blocked prerequisite blocks this test without executing it, so
                // blocking chains through dependent tests. PassedWithIssues does not block.
                if (prerequisiteResult.Status == SSOnTestStatus.Failed || prerequisiteResult.Status == SSOnTestStatus.Blocked)
                {
                    result = SSOnTestResult.Blocked(String.Format(Strings.Detail_ResolveBlocker_0, prerequisite.Name));
                    resultCache[test.Name] = result;
                    return result;
                }
            }

            result = test.Execute();
            resultCache[test.Name] = result;
            return result;
        }

        /// <summary>
        /// Any exception from the server query, such as an unreachable store, becomes Failed.
        /// </summary>
        private static SSOnTestResult CheckServerDomainPassthroughSettingsForStore(IStore store)
        {
            try
            {
                if (!store.IsPassthroughEnabledOnServer())
                {
                    return SSOnTestResult.Failed(Strings.Detail_StoreAuthPassthroughRequired);
                }

                return SSOnTestResult.Passed(Strings.Detail_StoreAuthAllowsPassthrough);
            }
            catch
            {
                return SSOnTestResult.Failed(Strings.Detail_StoreUnreachable);
            }
        }

        /// <summary>
        /// Unlike the server check, an exception here only downgrades the result to
        /// PassedWithIssues.
        /// </summary>
        private static SSOnTestResult CheckLocalInternetAutomaticLogonSettingsForStore(IStore store)
        {
            try
            {
                if (!store.IsPassthroughAllowed())
                {
                    return SSOnTestResult.Failed(Strings.Detail_InternetSettingsAutoLogonDisabled);
                }

                return SSOnTestResult.Passed(Strings.Detail_InternetSettingsAutoLogonEnabled);
            }
            catch
            {
                return SSOnTestResult.PassedWithIssues(Strings.Detail_InternetSettingsAutoLogonWarning);
            }
        }

        private static SSOnTestResult CheckSSOnInstalled()
        {
            // Both an empty InstallFolder value and a disabled Enable policy produce the same
            // not-installed message. Enable defaults to false, so an absent value fails.
            var installFolder = Dependencies.Registry.GetValueOrEmptyString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Install\SSON\", "InstallFolder");
            if (string.IsNullOrEmpty(installFolder))
            {
                return SSOnTestResult.Failed(Strings.Detail_SSOnNotInstalled);
            }

            var enableSson = Dependencies.Registry.ReadPolicy(@"HKEY_LOCAL_MACHINE\Software\Obrotro\ICA Client\SSON\", "Enable", false);
            if (!enableSson)
            {
                return SSOnTestResult.Failed(Strings.Detail_SSOnNotInstalled);
            }

            return SSOnTestResult.Passed(Strings.Detail_SSOnInstalled);
        }

        private static SSOnTestResult CheckCredentialCapture()
        {
            // Defaults to true, so an absent value counts as enabled.
            var useCredentialInjection = Dependencies.Registry.ReadPolicy(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Install\SSON\", "CredentialInjectionEnabled", true);
            if (!useCredentialInjection)
            {
                return SSOnTestResult.Failed(Strings.Detail_CredCaptureDisabled);
            }

            return SSOnTestResult.Passed(Strings.Detail_CredCaptureEnabled);
        }

        private static SSOnTestResult CheckSSOnGPO()
        {
            // Both policies default to true, so passing only needs the values to be absent. The
            // Enable policy is checked before the lockdown value.
            var ssonEnabled = Dependencies.Registry.ReadPolicy(@"HKEY_LOCAL_MACHINE\Software\Policies\Obrotro\ICA Client\SSON\", "Enable", true);
            if (!ssonEnabled)
            {
                return SSOnTestResult.Failed(Strings.Detail_GroupPolicyDisabled);
            }

            var omitCredPage = Dependencies.Registry.ReadPolicy(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Obrotro\ICA Client\Engine\Lockdown Profiles\All Regions\Lockdown\Logon\Local Credentials\", "UseLocalUserAndPassword", true);
            if (!omitCredPage)
            {
                return SSOnTestResult.Failed(Strings.Detail_LockdownPolicyDisabled);
            }

            return SSOnTestResult.Passed(Strings.Detail_GroupPolicyEnabled);
        }

        private static SSOnTestResult CheckPnSSOnRegistered()
        {
            // ProviderOrder is a comma-separated list. For example, "RDPNP, PnSson
            // ,LanmanWorkstation" trims and lowercases to rdpnp, pnsson, lanmanworkstation, which
            // contains pnsson but not first, so the result is PassedWithIssues. A missing value
            // yields an empty list and Failed.
            var value = Dependencies.Registry.GetValueOrEmptyString(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\NetworkProvider\Order\", "ProviderOrder");
            var providers = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var trimmed = new List<String>();
            foreach (var provider in providers)
            {
                trimmed.Add(provider.Trim().ToLowerInvariant());
            }

            if (!trimmed.Contains("pnsson"))
            {
                return SSOnTestResult.Failed(Strings.Detail_NetworkProviderNotRegistered);
            }
            else if (trimmed.Count > 0 && trimmed[0] != "pnsson")
            {
                return SSOnTestResult.PassedWithIssues(Strings.Detail_NetworkProviderLateRegistered);
            }
            return SSOnTestResult.Passed(Strings.Detail_NetworkProviderFirstRegistered);
        }

        private static SSOnTestResult CheckIsSSOnRunning()
        {
            // The pipe name ends with the session id as eight uppercase hex digits, so session 26
            // gives \\.\pipe\SSON0000001A.
            var sessionId = Process.GetCurrentProcess().SessionId;
            var pipe = @"\\.\pipe\SSON" + sessionId.ToString("X8");

            // Lists the pipe namespace. Contains compares exactly, so a listed entry must match
            // the built name character for character.
            var pipes = new List<string>(Directory.GetFiles(@"\\.\pipe\"));
            if (!pipes.Contains(pipe))
            {
                return SSOnTestResult.Failed(Strings.Detail_SSonSvrNotRunning);
            }

            return SSOnTestResult.Passed(Strings.Detail_SSonSvrRunning);
        }
    }
}
