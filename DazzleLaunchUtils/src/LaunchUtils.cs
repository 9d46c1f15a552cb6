/*
 * Wraps a native shim library for launching and managing ICA sessions, warns about and opens a
 * download page for missing client software, and prepares and starts ICA launch files.
 * GenerateLaunchFile writes the launch content to a uniquely named .ica file and returns the
 * adjusted command line and the quoted file path, which are then passed to LaunchViaFile.
 * LaunchViaFile picks a launch method from Config.ICALaunchMethod and, for the CCM methods, calls
 * through CCM into CCMNative. Shared static state is limited to the locks, the launch timestamp
 * and the set of warnings currently on screen.
 */
using System;

using System.Collections.Generic;

using System.Threading;

using System.Runtime.InteropServices;

using System.Text;

using Dazzle.DB;

using System.Diagnostics;

using System.IO;

using Microsoft.Win32;

using System.Reflection;

using System.Windows;

namespace Dazzle.LaunchUtils
{
	/// <summary>
	/// Every native call is made inside lock (typeof(CCM)), so the shim is only entered by one
	/// thread at a time. Exceptions are logged and never propagate; the Int32 wrappers return 100
	/// in that case.
	/// </summary>
	public static class CCM
	{
		public static Int32 Launch(string cmSdkDllPath, string icaFilePath, string cmdLine, string url)
		{
			Int32 result;
			lock (typeof(CCM))
			{
				try
				{
					AssemblyName entryAssemblyName = System.Reflection.Assembly.GetEntryAssembly().GetName();
					string clientName = entryAssemblyName.Name + ":" + entryAssemblyName.Version;

					result = CCMNative.CCMICALaunch(cmSdkDllPath, icaFilePath, cmdLine, url, clientName);
				}
				catch (Exception ex)
				{
					Tracer.Launch.Error(ex, "CCM Launch");
					result = 100;
				}
			}

			return result;
		}

		public static UInt64 GetNumberOfActiveSessions(string cmSdkDllPath)
		{
			UInt64 result;
			lock (typeof(CCM))
			{
				try
				{
					// The native result is a UInt32, widened to UInt64 here.
					UInt64 numberOfActiveSessions = CCMNative.CCMGetNumberOfActiveSessions(cmSdkDllPath);
					Tracer.Launch.Trace("No active CCM sessions = {0}", numberOfActiveSessions);

					// Counts above 20 are reported as 0, the same value returned when the call
					// throws.
					if (numberOfActiveSessions > 20)
					{
						numberOfActiveSessions = 0;
					}

					result = numberOfActiveSessions;
				}
				catch (Exception ex)
				{
					Tracer.Launch.Error(ex, "CCM DisconnectAllSessions");
					result = 0;
				}
			}

			return result;
		}

		public static Int32 DisconnectAllSessions(string cmSdkDllPath)
		{
			Int32 result;
			lock (typeof(CCM))
			{
				try
				{
					result = CCMNative.CCMDisconnectAllSessions(cmSdkDllPath);
				}
				catch (Exception ex)
				{
					Tracer.Launch.Error(ex, "CCM DisconnectAllSessions");
					result = 100;
				}
			}

			return result;
		}

		public static Int32 DisconnectUserSessions(string cmSdkDllPath, string username, string domain)
		{
			Int32 result;
			lock (typeof(CCM))
			{
				try
				{
					result = CCMNative.CCMDisconnectUserSessions(cmSdkDllPath, username, domain);
				}
				catch (Exception ex)
				{
					Tracer.Launch.Error(ex, "CCM DisconnectUserSessions");
					result = 100;
				}
			}

			return result;
		}

		public static Int32 LogoffAllSessions(string cmSdkDllPath)
		{
			Int32 result;
			lock (typeof(CCM))
			{
				try
				{
					result = CCMNative.CCMLogoffAllSessions(cmSdkDllPath);
				}
				catch (Exception ex)
				{
					Tracer.Launch.Error(ex, "CCM LogoffAllSessions");
					result = 100;
				}
			}

			return result;
		}

		/// <summary>
		/// The native return value is ignored and exceptions are only logged.
		/// </summary>
		public static void Exit()
		{
			lock (typeof(CCM))
			{
				try
				{
					CCMNative.CCMExit();
				}
				catch (Exception ex)
				{
					Tracer.Launch.Error(ex, "CCM Exit");
				}
			}
		}
	}

	public static class Extensions
	{
		public const string Android = "application/android";

		public const string iOS = "application/ios";

		public const string RadeOffline = "radeOffline";

		public const string RadeOnline = "radeOnline";

		/// <summary>
		/// Holds the clientTypes strings whose warning is currently on screen, so concurrent
		/// requests for the same string do not stack identical dialogs.
		/// </summary>
		static IList<string> showing = new List<string>();

		public static void WarnNoClient(bool onlySome, string clientTypes)
		{
			lock (showing)
			{
				if (showing.Contains(clientTypes))
				{
					return;
				}

				showing.Add(clientTypes);
			}

			// The lock is not held while the dialog is open; the finally clause removes the entry
			// so a later call for the same types can warn again.
			try
			{
				_WarnNoClient(onlySome, clientTypes);
			}
			finally
			{
				lock (showing)
				{
					showing.Remove(clientTypes);
				}
			}
		}

		static void _WarnNoClient(bool onlySome, string clientTypes)
		{
			// Without a download prefix or known client types there is nothing to open, so only an
			// OK warning is shown.
			if (Config.ExtensionDownloadWebSitePrefix == null || clientTypes == null)
			{
				string message;
				if (onlySome)
				{
					message = CommonResource.NoSuitableClientForSome;
				}
				else
				{
					message = CommonResource.NoSuitableClient;
					if (clientTypes != null)
					{
						// A mobile type stops the scan at once, while a Rade type keeps scanning,
						// so "radeOffline,application/ios" ends with CannotRunMobileApps.
						foreach (string clientType in clientTypes.Split(',')) // e.g. application/android or RadeOffline
						{
							if (string.Equals(clientType, Android) || string.Equals(clientType, iOS))
							{
								message = CommonResource.CannotRunMobileApps;
								break;
							}

							if (string.Equals(clientType, RadeOffline) || string.Equals(clientType, RadeOnline))
							{
								message = CommonResource.RadePluginNeeded;
							}
						}
					}
				}

				Dazzle.CustomMessageBox.MessageBoxProvider.Show(message, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			else
			{
				MessageBoxResult mbr = Dazzle.CustomMessageBox.MessageBoxProvider.Show(onlySome ? CommonResource.NoSuitableClientForSomeGoGet : CommonResource.NoSuitableClientGoGet, MessageBoxButton.OKCancel, MessageBoxImage.Warning);
				if (mbr == MessageBoxResult.OK)
				{
					DownloadClient(clientTypes);
				}
			}
		}

		/// <summary>
		/// Separators become dashes and spaces are dropped: " application/android, radeOnline;"
		/// becomes "application/android-radeOnline", which is escaped and appended to the download
		/// prefix. A null value or a failure starting the browser is only logged.
		/// </summary>
		public static void DownloadClient(string clientTypes)
		{
			try
			{
				clientTypes = clientTypes.Trim(' ', ',', ';', '|').Replace(',', '-').Replace('|', '-').Replace(';', '-').Replace(" ", "");
				Process.Start(Config.WebBrowser, Config.ExtensionDownloadWebSitePrefix + Uri.EscapeUriString(clientTypes));
			}
			catch (System.Exception exception)
			{
				Tracer.Install.Error(exception, "Error launching web browser");
			}
		}
	}

	public static class ICALaunchUtils
	{
		static readonly object ICALaunchMutex = new object();

		/// <summary>
		/// Starts at MinValue, so the first launch computes a negative wait and never sleeps.
		/// </summary>
		static DateTime LastLaunchCompleteTime = DateTime.MinValue;

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		static extern int GetShortPathNameW(
			[MarshalAs(UnmanagedType.LPWStr)] string longPath,
			[MarshalAs(UnmanagedType.LPWStr)] StringBuilder shortPathBuffer,  //Should really be LPTSTR, except we set CharSet=CharSet.Unicode
			int bufferSize);

		public static string ToShortPathName(string path)
		{
			const int MAX_PATH = 260;
			StringBuilder stringBuilder = new StringBuilder(MAX_PATH);
			// A return of 0 means failure, in which case the original path is returned unchanged.
			int result = GetShortPathNameW(path, stringBuilder, stringBuilder.Capacity);
			if (result > 0)
			{
				path = stringBuilder.ToString();
			}

			return path;
		}

		// Declaration and definitions
		[DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
		extern static int WideCharToMultiByte(uint CodePage, uint dwFlags,
			[MarshalAs(UnmanagedType.LPWStr)] string lpWideCharStr,
			int cchWideChar, [MarshalAs(UnmanagedType.LPArray)] byte[] lpMultiByteStr,
			int cbMultiByte, IntPtr lpDefaultChar, out bool lpUsedDefaultChar);

		public static string ToShortPathNameIfNotANSIcompatible(string path)
		{
			uint codepage = 0; // 0 means ANSI
			uint WC_NO_BEST_FIT_CHARS = 0x00000400;

			const int bufferSize = 1;
			byte[] buffer = new byte[bufferSize];
			bool usedDefaultChar;
			// With an output size of 0 the call only measures the conversion into the ANSI code
			// page; usedDefaultChar reports whether any character had no mapping, and only then is
			// the 8.3 short path used. A zero return leaves the path as it is.
			if (WideCharToMultiByte(codepage, WC_NO_BEST_FIT_CHARS, path, path.Length, buffer, 0, IntPtr.Zero, out usedDefaultChar) != 0)
			{
				if (usedDefaultChar)
				{
					path = ToShortPathName(path);
				}
			}

			return path;
		}

		public static string GenerateLaunchFile(string content, string cmdline, out string quotedIcaFilePath)
		{
			string resourceCacheDirectory = null;

			// The cache folder is read from the current user's agent key; if it is missing or
			// cannot be created, Config.TempDirectory is used and written back to that value so
			// later launches reuse it.
			using (RegistryKey ObrotroPNAKey = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Program Neighborhood Agent"))
			if (ObrotroPNAKey != null)
			{
				resourceCacheDirectory = (string)ObrotroPNAKey.GetValue("Resource Cache");
					if (resourceCacheDirectory != null)
					{
						try
						{
							System.IO.Directory.CreateDirectory(resourceCacheDirectory);
						}
						catch (System.Exception exception)
						{
							Tracer.Launch.Error(exception, "Failed to create temp directory at {0}", resourceCacheDirectory);
							resourceCacheDirectory = null;
						}
					}
			}

			if (resourceCacheDirectory == null)
			{
				resourceCacheDirectory = Config.TempDirectory;
					using (RegistryKey ObrotroPNAKey = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Program Neighborhood Agent"))
				{
					if (ObrotroPNAKey != null)
					{
							Tracer.Launch.Trace("Creating PNA\\Resource Cache registry value = {0}", resourceCacheDirectory);
							ObrotroPNAKey.SetValue("Resource Cache", resourceCacheDirectory);
					}
				}
			}

				string tempIcaFilePath = Path.Combine(resourceCacheDirectory, Guid.NewGuid() + ".ica");

				if (File.Exists(tempIcaFilePath))
				{
					File.Delete(tempIcaFilePath);
				}

				Tracer.Launch.Trace("Generate ICA file. Temp ica file:{0}", tempIcaFilePath);

				string eol = "\r\n";
				// Content without CRLF is treated as LF-only, and every line the method inserts
				// uses the same ending.
				if (content.IndexOf(eol) == -1)
				{
					eol = "\n";
				}

				if (cmdline != null)
				{
					// A drive path gets the client drive prefix: "x C:\a" finds ":\" at 3, steps
					// back to the drive letter at 2 and becomes "x \\Client\C:\a". A match at
					// index 0 is left alone.
					int i = cmdline.IndexOf(@":\");
					if (i > 0)
					{
						i--;
						cmdline = cmdline.Substring(0, i) + @"\\Client\" + cmdline.Substring(i);
					}
				}

				if (Config.ICALaunchMethod == ICALaunchMethod.WFICA)
				{
					// The command line is spliced at the position returned for LongCommandLine=,
					// else CommandLine=; with neither key present, a new LongCommandLine line is
					// inserted before Address=.
					int i = content.IndexOfEnd("LongCommandLine=");
					if (i == -1)
					{
						i = content.IndexOfEnd("CommandLine=");
					}

					if (i == -1)
					{
						i = content.IndexOf("Address=");
						content = content.Substring(0, i) + "LongCommandLine=" + cmdline + eol + content.Substring(i);
					}
					else
					{
						content = content.Substring(0, i) + cmdline + content.Substring(i);
					}
				}

				// An existing Encoding section is dropped up to its first blank line because a new
				// one declaring UTF8 is prepended below, matching the UTF8 write.
				if (content.StartsWith("[Encoding]"))
				{
					//remove encoding section
					string sep = eol + eol;
					int i = content.IndexOf(sep) + sep.Length;
					content = content.Substring(i);
				}

				if (Config.LiveInDesktopMode && Config.RewriteICAForLiveInDesktopMode)
				{
					//COMBAT-205
					string[] keysToClear = new string[]
				{ 
					"Hotkey1Char" ,  
					"Hotkey1Shift" ,  
					"Hotkey2Char" ,  
					"Hotkey2Shift" ,  
					"Hotkey3Char" ,  
					"Hotkey3Shift" ,  
					"Hotkey5Char" ,  
					"Hotkey5Shift" ,  
					"Hotkey6Char" ,  
					"Hotkey6Shift" ,  
					"Hotkey7Char" ,  
					"Hotkey7Shift" ,  
					"Hotkey8Char" ,  
					"Hotkey8Shift" ,  
					"Hotkey9Char" ,  
					"HotKey9Shift" ,  
					"Hotkey10Char" ,  
					"HotKey10Shift" ,  
					"Hotkey11Char" ,  
					"Hotkey11Shift" ,  
					"Hotkey12Char" ,  
					"Hotkey12Shift" ,  
					"Hotkey13Char" ,  
					"Hotkey13Shift" 
				};

					// Each key is set to (none): an existing occurrence anywhere in the content
					// (case-insensitive) has its value replaced up to the line end, otherwise the
					// key is inserted after the WFClient header. If no WFClient section exists,
					// the first key creates one at the top and later keys go into it.
					foreach (string s in keysToClear)
					{
						int wfclientSectionIndex = content.IndexOf("[WFClient]");
						if (wfclientSectionIndex != -1)
						{
							int index = content.IndexOf(s, StringComparison.CurrentCultureIgnoreCase);
							if (index != -1)
							{
								int eolIndex = content.IndexOf(eol, index);
								content = content.Substring(0, index + s.Length) + "=(none)" + content.Substring(eolIndex);
							}
							else
							{
								int eolIndex = content.IndexOf(eol, wfclientSectionIndex);
								content = content.Substring(0, eolIndex + eol.Length) + s + "=(none)" + eol + content.Substring(eolIndex);
							}
						}
						else
						{
							content = "[WFClient]" + eol + s + "=(none)" + eol + eol + content;
						}
					}
				}

				content = "[Encoding]" + eol + "InputEncoding=UTF8" + eol + eol + content;

				if (Config.DisableSessionSharing)
				{
					// Prefixing the key renames it so the client no longer finds
					// SessionsharingKey; the search is case-sensitive.
					int index = content.IndexOf(@"SessionsharingKey=");
					if (index != -1)
					{
						content = content.Substring(0, index) + "Disabled_" + content.Substring(index);
					}
				}

				if (content.IndexOf(@"Launcher=") == -1)
				{
					// Launcher=SSP is added just before LaunchReference= only when no Launcher=
					// entry exists and LaunchReference= is present.
					int index = content.IndexOf(@"LaunchReference=");
					if (index != -1)
					{
						content = content.Substring(0, index) + "Launcher=SSP" + "\n" + content.Substring(index);
					}
				}

				File.WriteAllText(tempIcaFilePath, content, System.Text.Encoding.UTF8);

				Tracer.Launch.Trace("Wrote file");

				using (Tracer.Launch.Block(TraceKind.Dump, "ICA File contents"))
				{
					Tracer.Launch.Trace(TraceKind.Dump, content);
				}

				// Crashes on non-ASCII paths
				tempIcaFilePath = ToShortPathNameIfNotANSIcompatible(tempIcaFilePath);
				// The quoted path is what LaunchViaFile passes as the file argument.
				quotedIcaFilePath = "\"" + tempIcaFilePath + "\"";
			
				return cmdline;
		}

		public static void LaunchViaFile(string quotedIcaFilePath, string cmdline, string url)
		{
			// Launches are serialized and spaced only when a delay is configured; the same setting
			// must hold at the finally clause, since it decides whether the lock is released.
			if (Config.DelayBetweenICALaunchs.Ticks != 0)
			{
				// TryEnter only detects contention so the wait can be traced before blocking on
				// Enter.
				if (!Monitor.TryEnter(ICALaunchMutex))
				{
					Tracer.Launch.Trace(TraceKind.Inaction, "Wait until in progress launch completes...");
					Monitor.Enter(ICALaunchMutex); // Only one ICA launch at a time!
				}

				// With a 2 s delay and the last launch completed 0.5 s ago, ts is 1.5 s and the
				// thread sleeps that long.
				TimeSpan ts = LastLaunchCompleteTime + Config.DelayBetweenICALaunchs - DateTime.Now;
				if (ts.Ticks > 0)
				{
					Tracer.Launch.Trace(TraceKind.Inaction, "Sleep for {0}ms", ts.TotalMilliseconds);
					Thread.Sleep(ts);
				}
			}

			try
			{
				switch (Config.ICALaunchMethod)
				{
					case ICALaunchMethod.CCM_url:
						// Both null and empty command lines are replaced by a pair of quotes here;
						// the nourl case below replaces only null.
						if (cmdline == null)
						{
							cmdline = "\"\"";
						}
						else if (cmdline.Length == 0)
						{
							cmdline = "\"\"";
						}

						Tracer.Launch.Trace(TraceKind.Inaction, "Launching CCM ICA client dllpath={0}, icafilepath={1}, cmdline={2}, url={3}", Config.ObrotroICAPath, quotedIcaFilePath, cmdline, url);
						Int32 ccmresult = CCM.Launch(Config.ObrotroICAPath, quotedIcaFilePath, cmdline, url);
						if (ccmresult == 0)
						{
							Tracer.Launch.Trace(TraceKind.Inaction, "Launching complete");
						}
						else
						{
							Tracer.Launch.Trace(TraceKind.Assurance, "Launch error code: {0}", ccmresult);
							// A nonzero shim result becomes an exception, which still passes
							// through the finally clause and releases the lock.
							throw new Exception("Unable to launch using CCM (url)");
						}
						break;

					case ICALaunchMethod.CCM_nourl:

						if (cmdline == null)
						{
							cmdline = "\"\"";
						}

						Tracer.Launch.Trace(TraceKind.Inaction, "Launching CCM ICA client dllpath={0}, icafilepath={1}, cmdline={2}", Config.ObrotroICAPath, quotedIcaFilePath, cmdline);
						Int32 ccmresult2 = CCM.Launch(Config.ObrotroICAPath, quotedIcaFilePath, cmdline, null);
						if (ccmresult2 == 0)
						{
							Tracer.Launch.Trace(TraceKind.Inaction, "Launching complete");
						}
						else
						{
							Tracer.Launch.Trace(TraceKind.Assurance, "Launch error code: {0}", ccmresult2);
							throw new Exception("Unable to launch using CCM (nourl)");
						}
						break;

					case ICALaunchMethod.WFCRun:
					
						string arg = quotedIcaFilePath;
						if (cmdline != null)
						{
							// A command line goes to the launcher as a /param: argument after the
							// quoted file path.
							arg = arg + " /param:" + cmdline;
						}
                        
						Tracer.Launch.Trace(TraceKind.Inaction, "Launching wfcrun client path={0} arg={1}", Config.ObrotroICAPath, arg);
						Process.Start(Config.ObrotroICAPath, arg);
						break;

					case ICALaunchMethod.WFICA:
						Tracer.Launch.Trace(TraceKind.Inaction, "Launching wfica client path={0} arg={1}", Config.ObrotroICAPath, quotedIcaFilePath);
						Process.Start(Config.ObrotroICAPath, quotedIcaFilePath);
						break;

					default:
						// An unsupported method only traces; nothing is launched and no exception
						// is thrown.
						Tracer.Launch.Trace(TraceKind.Assurance, "Attempted launch with unsupported ICALaunchMethod: {0}", Config.ICALaunchMethod);
						break;
				}
			}
			finally
			{
				if (Config.DelayBetweenICALaunchs.Ticks != 0)
				{
					// The completion time is recorded after the launch call returns or throws, so
					// the next delay counts from then.
					LastLaunchCompleteTime = DateTime.Now;
					Monitor.Exit(ICALaunchMutex);
				}
			}
		}

		/// <summary>
		/// Returns the InitialProgram value up to the line end, trimmed and without a leading '#':
		/// "InitialProgram=# Notepad\r\n" gives "Notepad". Returns null when the key is absent,
		/// case-insensitively.
		/// </summary>
		public static string GetInternalNameFromICAFileContent(string icacontent)
		{
			int start = icacontent.IndexOf("InitialProgram=", StringComparison.OrdinalIgnoreCase);
			if (start == -1)
			{
				return null;
			}

			start += "InitialProgram=".Length;
			int end = icacontent.IndexOfAny(new char[] { '\n', '\r' }, start);
			if (end == -1)
			{
				end = icacontent.Length;
			}

			string name = icacontent.Substring(start, end - start);
			name = name.Trim();
			if ((name.Length > 0) && (name[0] == '#'))
			{
				// TrimStart with an empty array trims whitespace, removing space left after the
				// '#'.
				name = name.Substring(1).TrimStart(new char[] { });
			}

			return name;
		}
	}

	/// <summary>
	/// Native entry points in ReceiverShim.dll; all string arguments are marshalled as UTF-16
	/// pointers. Callers go through CCM, which adds locking and exception handling.
	/// </summary>
	internal static class CCMNative
	{
		/// <summary>
		/// trustedLauncherName receives the "Name:Version" string built in CCM.Launch.
		/// </summary>
		[DllImport("ReceiverShim.dll", EntryPoint = "CCMICALaunch")]
		internal static extern Int32 CCMICALaunch(
			[MarshalAs(UnmanagedType.LPWStr)] string cmSdkDllPath,
			[MarshalAs(UnmanagedType.LPWStr)] string icaFilePath,
			[MarshalAs(UnmanagedType.LPWStr)] string cmdLine,
			[MarshalAs(UnmanagedType.LPWStr)] string url,
			[MarshalAs(UnmanagedType.LPWStr)] string trustedLauncherName);

		[DllImport("ReceiverShim.dll", EntryPoint = "CCMExit")]
		internal static extern Int32 CCMExit();

		[DllImport("ReceiverShim.dll", EntryPoint = "CCMDisconnectAllSessions")]
		internal static extern Int32 CCMDisconnectAllSessions(
			[MarshalAs(UnmanagedType.LPWStr)] string cmSdkDllPath);

		[DllImport("ReceiverShim.dll", EntryPoint = "CCMDisconnectUserSessions")]
		internal static extern Int32 CCMDisconnectUserSessions(
			[MarshalAs(UnmanagedType.LPWStr)] string cmSdkDllPath,
			[MarshalAs(UnmanagedType.LPWStr)] string username,
			[MarshalAs(UnmanagedType.LPWStr)] string domain);

		[DllImport("ReceiverShim.dll", EntryPoint = "CCMLogoffAllSessions")]
		internal static extern Int32 CCMLogoffAllSessions(
			[MarshalAs(UnmanagedType.LPWStr)] string cmSdkDllPath);

		[DllImport("ReceiverShim.dll", EntryPoint = "CCMGetNumberOfActiveSessions")]
		internal static extern UInt32 CCMGetNumberOfActiveSessions(
			[MarshalAs(UnmanagedType.LPWStr)] string cmSdkDllPath);
	}

	/// <summary>
	/// Values are assigned explicitly, so their integers stay the same if members are reordered.
	/// </summary>
	public enum LaunchResult
	{
		Success = 0,
		MissingSoftware = 1,
		CouldNotFindStore = 2,
		CouldNotContactStore = 3,
		NoCredentials = 4,
		Error = 5,
		Cancelled = 6,
		NotDownloaded = 7,
		CertificateError = 8
	}
}
