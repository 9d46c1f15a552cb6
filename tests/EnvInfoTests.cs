/*
 * Tests for GalretiaEnvInfo, which gathers machine details into CSV files and a log under an
 * output folder. Each test builds its inputs in a fresh temporary folder: WMI instance XML files
 * in a repository folder named by WMI_REPOSITORY, a data folder named by XDG_DATA_HOME, a config
 * XML, and registry values. It then runs one collector, or all of them through Collect, and reads
 * back the files it wrote. The log, Obrotro binaries, uninstall entries, registry hives,
 * environment variables, hotfixes and event logs are each checked against those inputs, and the
 * ConvertToCsv quoting rules are checked directly. Dispose clears the environment variables, keys
 * and folder so the next test starts empty.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using EnvInfo;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Inherits RegistryTest so that any top registry root that was missing before the test is
    /// removed again afterwards, including roots the code under test creates.
    /// </summary>
    public class EnvInfoTests : RegistryTest
    {
        private const string TestKey = @"Software\ObrotroEnvInfoTests";
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own uniquely named
        /// folder and cannot read files left by another test.
        /// </summary>
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "EnvInfoTests-" + Guid.NewGuid())).FullName;
        private readonly string output;
        private readonly string config;

        public EnvInfoTests()
        {
            output = Path.Combine(root, "out");
            config = Path.Combine(root, "config.xml");
            string repository = Directory.CreateDirectory(Path.Combine(root, "wmi")).FullName;
            // The collectors read WMI classes from this folder, one XML file per class, holding
            // the instances written just below.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
            // ObrotroBinariesAreListed creates data/Obrotro/bin under this folder and expects the
            // binaries found there to be listed.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            File.WriteAllText(Path.Combine(repository, "Win32_Environment.xml"),
                "<instances><Win32_Environment Name=\"PATH\" VariableValue=\"C:\\Windows,C:\\Tools\" /></instances>");
            File.WriteAllText(Path.Combine(repository, "win32_quickfixengineering.xml"),
                "<instances><Win32_QuickFixEngineering HotFixID=\"KB100\" /></instances>");
            // Events are dated 0, 2 and 3 days back. With Days="3" in the config, the Application
            // log should keep the 0- and 2-day entries and drop the 3-day one. The System item has
            // no Days, so the default of 1 day keeps only "sys now".
            File.WriteAllText(Path.Combine(repository, "Win32_NTLogEvent.xml"), "<instances>" +
                Event("Application", 0, "app now") + Event("Application", 2, "app two days") + Event("Application", 3, "app old") +
                Event("System", 0, "sys now") + Event("System", 2, "sys two days") + Event("Security", 0, "sec now") + "</instances>");
            // Both API items read the same key and differ only in Recurse. Each one's Text names
            // its CSV file (All.csv and Top.csv), so the tests can compare the two.
            File.WriteAllText(config, "<Config>" +
                "<Item CommandType=\"WMI_EVENTLOG\" Text=\"Application Event Log\" Days=\"3\" />" +
                "<Item CommandType=\"WMI_EVENTLOG\" Text=\"System Event Log\" />" +
                "<Item CommandType=\"API\" Name=\"Tests\" Text=\"All\" Key=\"HKEY_CURRENT_USER\\" + TestKey + "\" Recurse=\"True\" GetValue=\"True\" />" +
                "<Item CommandType=\"API\" Name=\"Tests\" Text=\"Top\" Key=\"HKEY_CURRENT_USER\\" + TestKey + "\" Recurse=\"False\" GetValue=\"True\" />" +
                "</Config>");
        }

        public override void Dispose()
        {
            // Setting the variables to null removes them from the process environment, so a later
            // test starts without them.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Reg.Delete(Registry.CurrentUser, TestKey);
            // These are the two uninstall entries that ObrotroInstalledComponentsAreListed writes
            // under HKLM.
            Reg.Delete(Registry.LocalMachine, Uninstall + "ObrotroEnvInfoTests", Uninstall + "OtherEnvInfoTests");
            Directory.Delete(root, true);
            // Runs last, after this class's own deletes, so the base class only has to remove
            // roots that are still there.
            base.Dispose();
        }

        private static string Event(string log, int daysAgo, string message)
        {
            // Builds a CIM DATETIME string: 14 digits, six fractional digits and a UTC offset in
            // minutes, here zero because the time is taken from UtcNow. The invariant culture
            // keeps the digits and calendar the same on every machine.
            string time = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMddHHmmss}.000000-000", DateTime.UtcNow.AddDays(-daysAgo));
            return "<Win32_NTLogEvent LogFile=\"" + log + "\" TimeGenerated=\"" + time + "\" Message=\"" + message + "\" />";
        }

        private string Read(string name, string folder = null)
        {
            // Single fails the test if the file is missing or appears more than once anywhere
            // under the folder, so the name must match exactly one output file.
            string file = Directory.GetFiles(folder ?? output, name, SearchOption.AllDirectories).Single();
            // FileShare.ReadWrite lets this open succeed while the code under test may still hold
            // the file open for writing, as it may the log.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void ConstructionOpensTheLogAndReadsEventLogDays()
        {
            // Constructing the object is enough to write the log and record the Days value from
            // the config. A missing config file gives "Use Default" and 1 day.
            new GalretiaEnvInfo(output, config);
            Assert.Contains("ApplicationEventLog Days = 3", Read("EnvInfo.log"));

            string other = Path.Combine(root, "other");
            new GalretiaEnvInfo(other, Path.Combine(root, "none.xml"));
            string log = Read("EnvInfo.log", other);
            Assert.Contains("Use Default", log);
            Assert.Contains("ApplicationEventLog Days = 1", log);

            string locked = Path.Combine(root, "locked");
            // A directory named EnvInfo.log takes the place of the log file, so creating the log
            // must fail and the constructor is expected to throw.
            Directory.CreateDirectory(Path.Combine(locked, "EnvInfo.log"));
            Assert.ThrowsAny<Exception>(() => new GalretiaEnvInfo(locked, config));
        }

        [Fact]
        public void ObrotroBinariesAreListed()
        {
            // lib.dll goes into the parent Obrotro folder and client.exe into bin, so both folders
            // are searched. notes.txt must not appear, since exactly two rows are expected.
            string folder = Directory.CreateDirectory(Path.Combine(root, "data", "Obrotro", "bin")).FullName;
            File.WriteAllText(Path.Combine(folder, "client.exe"), "MZ");
            File.WriteAllText(Path.Combine(folder, "..", "lib.dll"), "lib");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "no");

            new GalretiaEnvInfo(output, config).CollectObrotroBinary();

            var lines = Read("Obrotro Binary.csv").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("\"Name\",\"Size (Bytes)\",\"Last Modified\",\"Directory\"", lines[0]);
            // Cuts each row just after its second comma, keeping name and size. For example,
            // "client.exe,2,<time>,..." becomes "client.exe,2,". The sizes come from the 2-byte
            // "MZ" and 3-byte "lib" contents, and sorting makes the listing order irrelevant.
            Assert.Equal(new[] { "client.exe,2,", "lib.dll,3," }, lines.Skip(1).Select(l => l.Substring(0, l.IndexOf(',', l.IndexOf(',') + 1) + 1)).OrderBy(l => l));
            Assert.EndsWith(",\"" + folder + "\"", lines.Single(l => l.StartsWith("client.exe")));
        }

        [Fact]
        public void ObrotroInstalledComponentsAreListed()
        {
            // Only the entry whose Publisher is the Obrotro one should be listed. Its DisplayName
            // contains a comma, so the CSV must quote it.
            Reg.Set(Registry.LocalMachine, Uninstall + "ObrotroEnvInfoTests", "Publisher", "Obrotro Systems");
            Reg.Set(Registry.LocalMachine, Uninstall + "ObrotroEnvInfoTests", "DisplayName", "Receiver, full");
            Reg.Set(Registry.LocalMachine, Uninstall + "ObrotroEnvInfoTests", "DisplayVersion", "4.2");
            Reg.Set(Registry.LocalMachine, Uninstall + "OtherEnvInfoTests", "Publisher", "Other");
            Reg.Set(Registry.LocalMachine, Uninstall + "OtherEnvInfoTests", "DisplayName", "Other app");

            new GalretiaEnvInfo(output, config).CollectObrotroInstalledComponents();

            string csv = Read("Obrotro Installed Components.csv");
            Assert.Contains("\"Receiver, full\",4.2", csv);
            Assert.DoesNotContain("Other app", csv);
        }

        [Fact]
        public void RegistryHivesFromTheConfigWithEveryValueKind()
        {
            // Each kind has its own text form: 42 (0x2A) as 8 hex digits for DWord and 16 for
            // QWord, bytes as hex pairs, multi-strings joined by commas and quoted, and strings
            // with inner quotes doubled.
            Reg.Set(Registry.CurrentUser, TestKey, "dword", 42, RegistryValueKind.DWord);
            Reg.Set(Registry.CurrentUser, TestKey, "qword", 42L, RegistryValueKind.QWord);
            Reg.Set(Registry.CurrentUser, TestKey, "binary", new byte[] { 1, 2, 255 }, RegistryValueKind.Binary);
            Reg.Set(Registry.CurrentUser, TestKey, "multi", new[] { "a", "b" }, RegistryValueKind.MultiString);
            Reg.Set(Registry.CurrentUser, TestKey, "text", "say \"hi\"");
            Reg.Set(Registry.CurrentUser, TestKey + @"\Sub", "inner", "x");

            new GalretiaEnvInfo(output, config).CollectRegistryHives();

            string all = Read("All.csv");
            // Takes the path from the key's own Name, minus the hive prefix, so the expected text
            // uses the casing the registry reports.
            string path = Registry.CurrentUser.OpenSubKey(TestKey).Name.Substring("HKEY_CURRENT_USER\\".Length);
            Assert.StartsWith("\"RegistryPath\",\"Path\",\"Name\",\"Kind\",\"Value\"", all);
            Assert.Contains("HiveKeyCurrentUser," + path + ",dword,DWord,\"0000002A\"", all);
            Assert.Contains(",qword,QWord,\"000000000000002A\"", all);
            Assert.Contains(",binary,Binary,\"0102FF\"", all);
            Assert.Contains(",multi,MultiString,\"a,b\"", all);
            Assert.Contains(",text,String,\"say \"\"hi\"\"\"", all);
            // The subkey row is matched without regard to case. Top.csv, which is not recursive,
            // must leave out the subkey's value.
            Assert.Contains(path + "\\sub,inner,String,x", all, StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("inner", Read("Top.csv"));
        }

        [Fact]
        public void RegistryHivesWithoutConfigUseTheBuiltInKeys()
        {
            // With a null config the built-in key list is used, and the value written under HKLM
            // Software\Obrotro should show up in Obrotro.csv.
            Reg.Set(Registry.LocalMachine, @"Software\Obrotro", "EnvInfoTests", "built in");
            try
            {
                new GalretiaEnvInfo(output, null).CollectRegistryHives();

                Assert.Contains(",EnvInfoTests,String,built in", Read("Obrotro.csv"));
            }
            finally
            {
                // Only the value is deleted, because the key may have existed before the test. If
                // it did not, RegistryTest removes the root.
                Registry.LocalMachine.OpenSubKey(@"Software\Obrotro", true).DeleteValue("EnvInfoTests");
            }
        }

        [Fact]
        public void EnvironmentVariablesAndHotfixesFromWmi()
        {
            var info = new GalretiaEnvInfo(output, null);
            info.CollectEnvVariables();
            info.CollectMSFTHotfix();

            var variables = Read("EnvVariables.csv").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("\"__CLASS\",\"Name\",\"VariableValue\",\"Scope\",\"Path\"", variables[0]);
            // The PATH value contains a comma, so it is quoted. The Scope column holds the WMI
            // namespace root\cimv2.
            Assert.StartsWith("Win32_Environment,PATH,\"C:\\Windows,C:\\Tools\",root\\cimv2,", variables[1]);
            Assert.Contains("Win32_QuickFixEngineering,KB100,", Read("Microsoft HotFix.csv"));
        }

        [Fact]
        public void EventLogsWithinTheConfiguredDays()
        {
            var info = new GalretiaEnvInfo(output, config);
            info.CollectAppEventLog();
            info.CollectSysEventLog();
            info.CollectSecuEventLog();

            string application = Read("Application Event Log.csv");
            Assert.Contains("app now", application);
            Assert.Contains("app two days", application);
            Assert.DoesNotContain("app old", application);
            string system = Read("System Event Log.csv");
            Assert.Contains("sys now", system);
            Assert.DoesNotContain("sys two days", system);
            // Checks that each CSV holds only events from its own log file, with no Application
            // event in the System file.
            Assert.DoesNotContain("app", system);
            Assert.Contains("sec now", Read("Security Event Log.csv"));
        }

        [Fact]
        public void CollectRunsEveryCollectorAndASecondRunOverwrites()
        {
            Reg.Set(Registry.CurrentUser, TestKey, "run", "first");
            // Collect runs every collector. The log gets a "Thread n Done" line for threads 1 to 5
            // and a final "Collect Done", and the outputs and the log are left read-only.
            new GalretiaEnvInfo(output, config).Collect();

            string log = Read("EnvInfo.log");
            for (int thread = 1; thread <= 5; thread++)
                Assert.Contains("Thread " + thread + " Done", log);
            Assert.Contains("Collect Done", log);
            string top = Directory.GetFiles(output, "Top.csv", SearchOption.AllDirectories).Single();
            Assert.True(new FileInfo(top).IsReadOnly);
            Assert.True(new FileInfo(Path.Combine(output, "EnvInfo.log")).IsReadOnly);

            Reg.Set(Registry.CurrentUser, TestKey, "run", "second");
            // A second run over the same read-only outputs must still succeed and replace their
            // contents, so "first" disappears from Top.csv.
            new GalretiaEnvInfo(output, config).Collect();

            Assert.Contains(",run,String,second", Read("Top.csv"));
            Assert.DoesNotContain("first", Read("Top.csv"));
            Assert.Contains("app now", Read("Application Event Log.csv"));
        }

        /// <summary>
        /// Null gives an empty string. A comma, a double quote, CR or LF wraps the value in quotes,
        /// and inner quotes are doubled. Other values pass through unchanged.
        /// </summary>
        [Theory]
        [InlineData(null, "")]
        [InlineData("plain", "plain")]
        [InlineData("a,b", "\"a,b\"")]
        [InlineData("say \"hi\"", "\"say \"\"hi\"\"\"")]
        [InlineData("l1\r\nl2", "\"l1\r\nl2\"")]
        [InlineData("a\rb", "\"a\rb\"")]
        [InlineData("a\nb", "\"a\nb\"")]
        [InlineData("end\r", "\"end\r\"")]
        public void ConvertToCsvRules(string value, string expected)
        {
            Assert.Equal(expected, new GalretiaEnvInfo(output, config).ConvertToCsv(value));
        }
    }
}
