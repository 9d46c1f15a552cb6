using System;
using Dazzle.BaseClassLibrary.Registry;

namespace PreLaunch
{
    public class PreLaunchConfig
    {
        #region Memebers Declarations

        /// <summary>
        /// Default value of the parameter passed to the Launcher 
        /// </summary>
        public const Int32 PRELAUNCH_INVALID_TIME = -1;

        /// <summary>
        /// Launcher launches the Prelaunch component to kick off immediately!
        /// </summary>
        public const Int32 PRLAUNCH_JUST_IN_TIME = 1;

        public const String PRELAUNCH_RESOURCE_NAME_PREFIX = "Prelaunch_";
        public const String PRELAUNCH_EXECUTED_KEY_NAME = "PrelaunchExecuted";
        #endregion

        public enum PreLaunchState : int
        {
            Disabled = 0,
            JustInTime = 1,
            Scheduled = 2,
            Enabled = 3,
        }

        /// <summary>
        /// Indicates whether PreLaunch is enabled in the configuration and in the registry.
        /// </summary>
        public static bool PreLaunchIsEnabled
        {
            get
            {
                if (Dazzle.Config.PreLaunchIsEnabled)
                {
                    if (_PreLaunchIsEnabled == null)
                    {
                        IRegistryKey preLaunchKey = null;
                        _PreLaunchIsEnabled =
                            (GetRootKeyForPreLaunch(out preLaunchKey) != PreLaunchState.Disabled);
                        if (preLaunchKey != null)
                            preLaunchKey.Close();
                    }
                    return (_PreLaunchIsEnabled.Value);
                }
                else
                {
                    // In SSP, Always disabled!!!
                    Dazzle.DB.Tracer.Misc.Trace(
                        "PreLaunchConfig:: PreLaunch is disabled in SSP configuration.");
                    return false;
                }
            }
        }
        private static Boolean? _PreLaunchIsEnabled = null;

        #region MAIN API: Proces all the prelaunch configs in the registry, calculate the timeForPreLaunch!

        /// <summary>
        /// Processes all the data configs from the registry. 
        /// </summary>
        /// <param name="configuredTime">
        /// Outputs the value in seconds. 
        /// </param>
        /// <returns>
        /// Returns true if atleast one of the scheduled time and date matches the time and date configured by user.
        /// Otherwise, returns false.
        /// Sample output assuming that the Administrator has configured the PreLaucnh to start at today at 12:30, and the
        /// current time is at 12:00 -> The output configuredTime = 30*60
        /// </returns>
        public static bool ProcessPreLaunchStuff(out double configuredTime)
        {
            Dazzle.DB.Tracer.Misc.Trace(
                "ProcessPreLaunchStuff: START");

            IRegistryKey PreLaunchKey = null;
            PreLaunchState preLaunchState = PreLaunchState.Disabled;
            bool retVal = false;

            /// Get the registry values
            preLaunchState = GetRootKeyForPreLaunch(out PreLaunchKey);
            if (preLaunchState != PreLaunchState.Disabled)
            {
                /// for windows client 
                /// logic to fix the bug 113834
                preLaunchState = CheckForPreLaunchConfiguration(PreLaunchKey);
                configuredTime = PRELAUNCH_INVALID_TIME;

                if (PreLaunchState.Scheduled == preLaunchState)
                {
                    /// calculate the timeForPreLaunch to find the time in the scheduled window.
                    retVal = CalculatePreLaunchTime(PreLaunchKey, out configuredTime);
                    PreLaunchKey.Close();                    
                    Dazzle.DB.Tracer.Misc.Trace(
                        "ProcessPreLaunchStuff: Returns TRUE with PreLaunchState.Scheduled, configuredTime: {0}", 
                        configuredTime);
                }
                ///for windows client
                /// logic to fix the bug 113834
                else if (PreLaunchState.JustInTime == preLaunchState)
                {
                    configuredTime = PRLAUNCH_JUST_IN_TIME ;
                    PreLaunchKey.Close();                    
                    Dazzle.DB.Tracer.Misc.Trace(
                        "ProcessPreLaunchStuff: Returns TRUE with PreLaunchState.JustInTime, configuredTime: {0}", 
                        configuredTime);

                    /// No scheduled time is calculated here; the state is kept as Just In Time.
                    retVal = true;
                }
            }
            else
            {
                /// PreLaunch is disabled.
                configuredTime = PRELAUNCH_INVALID_TIME;
            }
            if (PreLaunchKey != null)
                PreLaunchKey.Close();
            return retVal;
        }

        private static PreLaunchState CheckForPreLaunchConfiguration(IRegistryKey key)
        {
            try
            {
                if (key != null)
                {
                    String state = key.GetValue("State").ToString();
                        
                    if (state == "0")
                        return PreLaunchState.Disabled;
                    else if (state == "1")
                        return PreLaunchState.JustInTime;
                    else
                        return PreLaunchState.Scheduled;
                }
            }
            catch (Exception e)
            {
                Dazzle.DB.Tracer.Misc.Error(
                   "Exception caught during CheckForPreLaunchConfiguration: exeption: {0}",
                   e.Message);
            }

            return PreLaunchState.Disabled;
        }

        private static PreLaunchState GetRootKeyForPreLaunch(out IRegistryKey key)
        {
            key = null;
            try
            {
                key = 
                    Dazzle.Install.Env.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\ICA Client\Prelaunch");

                if (key != null)
                {
                    String userOverride = key.GetValue("Useroverride").ToString();
                    if (userOverride == "1")
                    {
                        key.Close();
                        key = Dazzle.Install.Env.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Obrotro\ICA Client\Prelaunch");
                        if (key == null)
                            key = Dazzle.Install.Env.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\ICA Client\Prelaunch");
                    }
                    return PreLaunchState.Enabled;
                }
                return PreLaunchState.Disabled;
            }
            catch (Exception)
            {
                if (key != null)
                    key.Close();
                key = null;
                Dazzle.DB.Tracer.Misc.Trace(
                       "GetRootKeyForPreLaunch: Exception caught, returning PreLaunchState.Disabled");
                return PreLaunchState.Disabled;
            }
        }

        /// <summary>
        /// Calculates the time before which the PreLaunch component must be kicked off
        /// </summary>
        /// <param name="key">The Root key with the configuration present under it.</param>
        /// <param name="finalTimeForPreLaunch">Greater than zero:
        /// if the pre-Launch mechanism is scheduled to run in between a certain schedule,
        /// what is the seconds by which the PreLaunch component must be kicked off.
        /// PRELAUNCH_INVALID_TIME indicates that the PreLaunch is Scheduled for PAST</param>
        /// <returns>True: If PreLaunch has a certain time window to run
        /// False: PreLaunch does not have any time window associated with it
        ///         right now.</returns>
        private static bool CalculatePreLaunchTime(
            IRegistryKey key, out double finalTimeForPreLaunch)
        {
            finalTimeForPreLaunch = PRELAUNCH_INVALID_TIME;

            try
            {
                String schtemp = key.GetValue("Schedule").ToString();
                String dttemp = schtemp.Substring(0, schtemp.IndexOf('|'));
                String sltemp = schtemp.Substring(schtemp.IndexOf('|') + 1);

                /// calculating the time for prelaunch to kick off. the prescribed time by admin is the systelm time
                DateTime TimeNow = System.DateTime.Now;
                DateTime AdminTime = System.DateTime.Parse(dttemp); 
                Int16 DayNow = (Int16)TimeNow.DayOfWeek;//converting curent weekday to prescribed format
                String[] Slot = sltemp.Split(':');//converting,featching indivisual day slot info

                if (DayNow == 0)//for sunday
                    DayNow = 7;
                /// Check whether today is one of the scheduled days and the time is still to come
                if (Slot[DayNow - 1] == "1" && AdminTime.TimeOfDay >= TimeNow.TimeOfDay)
                {
                    DateTime tempTime = AdminTime - TimeNow.TimeOfDay;
                    finalTimeForPreLaunch = tempTime.TimeOfDay.TotalSeconds;
                    Dazzle.DB.Tracer.Misc.Trace(
                        "CalculatePreLaunchTime: returning true, timeforPreLaunch: {0}", 
                        finalTimeForPreLaunch);
                    return true;
                }
                else
                {
                    finalTimeForPreLaunch = PRELAUNCH_INVALID_TIME;
                    Dazzle.DB.Tracer.Misc.Trace(
                        "CalculatePreLaunchTime: returning false, Not scheduled for the rest of today");
                }
            }
            catch (Exception)
            {
                finalTimeForPreLaunch = PRELAUNCH_INVALID_TIME;
            }
            Dazzle.DB.Tracer.Misc.Trace(
                "CalculatePreLaunchTime: returning false, timeforPreLaunch: {0}", 
                finalTimeForPreLaunch);
            return false;
        }
        #endregion

        #region API for Dazzle to set prelaunched resources and judge whether the prelaunch has been executed
        /// <summary>
        /// Dazzle.UpdateResource call this to set the state whether it has been executed.
        /// </summary>
        public static void SetPreLaunchExecutedState(String prelaunchResourceName)
        {
            IRegistryKey dataKey = null;

            try
            {
                /// Check if prelaunch is configured
                if (GetRootKeyForPreLaunch(out dataKey) != PreLaunchState.Disabled)
                {
                    /// Set the prelaunch executed state in registry
                    if (String.Empty != prelaunchResourceName)
                    {
                        String preLaunchDummyResourcePath = @"SOFTWARE\Obrotro\Dazzle\" + prelaunchResourceName;

                        /// open the registry to write prelaunch executed state
                        if (dataKey != null)
                            dataKey.Close();
                        dataKey = Dazzle.Install.Env.Registry.CurrentUser.OpenSubKey(preLaunchDummyResourcePath, true);
                        if (dataKey == null)
                            dataKey = Dazzle.Install.Env.Registry.CurrentUser.CreateSubKey(preLaunchDummyResourcePath);

                        if (dataKey != null)
                        {
                            dataKey.SetValue(PRELAUNCH_EXECUTED_KEY_NAME, "true");
                            Dazzle.DB.Tracer.Misc.Trace(
                                "Prelaunch of resource {0} has been executed, set the state to be true in Registry",
                                prelaunchResourceName);
                        }
                        else
                        {
                            Dazzle.DB.Tracer.Misc.Error(
                                "Can not open or create registry for the prelaunch resource {0}!",
                                prelaunchResourceName);
                        }
                    }
                    else
                    {
                        Dazzle.DB.Tracer.Misc.Error(
                        "Pre-launch resource has an empty name, this is an error scenario!!!");
                    }
                }
                if (dataKey != null)
                    dataKey.Close();
            }
            catch (Exception e)
            {
                Dazzle.DB.Tracer.Misc.Error(
                    "Exception caught during SetPreLaunchExecutedState: exeption: {0}",
                    e.Message);
            }
        }

        /// <summary>
        /// Dazzle.InitializeResource / RemoveResources / UpdateResource(of Prelaunch store) call this to reset.
        /// </summary>
        public static void ResetAllPreLaunchExecutedState()
        {
            IRegistryKey dazzleKey = null;
            IRegistryKey prelaunchKey = null;
            try
            {
                /// open Dazzle registry and enumerate subkeys
                dazzleKey = Dazzle.Install.Env.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Obrotro\Dazzle", true);
                if (dazzleKey != null)
                {
                    foreach (String subkey in dazzleKey.GetSubKeyNames())
                    {
                        if (subkey.IndexOf(PRELAUNCH_RESOURCE_NAME_PREFIX, StringComparison.OrdinalIgnoreCase) != -1) // key names are case-insensitive
                        {
                            prelaunchKey = dazzleKey.OpenSubKey(subkey, true);
                            if (prelaunchKey != null)
                            {
                                prelaunchKey.SetValue(PRELAUNCH_EXECUTED_KEY_NAME, "false");
                                Dazzle.DB.Tracer.Misc.Trace(
                                    "Reset the prelaunch executed state of resource {0} to be false in Registry",
                                    subkey);
                                prelaunchKey.Close();
                            }
                            else
                                Dazzle.DB.Tracer.Misc.Error(
                                    "Can not open registry subkey: {0}",
                                        subkey);
                        }
                    }
                }
                else
                    Dazzle.DB.Tracer.Misc.Error(
                        "Can not open registry key SOFTWARE\\Obrotro\\Dazzle!");

                if (dazzleKey != null)
                    dazzleKey.Close();
            }
            catch (Exception e)
            {
                Dazzle.DB.Tracer.Misc.Error(
                    "Exception caught during ResetAllPreLaunchExecutedState: exeption: {0}",
                    e.Message);
            }
        }

        /// <summary>
        ///  Dazzle.IsPrelaunchNewerThanDownloaded calls this function and judges whether the download should be skipped.
        /// </summary>
        public static bool IsPrelaunchExecuted(String prelaunchResourceName)
        {
            bool retVal = false;
            try
            {
                if (String.Empty != prelaunchResourceName)
                {
                    String preLaunchDummyResourcePath = @"SOFTWARE\Obrotro\Dazzle\" + prelaunchResourceName;
                    IRegistryKey prelaunchKey = Dazzle.Install.Env.Registry.CurrentUser.OpenSubKey(preLaunchDummyResourcePath);

                    if (prelaunchKey != null)
                    {
                        if (prelaunchKey.GetValue(PRELAUNCH_EXECUTED_KEY_NAME) != null)
                        {
                            if ("true" == prelaunchKey.GetValue(PRELAUNCH_EXECUTED_KEY_NAME).ToString())
                                retVal = true;
                            else
                                retVal = false;                            
                        }
                        else
                            Dazzle.DB.Tracer.Misc.Error(
                                "Can not get prelaunch executed flag of resource {0}!",
                                    prelaunchResourceName);
                        prelaunchKey.Close();
                    }
                    else
                        Dazzle.DB.Tracer.Misc.Error(
                            "Can not open the prelaunch resource {0} executed key!",
                            prelaunchResourceName);
                }
                else
                {
                    Dazzle.DB.Tracer.Misc.Error(
                        "Pre-launch resource has an empty name, this is an error scenario!!!");
                }
            }
            catch (Exception e)
            {
                Dazzle.DB.Tracer.Misc.Error(
                    "Exception caught during IsPrelaunchExecuted: exeption: {0}",
                    e.Message);
            }
            return retVal;
        }
        #endregion
    }
}
