/*
 * Dispatches on the first argument to one example's Run, passes it the remaining arguments and
 * returns its result as the exit code.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Examples
{
    /// <summary>One console program: its first argument names the part, the rest goes to that part's example.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Trace.Listeners.Add(new TextWriterTraceListener(Console.Error)); // the host's trace, on standard error
            // AutoFlush writes each trace line at once, so output is not lost if an example throws
            // and ends the process.
            Trace.AutoFlush = true;
            string[] rest = args.Skip(1).ToArray();
            // With no arguments the part name is empty, which falls to the usage text and exit
            // code 1.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "envinfo": return EnvInfoExample.Run(rest);
                case "dummyprovider": return DummyProviderExample.Run(rest);
                case "configmgr": return ConfigMgrExample.Run(rest);
                case "prelaunch": return PreLaunchExample.Run(rest);
                case "launchutils": return LaunchUtilsExample.Run(rest);
                case "ssonchecker": return SSOnCheckerExample.Run(rest);
                default:
                    Console.WriteLine("usage: Examples.exe PART [ARGS...]; parts: envinfo, dummyprovider, configmgr, prelaunch, launchutils, ssonchecker");
                    return 1;
            }
        }
    }
}
