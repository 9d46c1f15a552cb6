/*
 * Writes fixed single sign-on settings to the current user's registry once a global-state refresh
 * completes and some resource advertises a FollowMeDataAccess keyword. Init records the state and
 * subscribes the handler to its PropertyChanged event. The handler extracts the keyword's value
 * but uses it only to decide whether to write the registry values.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using Dazzle.DB;
using Dazzle.Model;

namespace Dazzle.FMD
{
    public class FmdSetup
    {
        /// <summary>
        /// Holds the state given to the most recent Init call; the handler reads the sender instead
        /// of this field.
        /// </summary>
        internal static IGlobalState s_mainState;

        /// <summary>
        /// Each call adds another subscription, so calling Init twice makes the handler run twice
        /// per change.
        /// </summary>
        public static void Init(IGlobalState mainState, Window ownerWindow, bool showPasswordError)
        {

            s_mainState = mainState;

            mainState.PropertyChanged += new PropertyChangedEventHandler(state_PropertyChanged);
        }

        private static void state_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                var state = sender as IGlobalState;

                // Any other property change, or a refresh that has not reached Complete, is
                // ignored.
                if (state != null && e.PropertyName == "IsRefreshInProgress" && state.IsRefreshInProgress == RefreshInProgress.Complete)
                {
                    // Only the first matching resource is searched, and this Contains match is
                    // case-sensitive, unlike the StartsWith check below.
                    var workspace = state.Resources.FirstOrDefault(r => r.Keywords != null && r.Keywords.Contains("FollowMeDataAccess="));

                    var url = string.Empty;
                    if (workspace != null && !string.IsNullOrEmpty(workspace.Keywords))
                    {
                        var values = workspace.Keywords.Split(';');
                        foreach (var value in values)
                        {
                            if (value.StartsWith("FollowMeDataAccess", StringComparison.CurrentCultureIgnoreCase))
                            {
                                Tracer.FMD.Trace("FollowMeDataAccess found: " + value);

                                // For Keywords "x;FollowMeDataAccess=abc", the second entry
                                // matches and url becomes "abc".
                                int index = value.IndexOf('=');
                                if (index > 0)
                                {
                                    url = value.Substring(index + 1);
                                    Tracer.FMD.Trace("url: " + url);
                                    break;
                                }
                            }
                        }
                    }

                    // The url value itself is never written; a non-empty url only triggers the
                    // fixed writes below.
                    if (!string.IsNullOrEmpty(url))
                    {
                        const string regcitrix = @"SOFTWARE\Obrotro\ShareFile\SSO";
                        const string method = "Method";
                        const string receiver = "receiver";
                        const string userconfigurable = "UserConfigurable";


                        // CreateSubKey opens the key if it exists, so repeated completions
                        // overwrite the same two values.
                        using (var obrotroKeyUser = Registry.CurrentUser.CreateSubKey(regcitrix))
                        {
                            if (obrotroKeyUser != null)
                            {
                                obrotroKeyUser.SetValue(method, receiver);
                                obrotroKeyUser.SetValue(userconfigurable, 0);
                            }
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so they never reach the code that raised
                // PropertyChanged.
                Tracer.FMD.Error(ex, "state_PropertyChanged Exception");
            }

        }



    }
}
