/*
 * Runs the pre-launch calls in a fixed order: the setting is assigned, read back and processed,
 * then optionally changed before the final flag check.
 */
using System;
using PreLaunch;

namespace Examples
{
    /// <summary>prelaunch on|off [set NAME | reset NAME]: sets the host's setting, then calls the API and reads NAME's flag back.</summary>
    public static class PreLaunchExample
    {
        public static int Run(string[] args)
        {
            // Only the exact word on enables it; anything else, including On, disables it.
            Dazzle.Config.PreLaunchIsEnabled = args[0] == "on";
            Console.WriteLine("PreLaunchIsEnabled: {0}", PreLaunchConfig.PreLaunchIsEnabled);
            double time;
            bool scheduled = PreLaunchConfig.ProcessPreLaunchStuff(out time);
            Console.WriteLine("ProcessPreLaunchStuff: {0}, time {1}", scheduled, time);
            if (args.Length > 1 && args[1] == "set")
                PreLaunchConfig.SetPreLaunchExecutedState(args[2]);
            else if (args.Length > 1 && args[1] == "reset")
                PreLaunchConfig.ResetAllPreLaunchExecutedState();
            if (args.Length > 2)
                Console.WriteLine("IsPrelaunchExecuted({0}): {1}", args[2], PreLaunchConfig.IsPrelaunchExecuted(args[2]));
            return 0;
        }
    }
}
