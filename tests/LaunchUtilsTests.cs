/*
 * Tests for ICALaunchUtils, CCM and Extensions.DownloadClient, driven by settings in the static
 * Dazzle.Config, which the constructor resets before every test. GenerateLaunchFile is checked on
 * the launch file it writes to the temp directory: the encoding header, where the command line
 * goes, the launcher, session sharing, and hotkeys in live-in-desktop mode. LaunchViaFile and
 * DownloadClient are checked by pointing the client or browser at a shell script that records its
 * arguments, which WaitFor then reads back. Other tests cover the CCM session counts, launch
 * spacing, reading InitialProgram, and short path names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dazzle;
using Dazzle.LaunchUtils;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class LaunchUtilsTests : RegistryTest
    {
        private const string PnaKey = @"Software\Obrotro\Program Neighborhood Agent";
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "LaunchUtilsTests-" + Guid.NewGuid())).FullName;

        public LaunchUtilsTests()
        {
            // Dazzle.Config is static and the tests change it, so every setting a test depends on
            // is restored here.
            Dazzle.Config.TempDirectory = dir;
            Dazzle.Config.ICALaunchMethod = ICALaunchMethod.WFICA;
            Dazzle.Config.LiveInDesktopMode = false;
            Dazzle.Config.RewriteICAForLiveInDesktopMode = false;
            Dazzle.Config.DisableSessionSharing = false;
            Dazzle.Config.DelayBetweenICALaunchs = TimeSpan.Zero;
            // Clears the "sdk" sessions left by earlier tests, so that session counts start at
            // zero.
            CCM.DisconnectAllSessions("sdk");
        }

        public override void Dispose()
        {
            Reg.Delete(Registry.CurrentUser, PnaKey);
            Directory.Delete(dir, true);
            base.Dispose();
        }

        private string Generate(string content, string cmdline, out string file)
        {
            string quoted;
            // The file path comes back wrapped in double quotes. Trimming them gives a path that
            // can be read.
            string result = ICALaunchUtils.GenerateLaunchFile(content, cmdline, out quoted);
            Assert.StartsWith("\"", quoted);
            file = File.ReadAllText(quoted.Trim('"'));
            return result;
        }

        // A client or browser stand-in: a script that writes its arguments to a file.
        private string RecordingProgram(out string output)
        {
            string script = Path.Combine(dir, "record.sh");
            output = Path.Combine(dir, "args.txt");
            // The script writes all its arguments on one line. chmod makes it executable, which
            // requires a Unix-like host.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > '" + output + "'\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            return script;
        }

        private static string WaitFor(string file)
        {
            // The program runs on its own, so this polls up to 100 times, 50 ms apart, for about 5
            // s in all. The extra sleep gives the write time to finish after the file appears, and
            // Trim drops the newline that echo adds.
            for (int i = 0; i < 100 && !File.Exists(file); i++)
                Thread.Sleep(50);
            Thread.Sleep(50);
            return File.ReadAllText(file).Trim();
        }

        [Fact]
        public void GenerateLaunchFileWritesUtf8FileInTheResourceCache()
        {
            string content;
            string cmdline = Generate("[App]\r\nAddress=host\r\n", @"C:\docs\a.txt", out content);

            // A local path is turned into a \\Client\ path. The file gains an [Encoding] section
            // with UTF8 at the top, and LongCommandLine is inserted right after the section
            // header.
            Assert.Equal(@"\\Client\C:\docs\a.txt", cmdline);
            Assert.Equal("[Encoding]\r\nInputEncoding=UTF8\r\n\r\n[App]\r\nLongCommandLine=\\\\Client\\C:\\docs\\a.txt\r\nAddress=host\r\n", content);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PnaKey))
            {
                // The temp directory is also recorded as the Resource Cache value under the user's
                // Program Neighborhood Agent key.
                Assert.Equal(dir, key.GetValue("Resource Cache"));
            }
            Assert.Single(Directory.GetFiles(dir, "*.ica"));
        }

        /// <summary>
        /// In each case, expected must appear in the file and absent, when given, must not. With
        /// WFICA, an existing LongCommandLine or CommandLine is filled in, and a file with bare LF
        /// line endings keeps them. With WFCRun the command is kept out of the file and any
        /// encoding becomes UTF8. Launcher=SSP is added before LaunchReference, joined by a bare
        /// LF, unless a Launcher is already there.
        /// </summary>
        [Theory]
        [InlineData(ICALaunchMethod.WFICA, "[A]\r\nLongCommandLine=\r\nAddress=h\r\n", "LongCommandLine=cmd\r\nAddress=h", null)]
        [InlineData(ICALaunchMethod.WFICA, "[A]\r\nCommandLine=\r\nAddress=h\r\n", "CommandLine=cmd\r\nAddress=h", "LongCommandLine")]
        [InlineData(ICALaunchMethod.WFICA, "[A]\nAddress=h\n", "[A]\nLongCommandLine=cmd\nAddress=h", null)]
        [InlineData(ICALaunchMethod.WFCRun, "[A]\r\nAddress=h\r\n", "[A]\r\nAddress=h", "cmd")]
        [InlineData(ICALaunchMethod.WFCRun, "[Encoding]\r\nInputEncoding=ISO8859_1\r\n\r\n[A]\r\n", "[Encoding]\r\nInputEncoding=UTF8\r\n\r\n[A]\r\n", "ISO8859_1")]
        [InlineData(ICALaunchMethod.WFCRun, "[A]\r\nLaunchReference=X\r\n", "Launcher=SSP\nLaunchReference=X", null)]
        [InlineData(ICALaunchMethod.WFCRun, "[A]\r\nLauncher=Web\r\nLaunchReference=X\r\n", "Launcher=Web\r\nLaunchReference=X", "SSP")]
        public void GenerateLaunchFileRules(ICALaunchMethod method, string ica, string expected, string absent)
        {
            Dazzle.Config.ICALaunchMethod = method;
            string content;
            Generate(ica, "cmd", out content);

            Assert.Contains(expected, content);
            if (absent != null)
                Assert.DoesNotContain(absent, content);
        }

        [Fact]
        public void GenerateLaunchFileDisablesSessionSharingWhenAsked()
        {
            // With sharing disabled, the key is renamed with a Disabled_ prefix and its value
            // kept.
            Dazzle.Config.DisableSessionSharing = true;
            string content;
            Generate("[A]\r\nSessionsharingKey=4\r\nAddress=h\r\n", null, out content);

            Assert.Contains("\r\nDisabled_SessionsharingKey=4\r\n", content);
        }

        [Fact]
        public void GenerateLaunchFileClearsHotkeysInLiveInDesktopMode()
        {
            // Live-in-desktop mode alone leaves the hotkeys as they are. With the rewrite setting
            // also on, each hotkey up to Hotkey13Shift is set to (none), and a [WFClient] section
            // is added right after [Encoding] when the file has none.
            Dazzle.Config.ICALaunchMethod = ICALaunchMethod.WFCRun;
            Dazzle.Config.LiveInDesktopMode = true;
            string content;
            Generate("[WFClient]\r\nHotkey1Char=F1\r\nVersion=2\r\n\r\n[A]\r\n", null, out content);
            Assert.Contains("\r\nHotkey1Char=F1\r\n", content);
            Assert.DoesNotContain("Hotkey2Char", content);

            Dazzle.Config.RewriteICAForLiveInDesktopMode = true;
            Generate("[WFClient]\r\nHotkey1Char=F1\r\nVersion=2\r\n\r\n[A]\r\n", null, out content);
            Assert.Contains("\r\nHotkey1Char=(none)\r\n", content);
            Assert.Contains("\r\nHotkey13Shift=(none)\r\n", content);
            Assert.DoesNotContain("F1", content);

            Generate("[A]\r\nAddress=h\r\n", null, out content);
            Assert.StartsWith("[Encoding]\r\nInputEncoding=UTF8\r\n\r\n[WFClient]\r\n", content);
            Assert.Contains("\r\nHotkey7Char=(none)\r\n", content);
        }

        /// <summary>
        /// WFICA passes only the file path to the client, while WFCRun adds the command line as
        /// /param:. The {0} is replaced by the path of the file.
        /// </summary>
        [Theory]
        [InlineData(ICALaunchMethod.WFICA, null, "{0}")]
        [InlineData(ICALaunchMethod.WFCRun, "cmd", "{0} /param:cmd")]
        public void LaunchViaFileStartsTheClient(ICALaunchMethod method, string cmdline, string expected)
        {
            string output;
            Dazzle.Config.ObrotroICAPath = RecordingProgram(out output);
            Dazzle.Config.ICALaunchMethod = method;
            string ica = Path.Combine(dir, "a.ica");

            // The path is passed in quotes, but the script records the bare path as its argument.
            ICALaunchUtils.LaunchViaFile("\"" + ica + "\"", cmdline, null);

            Assert.Equal(string.Format(expected, ica), WaitFor(output));
        }

        [Theory]
        [InlineData(ICALaunchMethod.CCM_url)]
        [InlineData(ICALaunchMethod.CCM_nourl)]
        public void LaunchViaFileThroughCcm(ICALaunchMethod method)
        {
            Dazzle.Config.ICALaunchMethod = method;
            // "sdk" serves as the ObrotroICAPath value for the CCM launch methods, and the same
            // name is used in the session-count calls. A launch of a missing file must throw
            // without adding a session.
            Dazzle.Config.ObrotroICAPath = "sdk";
            string ica = Path.Combine(dir, "a.ica");
            File.WriteAllText(ica, "[A]");

            ICALaunchUtils.LaunchViaFile("\"" + ica + "\"", "", "http://store");
            Assert.Equal(1UL, CCM.GetNumberOfActiveSessions("sdk"));

            Assert.Throws<Exception>(() => ICALaunchUtils.LaunchViaFile("\"" + ica + ".missing\"", null, null));
            Assert.Equal(1UL, CCM.GetNumberOfActiveSessions("sdk"));
        }

        [Fact]
        public void LaunchViaFileSpacesLaunches()
        {
            Dazzle.Config.ICALaunchMethod = ICALaunchMethod.CCM_nourl;
            // The second launch must wait for the configured 300 ms. The lower bound of 250 ms
            // allows for timer slack.
            Dazzle.Config.DelayBetweenICALaunchs = TimeSpan.FromMilliseconds(300);
            string ica = Path.Combine(dir, "a.ica");
            File.WriteAllText(ica, "[A]");

            ICALaunchUtils.LaunchViaFile(ica, null, null);
            var watch = Stopwatch.StartNew();
            ICALaunchUtils.LaunchViaFile(ica, null, null);

            Assert.InRange(watch.ElapsedMilliseconds, 250, 5000);
        }

        [Fact]
        public void CcmSessionControl()
        {
            string ica = Path.Combine(dir, "a.ica");
            File.WriteAllText(ica, "[A]");
            // Both launches count, giving two sessions. Disconnecting the user's sessions and
            // logging off all sessions each return 0 and leave no active session.
            CCM.Launch("sdk", ica, "", null);
            CCM.Launch("sdk", ica, "", null);
            Assert.Equal(2UL, CCM.GetNumberOfActiveSessions("sdk"));

            Assert.Equal(0, CCM.DisconnectUserSessions("sdk", "user", "domain"));
            Assert.Equal(0UL, CCM.GetNumberOfActiveSessions("sdk"));
            CCM.Launch("sdk", ica, "", null);
            Assert.Equal(0, CCM.LogoffAllSessions("sdk"));
            Assert.Equal(0UL, CCM.GetNumberOfActiveSessions("sdk"));
            CCM.Exit();
        }

        /// <summary>
        /// The InitialProgram key is matched regardless of case and line endings. A leading # and
        /// trailing spaces are stripped, and null means no InitialProgram line.
        /// </summary>
        [Theory]
        [InlineData("[A]\r\nInitialProgram=#Notepad \r\nX=1", "Notepad")]
        [InlineData("[A]\ninitialprogram=Calc", "Calc")]
        [InlineData("[A]\r\nAddress=h", null)]
        public void InternalNameFromIcaContent(string ica, string expected)
        {
            Assert.Equal(expected, ICALaunchUtils.GetInternalNameFromICAFileContent(ica));
        }

        [Fact]
        public void DownloadClientOpensTheBrowserOnTheCleanedClientTypes()
        {
            string output;
            Dazzle.Config.WebBrowser = RecordingProgram(out output);
            Dazzle.Config.ExtensionDownloadWebSitePrefix = "http://127.0.0.1/download?clients=";

            // The leading space is dropped, ", " becomes "-", and the trailing ";|" disappears.
            // The cleaned list is appended to the download prefix and opened in the configured
            // browser.
            Extensions.DownloadClient(" application/android, radeOffline;|");

            Assert.Equal("http://127.0.0.1/download?clients=application/android-radeOffline", WaitFor(output));
        }

        [Fact]
        public void ShortPathNames()
        {
            // One name has only characters from the Latin range and the other has characters
            // outside it. On this host both paths are expected back unchanged from either call.
            string latin = Path.Combine(dir, "caf\u00e9.ica");
            string other = Path.Combine(dir, "\u65e5\u672c.ica");

            Assert.Equal(other, ICALaunchUtils.ToShortPathName(other));
            Assert.Equal(latin, ICALaunchUtils.ToShortPathNameIfNotANSIcompatible(latin));
            Assert.Equal(other, ICALaunchUtils.ToShortPathNameIfNotANSIcompatible(other));
        }
    }
}
