/*
 * Assigns all launch settings first, then takes one ICA file through name extraction, launch-file
 * generation and launch. It counts CCM sessions before and after disconnecting them all.
 */
using System;
using System.IO;
using Dazzle;
using Dazzle.LaunchUtils;

namespace Examples
{
    /// <summary>
    /// launchutils ICAFILE METHOD CLIENT BROWSER [CMDLINE]: sets Config as the host would, writes the launch file,
    /// launches it, controls the CCM sessions and opens the client download page.
    /// </summary>
    public static class LaunchUtilsExample
    {
        public static int Run(string[] args)
        {
            // CreateDirectory returns the existing folder when one is already there, so repeated
            // runs share one temp folder.
            Dazzle.Config.TempDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Dazzle")).FullName;
            // Enum.Parse accepts a member name, case-sensitive, such as CCM_url, or its number;
            // anything else throws.
            Dazzle.Config.ICALaunchMethod = (ICALaunchMethod)Enum.Parse(typeof(ICALaunchMethod), args[1]);
            Dazzle.Config.ObrotroICAPath = args[2];
            Dazzle.Config.WebBrowser = args[3];
            Dazzle.Config.ExtensionDownloadWebSitePrefix = "http://127.0.0.1/receiver/download?clients=";

            string content = File.ReadAllText(args[0]);
            Console.WriteLine("Internal name: {0}", ICALaunchUtils.GetInternalNameFromICAFileContent(content));
            string quotedIcaFilePath;
            string cmdline = ICALaunchUtils.GenerateLaunchFile(content, args.Length > 4 ? args[4] : null, out quotedIcaFilePath);
            Console.WriteLine("Launch file {0}, command line {1}", quotedIcaFilePath, cmdline);
            // The generated path comes back wrapped in quotes, so they are trimmed before the file
            // is read.
            Console.WriteLine(File.ReadAllText(quotedIcaFilePath.Trim('"')));
            ICALaunchUtils.LaunchViaFile(quotedIcaFilePath, cmdline, null);

            Console.WriteLine("Active sessions: {0}", CCM.GetNumberOfActiveSessions(Dazzle.Config.ObrotroICAPath));
            Console.WriteLine("Disconnect all: {0}", CCM.DisconnectAllSessions(Dazzle.Config.ObrotroICAPath));
            Console.WriteLine("Active sessions: {0}", CCM.GetNumberOfActiveSessions(Dazzle.Config.ObrotroICAPath));
            CCM.Exit();

            Extensions.DownloadClient("application/android, radeOffline");
            Console.WriteLine("Short path: {0}", ICALaunchUtils.ToShortPathNameIfNotANSIcompatible(quotedIcaFilePath.Trim('"')));
            return 0;
        }
    }
}
