/*
 * Decides whether the ConfigMgr client counts as installed by reading two registry sources. A
 * per-user override value under the key from LauncherUtils.GetSSPSettingsKey wins when it is
 * present and parsable; otherwise a machine-wide flag under an Obrotro\ConfigMgr key decides. The
 * setter writes or removes the same "OverrideConfigMgrClientInstalled" value the reader parses, so
 * both must keep that name in step.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation
{
    /// <summary>
    /// ConfigMgr Detection
    /// </summary>
    public static class ConfigMgrDetection
    {
        /// <summary>
        /// Returns null, meaning no override, when the key or value is missing or empty; any
        /// exception is traced and also yields null.
        /// </summary>
        public static bool? OverrideIsXenAppDTClientHandlerInstalled()
        {
            try
            {
                using (RegistryKey sspSettingsKey = Registry.CurrentUser.OpenSubKey(LauncherUtils.GetSSPSettingsKey()))
                {
                    if (sspSettingsKey == null)
                        return null;
                
                    var value = sspSettingsKey.GetValue("OverrideConfigMgrClientInstalled") as string;

                    if (string.IsNullOrEmpty(value))
                        return null;

                    // Convert.ToBoolean accepts "True" or "False" in any case and throws
                    // FormatException for other text, which the catch below turns into null.
                    return Convert.ToBoolean(value);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("OverrideSCCMClientInstalledFromConfiguration caught exception. Returning false. Exception " + e);
                return null;
            }
        }

        public static void SetOverrideIsXenAppDTClientHandlerInstalled(bool? overrideValue)
        {
            try
            {
                // Opened writable, and created when absent, so setting an override does not depend
                // on the settings key already existing.
                RegistryKey registyKey = Registry.CurrentUser.OpenSubKey(LauncherUtils.GetSSPSettingsKey(), true);
                if (registyKey == null)
                {
                    registyKey = Registry.CurrentUser.CreateSubKey(LauncherUtils.GetSSPSettingsKey());
                }

                using (registyKey)
                {
                    if (!overrideValue.HasValue)
                    {                        
                        // Null clears the override so IsConfigMgrClientInstalled falls back to the
                        // machine flag; DeleteValue throws when the value is absent, and the catch
                        // below traces that.
                        registyKey.DeleteValue("OverrideConfigMgrClientInstalled");
                    }
                    else
                    {
                        // A bool is stored as its string form ("True"/"False"), which the reader
                        // parses back.
                        registyKey.SetValue("OverrideConfigMgrClientInstalled", overrideValue.Value);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("OverrideSCCMClientInstalledFromConfiguration caught exception. Returning false. Exception " + e);
            }
        }

        /// <summary>
        /// Gets whether the registry marks the XenApp DT client handler as installed
        /// </summary>
        public static bool IsXenAppDTClientHandlerInstalled()
        {
            string configMgrClientKey = Utilities.IsProcess64Bit() ? "SOFTWARE\\Wow6432Node\\Obrotro\\ConfigMgr" : "SOFTWARE\\Obrotro\\ConfigMgr";

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(configMgrClientKey))
            {                
                if(key == null)
                {
                    return false;
                }
                var value = key.GetValue("XenAppDTHandlerInstalled") as string;

                if (value == null)
                {
                    return false;
                }

                // Only a string value equal to "True" ignoring case counts; any other text or
                // value type gives false.
                return value.Equals(Boolean.TrueString, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Gets whether the ConfigMgr client is installed
        /// </summary>
        public static bool IsConfigMgrClientInstalled()
        {
            // A non-null override wins even when it is false.
            bool? overrideSetting = OverrideIsXenAppDTClientHandlerInstalled();
            if (overrideSetting != null)
            {
                return overrideSetting.Value;
            }
            else
                return IsXenAppDTClientHandlerInstalled();
        }
    }
}
