namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation
{
    public static class LauncherUtils
    {
        /// <summary>
        /// The self-service plug-in's settings key under HKEY_CURRENT_USER.
        /// </summary>
        public static string GetSSPSettingsKey()
        {
            return @"Software\Obrotro\Dazzle";
        }
    }
}
